/*
 * Binds SafeWcfService to the service-finder contract for use by the client proxy.
 */
using SolbeVex.Common.Wcf.Services.ServiceFinder;

namespace SmConnect.AlredorCommon
{
	internal class ClientWcfServiceFinderSafe : SafeWcfService<IWcfServiceFinder>
	{
		public ClientWcfServiceFinderSafe(IWcfServiceFinder service) : base(service) {}
	}
}

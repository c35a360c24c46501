/*
 * Lists the loader's four phases: idle, loading, unloading and aborting.
 */
namespace SolbeVex.Client.HostBase.Core.State
{
	public enum ClientAddInLoaderState
	{
		Idle,
		Loading,
		Unloading,
		Aborting
	}
}

/*
 * Lists an add-in's lifecycle states from creation through unloading, plus error.
 */
namespace SolbeVex.Client.HostBase.Core.State
{
	public enum ClientAddInState
	{
		Created,
		Loading,
		Loaded,
		Unloading,
		Unloaded,
		Error
	}
}

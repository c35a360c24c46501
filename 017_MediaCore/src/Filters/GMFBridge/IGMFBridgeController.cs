namespace MediaCore.Filters.GMFBridge
{
    /// <summary>
    /// The base of IGMFBridgeController2, which declares all of its members again in vtable
    /// order; callers use IGMFBridgeController2.
    /// </summary>
    public interface IGMFBridgeController
    {
    }
}

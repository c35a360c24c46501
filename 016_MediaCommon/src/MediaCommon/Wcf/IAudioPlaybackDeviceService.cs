namespace MediaCommon.Wcf
{
    using System.ServiceModel;

    /// <summary>
    /// A playback device offers only its identity; Id or Name opens the session.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IAudioPlaybackDeviceService : IIdentityService
    {
    }
}

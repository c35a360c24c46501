/*
 * Uses AudioCaptureDeviceClientService unchanged except that its heartbeat handler is overridden
 * to do nothing.
 */
using MediaUI.Wcf;

namespace SmConnect.ServiceWrappers
{
    public class AudioCaptureDeviceClientServiceWrapper : AudioCaptureDeviceClientService
    {
        protected override void OnHeartbeat(object state)
        {
            // Do not do anything
        }
    }
}

using System.ComponentModel;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// The relay protocol a mount uses; the descriptions are the MediaRelayProtocol strings of the
    /// provisioning config.
    /// </summary>
    public enum MediaRelayTransportType
    {
        [Description("mrpv1")]
        MediaRelay,
        [Description("mrpv2")]
        MediaRelayV2,
        [Description("mrpv1tls")]
        MediaRelayV1Tls,
        [Description("mrpv2tls")]
        MediaRelayV2Tls
    }
}

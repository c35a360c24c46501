/*
 * Supplies the URL that AudioLevelInjector posts level cue points to; an empty URL means no post.
 */
namespace SolbeVex.MediaEncoder.Core
{
    public interface IStationManagerSettings
    {
        string GetStwcueServiceUrl();
    }
}

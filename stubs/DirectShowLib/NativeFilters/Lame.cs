// Stand-in for the LAME MP3 encoder filter (lame.ax), not available here; MediaCore only names it
// (LameLib). Like the stand-in's other encoders it labels PCM as MP3 and passes it on.
// MediaCore.csproj compiles this file into MediaCore.dll.
using MediaCore.Filters.Custom;

namespace MediaCore.Filters.Lame
{
    public class LameFilter : Mp3EncoderFilter
    {
    }
}

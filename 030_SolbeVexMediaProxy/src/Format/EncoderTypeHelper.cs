/*
 * Maps an encoder name from configuration or a request to an EncoderType, ignoring case, and
 * returns Unknown for any name it does not list.
 */
namespace SolbeVex.MediaProxy.Format
{
   public class EncoderTypeHelper
   {
      public static EncoderType GetEncoderType(string encoder)
      {
         // A null name throws here; "videoencoder" and "mediaencoder" both map to MediaEncoder.
         switch (encoder.ToLower())
         {
            case "windowsmediaencoder":
               return EncoderType.WindowsMediaEncoder;
            case "videoencoder":
            case "mediaencoder":
               return EncoderType.MediaEncoder;
            case "shoutcast":
               return EncoderType.SHOUTCast;
            case "rtmp":
               return EncoderType.RTMP;
            case "icecast":
               return EncoderType.Icecast;
         }

         return EncoderType.Unknown;
      }
   }
}

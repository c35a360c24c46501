// The FLV enums that MediaCore (017) already declares, under the names this assembly uses for
// them: the tag type byte, the header flags, the audio codec (high nibble of the audio flags
// byte), the video codec and frame type nibbles of the video flags byte, the frame kind and the
// AMF0 type markers.
global using AudioFormat = MediaCore.Multiplexer.Flv.Audio.FlvAudioFormat;
global using VideoFormat = MediaCore.Multiplexer.Flv.Video.FlvVideoFormat;
global using FlvFrameType = MediaCore.Multiplexer.Flv.Video.FlvVideoFrameType;
global using FlvTagType = MediaCore.Multiplexer.Flv.Base.FlvTagType;
global using FlvHeaderFlags = MediaCore.Multiplexer.Flv.Base.FlvHeaderFlags;
global using VideoFrameType = MediaCore.Multiplexer.VideoFrameType;
global using Marker = MediaCore.Multiplexer.Flv.MetaData.FlvMetaDataMarker;

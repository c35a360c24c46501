/*
 * Format kinds passed as AllowedTypes to AddStream, numbered from zero.
 */
namespace MediaCore.Filters.GMFBridge {

    public enum eFormatType {
        Uncompressed,

        MuxInputs,

        Any
    }

}

/*
 * Values passed through get_ChannelMode and set_ChannelMode, numbered from zero.
 */
namespace MediaCore.Filters.Lame {

    public enum ChannelMode {
        STEREO,

        JOINT_STEREO,

        DUAL_CHANNEL,

        MONO,

        NOT_SET,

        MAX_INDICATOR
    }

}

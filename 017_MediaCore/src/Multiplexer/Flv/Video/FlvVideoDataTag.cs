/*
 * Base for FLV video tags. It rejects a null packet, stores it for both Packet and VideoPacket,
 * reports the tag type as video, and forwards Header to the subclass's VideoHeader. Subclasses
 * must create their header after this constructor has run, because video headers read VideoPacket
 * when they are built.
 */
using System;
using MediaCore.Multiplexer.Flv.Base;

namespace MediaCore.Multiplexer.Flv.Video
{
    public abstract class FlvVideoDataTag : FlvTag
    {
        #region Class variables
        private readonly VideoPacket videoPacket;
        #endregion

        #region Constructors
        protected FlvVideoDataTag(VideoPacket videoPacket)
        {
            if (videoPacket == null)
            {
                throw new ArgumentNullException("videoPacket");
            }

            this.videoPacket = videoPacket;
        }
        #endregion

        #region Overriden properties
        public override FlvTagType TagType
        {
            get
            {
                return FlvTagType.Video;
            }
        }

        public override FlvTagHeader Header
        {
            get
            {
                return VideoHeader;
            }
        }

        public override Packet Packet
        {
            get
            {
                return this.videoPacket;
            }
        }
        #endregion

        #region Public properties
        public abstract FlvVideoDataTagHeader VideoHeader { get; }

        /// <summary>
        /// Typed access to the same packet that Packet returns; video headers use it to read the
        /// frame type and format.
        /// </summary>
        public VideoPacket VideoPacket
        {
            get
            {
                return this.videoPacket;
            }
        }
        #endregion
    }
}

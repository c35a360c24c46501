/*
 * Groups one mount point's identity, password, online flag and preview details with its source,
 * multiplexer and router models.
 */
using System;
using System.Xml.Serialization;

namespace SolbeVex.MediaProxy.Common.WCF
{
    [Serializable]
    public class MountModel
    {
        /// <summary>
        /// Creating the three child models up front means a new mount starts with them non-null, so
        /// callers can set their fields without checks.
        /// </summary>
        public MountModel()
        {
            Source = new MediaSourceModel();
            Multiplexer = new MediaMultiplexerModel();
            Router = new MediaRouterModel();
        }

		public int Id{ get; set; }

		public string Name { get; set; }

        public string Password { get; set; }

        public bool Online { get; set; }

		[XmlIgnore]
		public String Status { get; set; }

		[XmlIgnore]
        public DateTime UpdateTime { get; set; }

		public MediaSourceModel Source { get; set; }

		public MediaMultiplexerModel Multiplexer { get; set; }

		public MediaRouterModel Router { get; set; }

		public string PreviewUrl { get; set; }

		public string PreviewType { get; set; }
	}
}

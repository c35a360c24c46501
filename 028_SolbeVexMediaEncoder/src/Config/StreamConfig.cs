/*
 * Holds the connection identity of one stream: mount name, password, media format, server host and
 * port. Equality compares these five values: the == and != operators go through the static
 * object.Equals, which handles nulls and then calls the Equals override. The hash combines the
 * same five fields, so equal instances hash alike.
 */
using System;

namespace SolbeVex.MediaEncoder.Config
{
    public class StreamConfig
    {
        public StreamConfig(string mountName, string password, string format,string serverHost, int serverPort)
        {
            MountName = mountName;
            Password = password;
            Format = format;
            ServerHost = serverHost;
            ServerPort = serverPort;
        }

        public static bool operator ==(StreamConfig left, StreamConfig right)
        {
            // object.Equals returns true for two nulls and false when only one side is null,
            // before the override is called.
            return Equals(left, right);
        }

        public static bool operator !=(StreamConfig left, StreamConfig right)
        {
            return !Equals(left, right);
        }

        public string MountName { get; set; }
        public string Password { get; set; }
        public string Format { get; set; }
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }

        #region Overrides
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so a subclass instance never equals a base
            // instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((StreamConfig)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap on overflow instead of throwing. Each step
            // multiplies the running value by 397 and XORs in the next field's hash, with null
            // strings contributing 0 and the port XORed in as its own value.
            unchecked
            {
                int hashCode = (MountName != null ? StringComparer.InvariantCulture.GetHashCode(MountName) : 0);
                hashCode = (hashCode * 397) ^ (Password != null ? StringComparer.InvariantCulture.GetHashCode(Password) : 0);
                hashCode = (hashCode * 397) ^ (Format != null ? StringComparer.InvariantCulture.GetHashCode(Format) : 0);
                hashCode = (hashCode * 397) ^ (ServerHost != null ? StringComparer.InvariantCulture.GetHashCode(ServerHost) : 0);
                hashCode = (hashCode * 397) ^ ServerPort;
                return hashCode;
            }
        }

        public override string ToString()
        {
            // The password is left out of the text.
            return string.Format("MountPoint: {0} Format: {1} Server: {2}:{3}", 
                MountName, Format, ServerHost, ServerPort);
        }
        #endregion

        protected bool Equals(StreamConfig other)
        {
            // Strings are compared with the invariant culture, matching the comparer used for the
            // hash.
            return string.Equals(MountName, other.MountName, StringComparison.InvariantCulture) &&
                   string.Equals(Password, other.Password, StringComparison.InvariantCulture) &&
                   string.Equals(Format, other.Format, StringComparison.InvariantCulture) &&
                   string.Equals(ServerHost, other.ServerHost, StringComparison.InvariantCulture) &&
                   ServerPort == other.ServerPort;
        }
    }
}

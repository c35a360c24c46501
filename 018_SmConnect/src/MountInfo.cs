/*
 * Name and streaming flag of one mount point of a station.
 */
namespace SmConnect
{
    public class MountInfo
    {
        public string Name { get; set; }

        public bool Streaming { get; set; }
    }
}

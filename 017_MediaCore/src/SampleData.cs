/*
 * Holds one sample's start and end time stamps together with its byte payload.
 */
namespace MediaCore
{
    public class SampleData
    {
        public long StartTime
        {
            get;set;
        }

        public long EndTime
        {
            get;set;
        }

        public byte[] Data
        {
            get;set;
        }
    }
}

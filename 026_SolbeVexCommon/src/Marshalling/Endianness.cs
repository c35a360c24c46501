/*
 * Byte order: least significant byte first, or most significant first.
 */
namespace SolbeVex.Common.Marshalling
{
    public enum Endianness
    {
        LittleEndian,
        BigEndian
    }
}

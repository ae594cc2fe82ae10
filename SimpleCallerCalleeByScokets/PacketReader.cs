using System.IO;

namespace SimpleCallerCalleeByScokets
{
    /// <summary>
    /// Reads a packet's fields back from a received buffer, in the order PacketWriter wrote them.
    /// </summary>
    public class PacketReader : BinaryReader
    {
        public PacketReader(byte[] data)
            : base(new MemoryStream(data))
        {
        }
    }
}

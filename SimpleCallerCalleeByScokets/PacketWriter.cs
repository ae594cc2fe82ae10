using System.IO;

namespace SimpleCallerCalleeByScokets
{
    /// <summary>
    /// Writes a packet's fields into memory; GetBytes returns what has been written.
    /// </summary>
    public class PacketWriter : BinaryWriter
    {
        public PacketWriter()
            : base(new MemoryStream())
        {
        }

        public byte[] GetBytes()
        {
            Flush();
            return ((MemoryStream)BaseStream).ToArray();
        }
    }
}

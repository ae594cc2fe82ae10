/*
 * Encodes and decodes the packets that CommunicationClient exchanges. GetWriter writes a type byte
 * followed by fields that depend on the type. ReadMessage reads the type byte, stores it in the
 * thread-static PacketType, and returns the decoded value, which is a string, a
 * CommunicationClient or a long. Fields must be read in the same order GetWriter writes them.
 */
using System.IO;
using System.Net.Sockets;

namespace SimpleCallerCalleeByScokets
{
    public class CommunicationProtokol
    {
        /// <summary>
        /// One value per thread, so receives on different sockets don't overwrite each other's.
        /// </summary>
        [field: System.ThreadStatic]
        public static PacketType PacketType { get; set; }

        /// <summary>
        /// Types with no case here, such as Error and InformSocketClosing, produce a packet that is
        /// only the type byte.
        /// </summary>
        public static PacketWriter GetWriter(PacketType packetType, object data)
        {
            var writer = new PacketWriter();
            writer.Write((byte) packetType);
            switch (packetType)
            {
                case PacketType.SelfIntroduction:
                    var client = (CommunicationClient) data;
                    // A client with no name still writes a string field, which keeps the reader
                    // aligned.
                    writer.Write(client.HostName ?? string.Empty);
                    writer.Write(client.HostingPort);
                    writer.Write(client.VisitingPort);
                    writer.Write(client.IpAddressString);
                    writer.Write((byte) client.ClientType);
                    break;
                case PacketType.Message:
                    var message = (string) data;
                    writer.Write(message);
                    break;
                case PacketType.FileData:
                    var fileStream = (FileStream) data;
                    writer.Write(fileStream.Length);
                    break;
                case PacketType.InformSocketClosing:
                    break;
            }
            return writer;
        }

        /// <summary>
        /// Sets the static PacketType as a side effect, so the caller must read it right after this
        /// call, on the same thread.
        /// </summary>
        public static object ReadMessage(byte[] buffer, int foundDataSize, Socket socket)
        {
            // A 0-byte receive is reported as a Message carrying a fixed text, so the caller logs
            // it rather than parsing an empty buffer.
            if (foundDataSize == 0)
            {
                PacketType = PacketType.Message;
                return "Yanlış uyarı";
            }
            var reader = new PacketReader(buffer);

            PacketType = (PacketType) reader.ReadByte();

            switch (PacketType)
            {
                case PacketType.SelfIntroduction:
                    // Object initializers are evaluated left to right, so the reads consume the
                    // string, int, int, string and byte fields in the order GetWriter wrote them.
                    return new CommunicationClient
                    {
                        HostName = reader.ReadString(),
                        HostingPort = reader.ReadInt32(),
                        VisitingPort = reader.ReadInt32(),
                        IpAddressString = reader.ReadString(),
                        ClientType = (ClientType) reader.ReadByte()
                    };
                case PacketType.FileData:
                    // GetWriter writes the file length with Write(long).
                    long expectedTotalDataSize = reader.ReadInt64();
                    RecieveBigData(buffer, foundDataSize, socket);
                    return expectedTotalDataSize;
                case PacketType.Message:
                    return reader.ReadString();
                case PacketType.Error:
                    return reader.ReadString();
            }
            // Any type without a case here, such as InformSocketClosing, returns this fixed text.
            return "Boşş";
        }

        /// <summary>
        /// Fills the buffer from offset indx until the count is reached or the peer closes.
        /// Example: with a count of 1000, a first Receive of 600 bytes moves indx to 600, and the
        /// next call asks for 400.
        /// </summary>
        private static void RecieveBigData(byte[] buffer, int expectedTotalDataSize, Socket socket)
        {
            int indx = 0;
            while (indx < expectedTotalDataSize)
            {
                int received = socket.Receive(buffer, indx, expectedTotalDataSize - indx, SocketFlags.None);
                if (received == 0)
                    break;
                indx += received;
            }
        }
    }
}

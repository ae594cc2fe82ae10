/*
 * Round-trips packets through CommunicationProtokol's writer and reader and checks the packet type
 * it records. The tests expect that type to be kept per thread, and a zero-length receive to be
 * read as a message with a fixed text.
 */
using System.Threading;
using NUnit.Framework;
using SimpleCallerCalleeByScokets;

namespace SocketTests
{
    [TestFixture]
    public class CommunicationProtokolTests
    {
        private static object WriteAndRead(PacketType packetType, object data)
        {
            var bytes = CommunicationProtokol.GetWriter(packetType, data).GetBytes();
            // Passes the full written length, so the reader sees exactly the bytes the writer
            // produced.
            return CommunicationProtokol.ReadMessage(bytes, bytes.Length, null);
        }

        [Test]
        public void Message_WrittenAndReadBack_GivesSameTextAndType()
        {
            Assert.AreEqual("Merhaba dünya", WriteAndRead(PacketType.Message, "Merhaba dünya"));
            Assert.AreEqual(PacketType.Message, CommunicationProtokol.PacketType);
        }

        [Test]
        public void PacketType_ReadOnAnotherSocketsThread_LeavesThisThreadsType()
        {
            WriteAndRead(PacketType.Message, "Merhaba");
            // Reads a different packet type on a second thread; the assert below expects this
            // thread's recorded type to stay Message.
            var otherSocketsThread = new Thread(() => WriteAndRead(PacketType.InformSocketClosing, null));
            otherSocketsThread.Start();
            otherSocketsThread.Join();

            Assert.AreEqual(PacketType.Message, CommunicationProtokol.PacketType);
        }

        [Test]
        public void ZeroByteReceive_IsReadAsAMessage()
        {
            // Seeds a non-Message type so the assertion shows that the zero-byte read itself sets
            // Message.
            CommunicationProtokol.PacketType = PacketType.Error;

            Assert.AreEqual("Yanlış uyarı", CommunicationProtokol.ReadMessage(new byte[1024], 0, null));
            Assert.AreEqual(PacketType.Message, CommunicationProtokol.PacketType);
        }

        [Test]
        public void InformSocketClosing_ReadsBackAsItsType()
        {
            WriteAndRead(PacketType.InformSocketClosing, "Dükkan Kapanıyor");

            Assert.AreEqual(PacketType.InformSocketClosing, CommunicationProtokol.PacketType);
        }
    }
}

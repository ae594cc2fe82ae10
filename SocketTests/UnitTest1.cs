/*
 * NUnit tests that drive TCP sockets on the first IPv4 address that "localhost" resolves to,
 * mostly through the Begin/End asynchronous API. They cover binding, accepting with and without
 * Listen, and a full connect. Completion callbacks run on pool threads and record what happened in
 * shared instance fields: three flags and a call counter. The connect test must reset those fields
 * first, then wait a fixed second before checking them.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;

namespace SocketTests
{
    [TestFixture]
    public class UnitTest1
    {
        /// <summary>
        /// Resolved once when the fixture is constructed; First throws if localhost has no IPv4
        /// address.
        /// </summary>
        private readonly IPAddress _ipAddress = Dns.GetHostAddresses("localhost").First(a => a.AddressFamily == AddressFamily.InterNetwork);
        /// <summary>
        /// Next call-order number; after the connect test's two expected callbacks it reads 2.
        /// </summary>
        private int _calledCallbackCount;
        private bool _onConnectedCallbackCalled;
        private bool _onAcceptedCallbackCalled;
        private bool _onReceivedCallbackCalled;

        private static Socket NewSocket()
        {
            // With a stream socket, ProtocolType.IP selects the default stream protocol, which is
            // TCP.
            return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
        }

        /// <summary>
        /// CallerMemberName fills caller with the calling callback's name, such as
        /// OnConnectedCallback.
        /// </summary>
        private void LogToConsole(Socket socket, [CallerMemberName] string caller = "")
        {
            // Post-increments the shared counter, so each logged callback also counts toward the
            // total the connect test checks; Interlocked, as the callbacks run at once on pool
            // threads.
            Console.WriteLine("[{0}]{1}-CallOrder:{2}_on {3}", caller, socket.RemoteEndPoint, Interlocked.Increment(ref _calledCallbackCount) - 1, DateTime.Now.ToString("hh:mm:ss.fff tt"));
        }

        /// <summary>
        /// Called at the start of the connect test so values left by earlier tests don't affect its
        /// asserts.
        /// </summary>
        private void ResetCallbackStatus()
        {
            _calledCallbackCount = 0;
            _onConnectedCallbackCalled = false;
            _onAcceptedCallbackCalled = false;
            _onReceivedCallbackCalled = false;
        }

        [Test]
        public void SimpleSocketInitialization_BindingToPort_Success()
        {
            using (var socket = NewSocket())
            {
                // The using block disposes the socket, which frees port 2222 for the later tests
                // that bind it.
                socket.Bind(new IPEndPoint(_ipAddress, 2222));
            }
        }

        [Test]
        public void Async_BeginAccept_WithoutCallingListen_ThrowsError()
        {
            using (var socket = NewSocket())
            {
                socket.Bind(new IPEndPoint(_ipAddress, 2222));

                // Throws here because Listen was not called; the expected message is the
                // framework's English text, and Mono's own text under Mono.
                var ex = Assert.Throws<InvalidOperationException>(() => socket.BeginAccept(OnAcceptedCallback, socket));
                Assert.That(ex.Message, Is.EqualTo("You must call the Listen method before performing this operation.")
                    .Or.EqualTo("Operation is not valid due to the current state of the object."));
            }
        }

        [Test]
        public void Async_SimpleSocketBeginAccept_withoutCallingListen_BeginsAccept()
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP))
            {
                socket.Bind(new IPEndPoint(_ipAddress, 2222));

                // Backlog of 100 pending connections; Listen is what lets BeginAccept proceed.
                socket.Listen(100);
                socket.BeginAccept(OnAcceptedCallback, socket);
            }
        }

        [Test]
        public void Async_ConnectToASocket_AcceptsConnect()
        {
            ResetCallbackStatus();

            using (var socket = NewSocket())
            {
                socket.Bind(new IPEndPoint(_ipAddress, 2222));

                socket.Listen(100);
                socket.BeginAccept(OnAcceptedCallback, socket);

                using (var socketConnecting = NewSocket())
                {
                    // Port 0 lets the system pick a free port, so a second run isn't refused by the
                    // previous connection's port, still in TIME_WAIT.
                    socketConnecting.Bind(new IPEndPoint(_ipAddress, 0));

                    Assert.IsFalse(socket.Connected);
                    Assert.IsFalse(socketConnecting.Connected);

                    // LocalEndPoint holds the listener's bound address and port 2222.
                    socketConnecting.BeginConnect(socket.LocalEndPoint, OnConnectedCallback, socketConnecting);

                    // Gives both callbacks a fixed second to run on their pool threads before the
                    // asserts.
                    var task = Task.Factory.StartNew(() => Thread.Sleep(1000));
                    Task.WaitAll(task);

                    // The listener stays unconnected; the accepted connection is the separate
                    // socket returned by EndAccept.
                    Assert.IsFalse(socket.Connected);
                    Assert.IsTrue(socketConnecting.Connected);

                    Assert.IsTrue(_onAcceptedCallbackCalled);
                    Assert.IsTrue(_onConnectedCallbackCalled);
                    // No data is sent, so the receive started in the accept callback hasn't
                    // completed.
                    Assert.IsFalse(_onReceivedCallbackCalled);
                    // 2 means one log from the accept callback and one from the connect callback;
                    // a completed receive would make it 3.
                    Assert.AreEqual(2, _calledCallbackCount);
                }
            }
        }
        #region Callbacks

        private void OnAcceptedCallback(IAsyncResult ar)
        {
            var socket = (Socket)ar.AsyncState;

            Socket socketReceived;
            try
            {
                socketReceived = socket.EndAccept(ar);
            }
            catch (ObjectDisposedException)
            {
                // The test disposed the listening socket while the accept was pending.
                return;
            }

            var buffer = new byte[1024];
            // The accepted socket is passed as state so OnReceivedCallback can log its remote end
            // point.
            socketReceived.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, OnReceivedCallback, socketReceived);

            LogToConsole(socketReceived);

            _onAcceptedCallbackCalled = true;
        }

        private void OnReceivedCallback(IAsyncResult ar)
        {
            var socket = (Socket)ar.AsyncState;

            LogToConsole(socket);

            _onReceivedCallbackCalled = true;
        }

        private void OnConnectedCallback(IAsyncResult ar)
        {
            var socket = (Socket)ar.AsyncState;
            // EndConnect rethrows any connection failure, and it would stop the callback before
            // the flag is set.
            socket.EndConnect(ar);

            LogToConsole(socket);

            _onConnectedCallbackCalled = true;
        }
        #endregion
    }
}

/*
 * Runs one peer of a TCP chat. A listening socket accepts incoming peers into HostedClients,
 * ConnectTo opens outgoing connections kept in VisitedClients, and text received from either side,
 * plus progress and error lines, goes into ReceivedSentMessages for WPF to show. Most of the work
 * runs on socket callback threads: each accept starts the next accept, and each connected socket
 * gets its own 1024-byte buffer and its own receive loop. CommunicationProtokol turns each buffer
 * into a typed packet, and the packet type is read from its thread-static PacketType right after
 * ReadMessage. ListenToAcceptNewClients must run before StopListening, the Send methods or a
 * connect completes, because the socket lists are created there.
 */
using SimpleCallerCalleeByScokets.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows.Data;
namespace SimpleCallerCalleeByScokets
{
    public class CommunicationClient : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        #region RaisePropertyChanged

        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        /// <param name="propertyName">Property which changed</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Properties

        /// <summary>
        /// Sent as a single byte in the self-introduction packet and read back the same way.
        /// </summary>
        public ClientType ClientType { get; set; }

        private int _visitingPort;

        private int _hostingPort;

        private AsyncObservableCollection<Socket> _hostedClients;

        public AsyncObservableCollection<Socket> HostedClients
        {
            get { return _hostedClients; }
            set
            {
                if (Equals(value, _hostedClients)) return;
                _hostedClients = value;
                RaisePropertyChanged();
            }
        }

        private AsyncObservableCollection<Socket> _visitedClients;

        public AsyncObservableCollection<Socket> VisitedClients
        {
            get { return _visitedClients; }
            set
            {
                if (Equals(value, _visitedClients)) return;
                _visitedClients = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Shared by every instance and created once in the static constructor. Next(65000) yields
        /// 0 to 64999, and binding to port 0 lets the operating system choose the port.
        /// </summary>
        public static Random PortRandomizer { get; set; }

        public int Id { get; set; }
        /// <summary>
        /// Replaced on every ConnectTo, so it holds only the latest outgoing socket; earlier
        /// connected ones remain reachable through VisitedClients.
        /// </summary>
        public Socket VisitingSocket { get; set; }

        /// <summary>
        /// The listening socket; ConnectTo(CommunicationClient) reads its LocalEndPoint, so it must
        /// already be bound.
        /// </summary>
        public Socket HostingSocket { get; set; }
        public int VisitingPort
        {
            get { return _visitingPort; }
            set
            {
                if (value == _visitingPort) return;
                _visitingPort = value;
                RaisePropertyChanged();
            }
        }

        public int HostingPort
        {
            get { return _hostingPort; }
            set
            {
                if (value == _hostingPort) return;
                _hostingPort = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Set only by the full constructor. Clients rebuilt from a self-introduction packet leave
        /// it null, and only IpAddressString carries their address.
        /// </summary>
        public IPAddress IpAddress { get; set; }
        private string _ipAddressString;

        public string IpAddressString
        {
            get { return _ipAddressString; }
            set
            {
                if (value == _ipAddressString) return;
                _ipAddressString = value;
                RaisePropertyChanged();
            }
        }
        private string _hostName;

        public string HostName
        {
            get { return _hostName; }
            set
            {
                if (value == _hostName) return;
                _hostName = value;
                RaisePropertyChanged();
            }
        }
        private bool _isListening;

        public bool IsListening
        {
            get { return _isListening; }
            set
            {
                if (value.Equals(_isListening)) return;
                _isListening = value;
                RaisePropertyChanged();
            }
        }

        private AsyncObservableCollection<string> _receivedSentMessages;

        public AsyncObservableCollection<string> ReceivedSentMessages
        {
            get { return _receivedSentMessages; }
            set
            {
                if (Equals(value, _receivedSentMessages)) return;
                _receivedSentMessages = value;
                RaisePropertyChanged();
            }
        }

        #endregion
        static CommunicationClient()
        {
            PortRandomizer = new Random();
        }
        /// <summary>Communication Client for Socket to Socket, machine to machine communication</summary>
        public CommunicationClient()
        {
            // Created here rather than when going online, so log lines can be added from the first
            // callback, and StopListening's Clear always finds a collection.
            ReceivedSentMessages = new AsyncObservableCollection<string>();
            // Lets WPF read the collection under _receivedSentMessagesLock when changes come from
            // socket callback threads.
            BindingOperations.EnableCollectionSynchronization(ReceivedSentMessages,_receivedSentMessagesLock);
            ClientType = ClientType.NormalClient;
            // A fixed default name that the full constructor, or the self-introduction reader's
            // initializer, overwrites.
            HostName = "İsimsiz";
        }

        /// <summary>Communication Client for Socket to Socket, machine to machine communication</summary>
        /// <param name="type">Client type for who chatting with whom</param>
        /// <param name="requestAcceptPort">The listening port that other remote clients can connect to</param>
        /// <param name="outgoingRequestPort">The local port random or specified it will connect other remote clients by using this port</param>
        /// <param name="ipAdress">IP adress of current computer</param>
        public CommunicationClient(ClientType type,
                                   int requestAcceptPort, int outgoingRequestPort,
                                   string ipAdress, string hostName)
            : this()
        {
            ClientType = type;
            HostName = hostName;
            // IPAddress.Parse throws FormatException on text that is not an address, before any
            // port is stored.
            IpAddress = IPAddress.Parse(ipAdress);
            IpAddressString = ipAdress;

            // The ports are only stored here; no socket is bound until InitiateSockets runs.
            HostingPort = requestAcceptPort;
            VisitingPort = outgoingRequestPort;
        }

        /// <summary>
        /// Runs on the first start after construction or after StopListening. It replaces both
        /// lists with new collections, and the property setters tell bindings to pick them up.
        /// Binding throws SocketException if HostingPort is already in use.
        /// </summary>
        private void InitiateSockets()
        {
            HostedClients = new AsyncObservableCollection<Socket>();
            VisitedClients = new AsyncObservableCollection<Socket>();
            BindingOperations.EnableCollectionSynchronization(HostedClients, _hostedClientsLock);
            BindingOperations.EnableCollectionSynchronization(VisitedClients, _visitedClientsLock);
            HostingSocket = ReNewSocket(IpAddress, HostingPort);
            VisitingSocket = ReNewSocket(IpAddress, VisitingPort);
        }

        /// <summary>
        /// Creates an IPv4 TCP socket bound to the given address and port; port 0 lets the system
        /// pick a free port.
        /// </summary>
        private Socket ReNewSocket(IPAddress ipAddress, int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(ipAddress, port));
            return socket;
        }
        #region HOST
        /// <summary>
        /// Called by the user and again from each accept callback. The IsListening guard means
        /// sockets and lists are created only on the first call after a stop. Every call re-issues
        /// Listen with a backlog of 99 and posts one new BeginAccept.
        /// </summary>
        public void ListenToAcceptNewClients()
        {

            if (!IsListening)
                InitiateSockets();

            IsListening = true;

            HostingSocket.Listen(99);
            HostingSocket.BeginAccept(OnCallAcceptedCallback, HostingSocket);
        }

        /// <summary>
        /// ToList takes a copy, because ShutDownSocket removes each socket from the collection that
        /// is being walked.
        /// </summary>
        public void StopListening()
        {
            IsListening = false;
            ShutDownSocket(HostingSocket);
            ShutDownSocket(VisitingSocket);
            HostedClients.ToList().ForEach(ShutDownSocket);
            VisitedClients.ToList().ForEach(ShutDownSocket);
            lock (_receivedSentMessagesLock) ReceivedSentMessages.Clear();
        }

        /// <summary>
        /// Sends a closing packet only on a connected socket, so the listening socket is just
        /// closed. Remove on a list that does not hold the socket leaves that list unchanged.
        /// </summary>
        private void ShutDownSocket(Socket socket)
        {
            if (socket.Connected)
            {
                SendMessageToRemote(socket, PacketType.InformSocketClosing, "Dükkan Kapanıyor");
            }
            socket.Close();
            VisitedClients.Remove(socket);
            HostedClients.Remove(socket);
        }

        /// <summary>
        /// Each call binds a new socket on a fresh random local port; for example, Next returning 0
        /// leaves the port choice to the system. The socket is passed as state so the callback can
        /// finish the connect on it.
        /// </summary>
        public void ConnectTo(IPEndPoint endPoint)
        {
            VisitingPort = PortRandomizer.Next(65000);
            VisitingSocket = ReNewSocket(IpAddress, VisitingPort);
            VisitingSocket.BeginConnect(endPoint, OnConnectedCallback, VisitingSocket);
        }

        public void ConnectTo(string ip, int port)
        {
            ConnectTo(new IPEndPoint(IPAddress.Parse(ip), port));
        }

        /// <summary>
        /// The host must already be listening, since its HostingSocket is read here.
        /// </summary>
        public void ConnectTo(CommunicationClient host)
        {
            ConnectTo((IPEndPoint)host.HostingSocket.LocalEndPoint);
        }
        #endregion

        #region ACCEPTING, CONNECTING
        private void OnCallAcceptedCallback(IAsyncResult ar)
        {
            // An accept completing after StopListening, or on a listening socket that a later
            // start replaced, is dropped without calling EndAccept.
            if (!IsListening || ar.AsyncState != HostingSocket) return;

            var socket = (Socket)ar.AsyncState;

            // EndAccept returns a new socket for the remote peer; the listening socket keeps
            // listening.
            var receivingSocket = socket.EndAccept(ar);

            // The Add runs on a callback thread; AsyncObservableCollection raises the change
            // through the context it captured when it was created.
            HostedClients.Add(receivingSocket);

            // The buffer is captured by the lambda and reused by every receive on this one socket.
            var buffer = new byte[1024];
            receivingSocket.BeginReceive(buffer, 0, buffer.Length,
                                         SocketFlags.None, result => OnReceiveCallBack(result, buffer), receivingSocket);

            // Re-arms accepting. IsListening is already true, so no sockets are recreated.
            ListenToAcceptNewClients();

            lock (_receivedSentMessagesLock) ReceivedSentMessages.Add("OnCallAcceptedCallback");
        }

        private void OnConnectedCallback(IAsyncResult ar)
        {
            var connectingSocket = (Socket)ar.AsyncState;
            try
            {
                connectingSocket.EndConnect(ar);
                VisitedClients.Add(connectingSocket);
                var buffer = new byte[1024];
                connectingSocket.BeginReceive(buffer, 0, buffer.Length,
                                              SocketFlags.None,
                                              result => OnReceiveCallBack(result, buffer), connectingSocket);

                // Introduces this client to the host by sending its name, both ports, its address
                // and its type.
                SendMessageToRemote(connectingSocket, PacketType.SelfIntroduction, this);
                lock (_receivedSentMessagesLock) ReceivedSentMessages.Add("OnConnectedCallback");
            }
            catch (System.Exception ex)
            {
                // A refused or unreachable connection is written to the message list, as in
                // OnReceiveCallBack, since an exception here would end the process.
                lock (_receivedSentMessagesLock) ReceivedSentMessages.Add(ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Example: a receive of 0 bytes makes ReadMessage return a fixed text as a Message. That
        /// text and the marker line are logged, no new receive is started, and the socket is closed
        /// and removed from both lists.
        /// </summary>
        private void OnReceiveCallBack(IAsyncResult ar, byte[] buffer)
        {
            var socket = (Socket)ar.AsyncState;
            try
            {
                int foundDataSize = socket.EndReceive(ar);
                object message = CommunicationProtokol.ReadMessage(buffer, foundDataSize, socket);
                // Read on the same thread right after ReadMessage, because that call sets this
                // thread-static value. A FileData packet matches no case and only logs the marker
                // line.
                switch (CommunicationProtokol.PacketType)
                {
                    case PacketType.Message:
                        lock (_receivedSentMessagesLock) ReceivedSentMessages.Add((string)message);
                        break;
                    case PacketType.Error:
                        lock (_receivedSentMessagesLock) ReceivedSentMessages.Add((string)message);
                        break;
                    case PacketType.SelfIntroduction:
                        var newclient = (CommunicationClient)message;
                        lock (_receivedSentMessagesLock) ReceivedSentMessages.Add(newclient.HostName + " " + newclient.IpAddressString);
                        break;
                    case PacketType.InformSocketClosing:
                        lock (_receivedSentMessagesLock) ReceivedSentMessages.Add("Informed SocketClosing");
                        // The socket leaves both lists here. The packet had bytes, so receiving
                        // goes on, and the socket is closed after the next 0-byte receive or
                        // error.
                        VisitedClients.Remove(socket);
                        HostedClients.Remove(socket);
                        break;
                }
                lock (_receivedSentMessagesLock) ReceivedSentMessages.Add("OnReceiveCallBack");
                // Receiving starts again after each packet; after a receive of 0 bytes (the peer
                // has closed) or an exception the socket is closed and taken off both lists.
                if (foundDataSize > 0)
                {
                    socket.BeginReceive(buffer, 0, buffer.Length,
              SocketFlags.None, result => OnReceiveCallBack(result, buffer), socket);
                    return;
                }
            }

            catch (System.Exception ex)
            {
                lock (_receivedSentMessagesLock) ReceivedSentMessages.Add(ex.Message);
            }
            socket.Close();
            VisitedClients.Remove(socket);
            HostedClients.Remove(socket);
        }

        /// <summary>
        /// Sends synchronously on the caller's thread; any SocketException goes back to the caller.
        /// </summary>
        public void SendMessageToRemote(Socket clientSocket, PacketType packetType, object data)
        {
            PacketWriter writer = CommunicationProtokol.GetWriter(packetType, data);
            clientSocket.Send(writer.GetBytes());
        }


        public void SendMessageToClients(string message)
        {
            // A snapshot is taken so callback threads can add or remove sockets while the sends
            // run.
            HostedClients.ToList().ForEach(socket => SendMessageToRemote(socket, PacketType.Message, message));
        }

        public void SendMessageToHosts(string message)
        {
            VisitedClients.ToList().ForEach(socket => SendMessageToRemote(socket, PacketType.Message, message));
        }
        /// <summary>
        /// Field initializers run before the constructor body, so this lock already exists when the
        /// constructor registers it with WPF.
        /// </summary>
        private object _receivedSentMessagesLock = new object();
        private object _hostedClientsLock = new object();
        private object _visitedClientsLock = new object();
    }
}

/*
 * Backs the main window. It holds the address, ports, user name, connection target and message
 * text typed into the view, and exposes commands that drive a single CommunicationClient. GoOnline
 * creates that client on first use from the current field values and starts listening. Later
 * commands reuse the same client, so port or name edits made after the first GoOnline never reach
 * it. The constructor fills in the IPv4 address of localhost and random ports as defaults.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using FileTransfer11;
using SimpleCallerCalleeByScokets.Annotations;

using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;

namespace SimpleCallerCalleeByScokets
{
    public class MainViewModel : INotifyPropertyChanged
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

        public string ProcessId { get; set; }
        private CommunicationClient _thisMachine;

        public CommunicationClient ThisMachine
        {
            get { return _thisMachine; }
            set
            {
                // The send commands read ThisMachine in their predicates, so replacing it changes
                // whether they can run.
                if (Equals(value, _thisMachine)) return;
                _thisMachine = value;
                RaisePropertyChanged();
                // DelegateCommand does not requery by itself, so the send buttons are told here.
                SendMessageToClientsCommand.RaiseCanExecuteChanged();
                SendMessageToAll.RaiseCanExecuteChanged();
            }
        }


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


        private int _visitingPort;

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

        private int _hostingPort;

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
        private string _userName;

        public string UserName
        {
            get { return _userName; }
            set
            {
                if (value == _userName) return;
                _userName = value;
                RaisePropertyChanged();
            }
        }


        private int _targetPort;

        public int TargetPort
        {
            get { return _targetPort; }
            set
            {
                if (value == _targetPort) return;
                _targetPort = value;
                RaisePropertyChanged();
            }
        }
        private string _targetIdString;

        public string TargetIdString
        {
            get { return _targetIdString; }
            set
            {
                if (value == _targetIdString) return;
                _targetIdString = value;
                RaisePropertyChanged();
            }
        }
        private string _messageText;

        public string MessageText
        {
            get { return _messageText; }
            set
            {
                if (value == _messageText) return;
                _messageText = value;
                RaisePropertyChanged();
            }
        }
        #region COMMANDS
        public RelayCommand GoOnlineCommand { get; set; }
        public RelayCommand GoOfflineCommand { get; set; }
        public RelayCommand ConnectCommand { get; set; }

        public DelegateCommand SendMessageToClientsCommand { get; set; }
        public DelegateCommand SendMessageToAll { get; set; }
        #endregion
        public MainViewModel()
        {
            ProcessId = Process.GetCurrentProcess().Id.ToString();

            // Enabled while there is no client or it is not listening; together with the GoOffline
            // predicate, at most one of the two is enabled at a time.
            GoOnlineCommand = new RelayCommand(
              GoOnline,
              () => ThisMachine == null || !ThisMachine.IsListening
                  );
            GoOfflineCommand = new RelayCommand(
                GoOffline,
                () => ThisMachine != null && ThisMachine.IsListening
                 );
            // Parses TargetIdString as an IP address when it runs; text that is not an address
            // makes IPAddress.Parse throw.
            ConnectCommand = new RelayCommand(
                () => ThisMachine.ConnectTo(TargetIdString, TargetPort),
                () => ThisMachine != null && !string.IsNullOrEmpty(TargetIdString)
                  );
            // Both sends need a client, so they are enabled only after the first GoOnline.
            SendMessageToClientsCommand = new DelegateCommand((o) => ThisMachine.SendMessageToClients(MessageText), o => ThisMachine != null);
            // Sends to outgoing connections first, then to accepted ones. A peer linked both ways
            // gets the message twice.
            SendMessageToAll = new DelegateCommand(param =>
            {
                ThisMachine.SendMessageToHosts(MessageText);
                ThisMachine.SendMessageToClients(MessageText);
            }, param => ThisMachine != null);
            // First throws InvalidOperationException if localhost resolves to no IPv4 address.
            var currentIpAdress =
                    Dns.GetHostAddresses("localhost")
                        .First(a => a.AddressFamily == AddressFamily.InterNetwork);
            IpAddressString = currentIpAdress.ToString();

            // Next(65000) gives 0 to 64999 for each port. The target address defaults to this
            // machine, so two instances can reach each other once the target port is set to the
            // other instance's hosting port.
            var r = new Random();
            HostingPort = r.Next(65000);
            VisitingPort = r.Next(65000);
            TargetPort = r.Next(65000);
            TargetIdString = currentIpAdress.ToString();
        }





        void GoOnline()
        {
            // A null UserName becomes a null HostName; GetWriter then writes an empty string for
            // the name.
            if (ThisMachine == null)
                ThisMachine = new CommunicationClient(
                    ClientType.NormalClient,
                    HostingPort, VisitingPort,
                    IpAddressString, UserName
                    );
            ThisMachine.ListenToAcceptNewClients();
        }

        /// <summary>
        /// Does nothing before the first GoOnline; afterwards the same client can be started again
        /// by GoOnline.
        /// </summary>
        void GoOffline()
        {
            if (ThisMachine == null) return;
            ThisMachine.StopListening();
        }

    }
}

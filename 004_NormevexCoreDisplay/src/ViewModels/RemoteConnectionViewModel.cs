/*
 * Backs a dialog that adds a remote connection to either an adapter or a rack. It holds the
 * address, port, account and status, and tests the connection through a service taken from an
 * injected factory. The IsConnectingToAdapter flag drives most of the behaviour. Through
 * ChangeConnnectionType it sets the title and name, it decides which credentials DomainName,
 * JustUserName and Password expose, and it decides whether GetConnectionString may switch to a
 * local named pipe. The test command reads those properties, connects, checks access, and reports
 * any error both in a message box and through the cancel argument.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Client;
using System.ServiceModel.Security;

namespace Normevex.CoreDisplay.ViewModels
{
    public class CancelEventArg : EventArgs
    {
        public bool Cancel { get; set; }
        public object Parameter { get; set; }
    }

    public class RemoteConnectionViewModel : Core.Client.ViewModel
    {
        /// <summary>
        /// Get is called anew at each step of the test, so this class keeps no service instance of
        /// its own.
        /// </summary>
        protected IFactory<IRemoteConnectionService> RemoteConnectorFactory;
        /// <summary>
        /// These ports are static, so every instance shares them.
        /// </summary>
        public static int RemoteAdapterPort = 8002;
        public static int RemoteRackPort = 8003;
        public static int RemoteConfigPort = 8004;

        public ICommand TestConnection { get; set; }
        private string connectionAddress = string.Empty;
        /// <summary>
        /// Starts at the device factory's default port, and the user can change it through Port.
        /// </summary>
        private int port = DeviceFactorySetpoint.DefaultPort;
        private bool useSpecifiedAccount;
        private string userName = string.Empty;
        private string password = string.Empty;
        private bool connectToAdapter;
        private string connectionStatus = string.Empty;

        public RemoteConnectionViewModel(IFactory<IRemoteConnectionService> connectorFactory)
        {
            RemoteConnectorFactory = connectorFactory;

            // Runs before any binding so that Title and NameId suit the starting mode;
            // connectToAdapter starts false, which gives "Rack".
            ChangeConnnectionType();

            // The command can always execute; its parameter is a CancelEventArg, which may be
            // null.
            TestConnection = new DelegateCommand<CancelEventArg>(s => true, ExecuteTestRackConnection);
        }

        protected override void ClearData()
        {
            
        }

        protected override void LoadData()
        {
            
        }

        public bool UseSpecifiedAccount
        {
            get
            {
                return useSpecifiedAccount;
            }
            set
            {
                Set(ref useSpecifiedAccount, value, () => UseSpecifiedAccount);
            }
        }

        public bool IsConnectingToAdapter
        {
            get
            {
                return connectToAdapter;
            }
            set
            {
                Set(ref connectToAdapter, value, () => IsConnectingToAdapter);
                // Runs after Set, so it reads the new flag when it updates NameId and Title.
                ChangeConnnectionType();
            }
        }

        public string ConnectionAddress
        {
            get
            {
                return connectionAddress;
            }
            set
            {
                Set(ref connectionAddress, value, () => ConnectionAddress);
            }
        }

        public int Port
        {
            get { return port; }
            set { Set(ref port, value, () => Port); }
        }

        /// <summary>
        /// Raises no change notification itself; it is assigned only in ChangeConnnectionType.
        /// </summary>
        public string Title { get; set; }


        public string DomainName
        {
            get
            {
                var domain = string.Empty;
                // A domain exists only for an adapter with a specified account. It is the text
                // before the first slash or backslash: "CORP\jsmith" splits into "CORP" and
                // "jsmith" and gives "CORP", while "jsmith" alone is one part and gives an empty
                // domain.
                if (IsConnectingToAdapter && UseSpecifiedAccount)
                {
                    var split = UserName.Split(new[] { '/', '\\' });
                    domain = split.Length == 1 ? "" : split.FirstOrDefault();
                }

                return domain;
            }
        }

        public string JustUserName
        {
            get
            {
                var justname = string.Empty;
                // A name is returned whenever credentials are sent: always for a rack, and for an
                // adapter only with a specified account. A single part is returned as it is;
                // otherwise the second part is used, so "CORP\jsmith" gives "jsmith" and "a/b/c"
                // gives "b".
                if (!IsConnectingToAdapter || UseSpecifiedAccount)
                {
                    var split = UserName.Split(new[] { '/', '\\' });
                    justname = split.Length == 1 ? split.FirstOrDefault() : split.Skip(1).FirstOrDefault();
                }

                return justname;
            }
        }

        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                Set(ref userName, value, () => UserName);
            }
        }

        public string Password
        {
            get
            {
                var pass = string.Empty;
                // Uses the same condition as JustUserName. An adapter using the current account
                // gets an empty password, but the stored value is kept for when the account option
                // is turned on again.
                if (!IsConnectingToAdapter || UseSpecifiedAccount)
                {
                    pass = password;
                }
                return pass;
            }
            set
            {
                Set(ref password, value, () => Password);
            }
        }

        public string ConnectionStatus
        {
            get
            {
                return connectionStatus;
            }
            set
            {
                Set(ref connectionStatus, value, () => ConnectionStatus);
            }
        }

        public string GetRemoteConfigConnectionString()
        { 
            // Removes every space, then Trim strips any other leading or trailing white space, so
            // " my host " becomes "myhost".
            var server = ConnectionAddress.Replace(" ", "").Trim();
            var strConn = $"net.tcp://{server}:{Port}/RemoteProtocol";

            return strConn;
        }

        public string GetConnectionString()
        {
            var server = ConnectionAddress.Replace(" ", "").Trim();
            var strConn = string.Format("net.tcp://{0}:{1}/SetpointDataSource", server, Port);
            // Applies to an adapter that uses the current Windows account. If its address matches
            // this machine's name, ignoring case, a localhost named pipe replaces the TCP address
            // and Port is not used.
            if (IsConnectingToAdapter && !UseSpecifiedAccount)
            {
                if (String.Compare(server, Environment.MachineName, true) == 0)
                    strConn = @"net.pipe://localhost/SetpointDataSource";
            }
            return strConn;
        }

        private void ChangeConnnectionType()
        {
            NameId = IsConnectingToAdapter ? "XC" : "Rack";
            Title = IsConnectingToAdapter ? "AddAdapter".Translate() : "AddRack".Translate();
        }

        private void ExecuteTestRackConnection(CancelEventArg cancel_args)
        {
            string error_msg = string.Empty;
            try
            {
                // Credentials and address are read through the properties, so the adapter, rack
                // and account rules above decide what is sent.
                var UserDomain = DomainName;
                var user = JustUserName;
                var server = GetConnectionString();
                // If Connect returns false, the else branch builds a ConnectionFailed message with
                // the service's user error text on a new line.
                if (RemoteConnectorFactory.Get().Connect(server, UserDomain, user, Password, false))
                {
                    try
                    {
                        // Its return value is not used. Only a SecurityAccessDeniedException here
                        // changes the outcome, by giving the unauthorized message; any other
                        // exception goes to the outer catch.
                        RemoteConnectorFactory.Get().IsConnected(server);
                    }
                    catch (SecurityAccessDeniedException)
                    {
                        error_msg = "ConnectionUnauthorized".Translate();
                        error_msg += RemoteConnectorFactory.Get().GetConnectionUserError();
                    }
                }
                else
                {
                    error_msg = "ConnectionFailed".Translate();
                    error_msg += Environment.NewLine;
                    error_msg += RemoteConnectorFactory.Get().GetConnectionUserError();
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the factory or a property read, is logged
                // and replaces whatever message was built.
                ex.Log("Failed to connect");
                error_msg = "Could not connect: " + ex.Message;

            }

            if (cancel_args != null)
            {
                // Cancel is true exactly when an error message exists, so a caller that passes an
                // argument can tell failure from success.
                cancel_args.Cancel = !String.IsNullOrEmpty(error_msg);
            }

            // Success shows nothing; only a failure reaches the user, as a message box.
            if (!String.IsNullOrEmpty(error_msg))
            {
                UI.ShowMessage(error_msg, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Shows a password prompt titled with the server name. It returns the entered password, or
        /// an empty string if the prompt was cancelled. Password here is a type, not this class's
        /// property.
        /// </summary>
        public static string ShowPasswordPrompt(string server_name)
        {
            var pass = "";
            Password passPrompt = new Password() {Title = server_name};
            UI.ShowDialog<IPasswordViewer>(passPrompt, false);
            if (passPrompt.Cancel)
            {
                pass = String.Empty;
            }
            else
            {
                pass = passPrompt.SystemPassword;
            }
            return pass;
        }
    }
}

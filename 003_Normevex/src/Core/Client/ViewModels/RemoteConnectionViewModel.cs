/*
 * Holds the address, port and account fields for a remote rack or adapter connection, builds
 * net.tcp or net.pipe endpoint strings from them, and tests a connection through a service taken
 * from the injected factory. IsConnectingToAdapter selects Title and NameId and decides which
 * credential parts are exposed. With an adapter and no specified account, the domain, user name
 * and password all read as empty, which also enables the local pipe shortcut. The test command
 * calls Connect and then IsConnected, turns any failure into a translated reason, flags the
 * CancelEventArg and shows the reason.
 */
using System;
using System.Linq;
using System.Security;
using System.ServiceModel.Security;
using System.Windows;
using System.Windows.Input;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service.Adapter;

namespace Normevex.Core.Client.ViewModels
{
    public class RemoteConnectionViewModel : ViewModel
    {
        public ICommand TestConnection { get; set; }
        protected IFactory<IRemoteConnectionService> RemoteConnectorFactory;
        private string connectionAddress = string.Empty;
        /// <summary>
        /// Starts at the device default port. GetConnectionString and
        /// GetRemoteConfigConnectionString both embed this value.
        /// </summary>
        private int port = DeviceFactory.DefaultPort;
        private string userName = string.Empty;
        private string password = string.Empty;
        private bool useSpecifiedAccount;
        private bool connectToAdapter;
        private string connectionStatus = string.Empty;

        public static int RemoteAdapterPort = 8002;
        public static int RemoteRackPort = 8003;
        public static int RemoteConfigPort = 8004;

        public RemoteConnectionViewModel(IFactory<IRemoteConnectionService> connectorFactory)
        {
            RemoteConnectorFactory = connectorFactory;

            // Runs before any binding reads Title. Because connectToAdapter starts false, a new
            // instance begins titled as a rack with NameId "Rack".
            ChangeConnectionType();

            // Can-execute is always true; the command itself reports failure through the argument
            // and a message.
            TestConnection = new DelegateCommand<CancelEventArg>((_) => true, ExecuteTestRackConnection);
        }

        protected override void ClearData() { }
        protected override void LoadData() { }

        public bool UseSpecifiedAccount
        {
            get { return useSpecifiedAccount; }
            set
            {
                Set(ref useSpecifiedAccount, value);
            }
        }

        public bool IsConnectingToAdapter
        {
            get { return connectToAdapter; }
            set
            {
                Set(ref connectToAdapter, value);
                // Runs after Set so Title and NameId follow the new value; Title is a plain
                // auto-property and is not assigned through Set.
                ChangeConnectionType();
            }
        }

        public string ConnectionAddress { get { return connectionAddress; } set { Set(ref connectionAddress, value); } }

        public int Port { get { return port; } set { Set(ref port, value); } }

        public string Title { get; set; }

        public string DomainName
        {
            get
            {
                var domain = string.Empty;
                if (IsConnectingToAdapter && UseSpecifiedAccount)
                {
                    var names = UserName.Split(new[] { '/', '\\' });
                    domain = names.Length == 1 ? "" : names.FirstOrDefault();
                }
                return domain;
            }
        }

        public string JustUserName
        {
            get
            {
                string username = string.Empty;
                if (!IsConnectingToAdapter || UseSpecifiedAccount)
                {
                    string[] names = UserName.Split(new[] {'/', '\\'});
                    username = names.Length == 1 ? names.FirstOrDefault() : names.Skip(1).FirstOrDefault();
                }
                return username;
            }
        }

        public string UserName { get { return userName; } set { Set(ref userName, value); } }

        public string Password
        {
            get
            {
                string pwd = string.Empty;
                // Same condition as JustUserName; otherwise "" is returned while the stored
                // password is kept.
                if (!IsConnectingToAdapter || UseSpecifiedAccount)
                {
                    pwd = password;
                }
                return pwd;
            }
            set
            {
                Set(ref password, value);
            }
        }

        public string ConnectionStatus { get { return connectionStatus; } set { Set(ref connectionStatus, value); } }

        public string GetRemoteConfigConnectionString()
        {
            string address = ConnectionAddress.Replace(" ", "").Trim();
            return $"net.tcp://{address}:{Port}/RemoteProtocol";
        }

        public string GetConnectionString()
        { 
            string address = ConnectionAddress.Replace(" ", "").Trim();
            string connectionString = $"net.tcp://{address}:{Port}/SetpointDataSource";
            // The local pipe is used only for an adapter with no specified account whose address
            // equals the machine name, ignoring case. "HOST1" on machine "host1" gives the
            // net.pipe string and the Port is ignored.
            if (IsConnectingToAdapter && !UseSpecifiedAccount && 
                string.Compare(address, Environment.MachineName, true) == 0)
            {
                connectionString = "net.pipe://localhost/SetpointDataSource";
            }
            return connectionString;
        }

        private void ChangeConnectionType()
        {
            // NameId and Title are always set together from the same flag.
            this.NameId = IsConnectingToAdapter ? "XC" : "Rack";
            Title = IsConnectingToAdapter ? "AddAdapter".Translate() : "AddRack".Translate();
        }

        private void ExecuteTestRackConnection(CancelEventArg cancelArgs)
        {
            // An empty reason means success; any text makes the test count as failed.
            string reason = string.Empty;
            try
            {
                string domain = this.DomainName;
                string userName = this.JustUserName;
                // GetConnectionString is rebuilt for each call, so Connect and IsConnected use the
                // same endpoint while the fields are unchanged.
                if (RemoteConnectorFactory.Get().Connect(GetConnectionString(), domain, userName, Password, false))
                {
                    try
                    {
                        // The return value is ignored; only SecurityAccessDeniedException is
                        // caught here, and any other exception falls to the outer catch.
                        RemoteConnectorFactory.Get().IsConnected(GetConnectionString());
                    }
                    catch (SecurityAccessDeniedException)
                    {
                        reason = "ConnectionUnauthorized".Translate();
                        reason += RemoteConnectorFactory.Get().GetConnectionUserError();
                    }
                }
                else
                {
                    reason = "ConnectionFailed".Translate();
                    reason += Environment.NewLine;
                    reason += RemoteConnectorFactory.Get().GetConnectionUserError();
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to connect");
                reason = $"Could not connect: {ex.Message}";
            }
            // A null argument is allowed; Cancel is set true only when a reason exists.
            if (cancelArgs != null)
            {
                cancelArgs.Cancel = !string.IsNullOrEmpty(reason);
            }
            if (!string.IsNullOrEmpty(reason))
            {
                // A successful test shows nothing, because only a non-empty reason is displayed.
                UI.ShowMessage(reason, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Shows the Password dialog titled with the server name and reads it after ShowDialog
        /// returns. A cancelled dialog yields "", otherwise its SystemPassword.
        /// </summary>
        public static string ShowPasswordPrompt(string serverName)
        {
            var pwd = "";
            var prompt = new Password { Title = serverName};
            UI.ShowDialog<IPasswordViewer>(prompt);
            if (prompt.Cancel)
            {
                pwd = string.Empty;
            }
            else
            {
                pwd = prompt.SystemPassword;
            }
            return pwd;
        }
    }
}

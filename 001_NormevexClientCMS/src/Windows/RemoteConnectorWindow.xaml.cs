using System.Windows;
using System.Windows.Input;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.ViewModels;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for RemoteConnectorWindow.xaml
    /// </summary>
    public partial class RemoteConnectorWindow : ConnectionWindow, Normevex.Core.Interfaces.IRemoteConnectorWindow
    {
        #region Properties

        /// <summary>
        /// Returns the command to use when cancel is clicked
        /// </summary>
        public ICommand Cancel
        {
            get; set;
        }
        
        /// <summary>
        /// Indicates whether the dialog was canceld
        /// </summary>
        public bool Canceled { get; set; }

        /// <summary>
        /// Returns the command to use when the Okay button is clicked
        /// </summary>
        public ICommand Okay
        {
            get; set;
        }

        #endregion  // Properties

        /// <summary>
        /// Constructor
        /// </summary>
        public RemoteConnectorWindow()
        {
            InitializeComponent();

            // Create the Cancel command
            Cancel = new ParameterlessDelegateCommand(OnCancel);

            // Create the Okay command
            Okay = new ParameterlessDelegateCommand(OnOkay);
        }

        /// <summary>
        /// Cancels the dialog
        /// </summary>
        private void OnCancel()
        {
            // Canceled is set before Close so that Closing and Closed handlers can read it.
            Canceled = true;
            Close();
        }
        /// <summary>
        /// Handles when the Okay button is clicked
        /// </summary>
        private void OnOkay()
        {
            // The TestConnection command gets this window as Parameter. It can keep the dialog
            // open by setting Cancel on args.
            CancelEventArg args = new CancelEventArg();
            if (TestConnection != null)
            {
                args.Parameter = this;
                TestConnection.Execute(args);
            }
            
            if (!args.Cancel)
            {
                // Closing by any other route leaves Canceled at its previous value.
                Canceled = false;
                Close();
            }
        }
    }
}

/*
 * Start window that brings its owner window back to the front as it closes.
 */
namespace Normevex.Client.CMS.Windows
{
    using Fluent;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for StartHereWindow.xaml
    /// </summary>
    public partial class StartHereWindow : RibbonWindow, IStartHereWindow, System.Windows.Markup.IComponentConnector
    {
        public StartHereWindow()
        {
            InitializeComponent( );
            // The handler runs during Closing, before the window is gone.
            this.Closing += ActivateParentWindow;
        }
        private void ActivateParentWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Window activateWindow = this.Owner;
            // A window with no owner activates nothing, and the close is never cancelled.
            if (this.Owner != null)
            {
                activateWindow.Activate();
            }
        }
    }
}

/*
 * Password dialog whose buttons record the user's choice in the Cancel flag of its IPassword data
 * context and then close through UI.CloseDialog.
 */
namespace Normevex.Client.CMS.Windows
{
    using Core.Client;
    using Fluent;
    using Normevex.Core.Interfaces;
	using System.Windows;

	/// <summary>
	/// Interaction logic for PasswordViewer.xaml
	/// </summary>
	public partial class PasswordViewer : RibbonWindow, IPasswordViewer, System.Windows.Markup.IComponentConnector
    {
        public PasswordViewer( )
        {
            this.InitializeComponent( );
        }

        /// <summary>
        /// Both handlers pass the same argument to CloseDialog, so callers must read Cancel to tell
        /// OK from Cancel; a data context that is not IPassword makes the cast throw.
        /// </summary>
        private void Cancel_Click( object sender, RoutedEventArgs e )
        {
            ( (Normevex.Core.Interfaces.IPassword)this.DataContext ).Cancel = true;
            UI.CloseDialog<IPasswordViewer>( false );
        }

        private void Ok_Click( object sender, RoutedEventArgs e )
        {
            ( (Normevex.Core.Interfaces.IPassword)this.DataContext ).Cancel = false;
            UI.CloseDialog<IPasswordViewer>( false );
        }
    }
}

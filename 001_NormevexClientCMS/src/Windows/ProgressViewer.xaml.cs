/*
 * Progress window that closes itself when its data context reports a change to a property named
 * Close. The constructor subscribes to data-context changes, and each new context that implements
 * INotifyPropertyChanged gets the close handler attached. The close itself is queued through
 * UI.Update at normal priority.
 */
namespace Normevex.Client.CMS.Windows
{
    using Core.Client;
    using Fluent;
    using Normevex.Core.Interfaces;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Threading;

	/// <summary>
	/// Interaction logic for ProgressViewer.xaml
	/// </summary>
	public partial class ProgressViewer : RibbonWindow, IProgressViewer, System.Windows.Markup.IComponentConnector
    {
        public ProgressViewer()
        {
            this.InitializeComponent( );
            this.DataContextChanged += this.ProgressViewer_DataContextChanged;
        }

        private void ProgressViewer_DataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
            INotifyPropertyChanged propertychanged = this.DataContext as INotifyPropertyChanged;
            // A context without change notification is ignored, so the window cannot close itself
            // this way.
            if( propertychanged != null )
            {
                propertychanged.PropertyChanged += this.OnClosePropertyChanged;
            }
        }

        private void OnClosePropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // The name must match exactly, case included; other property changes are ignored.
            if( e.PropertyName == "Close" )
            {
                UI.Update( this.Close, "", DispatcherPriority.Normal );
            }
        }
    }
}

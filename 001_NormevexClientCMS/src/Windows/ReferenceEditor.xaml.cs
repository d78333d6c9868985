/*
 * Editor window that applies the UI command bindings once it has loaded and, when closed, marks
 * its ViewModel data context as inactive.
 */
namespace Normevex.Client.CMS.Windows
{
    using Core.Client;
    using Core.Client.Controls;
    using Fluent;
    using Normevex.Core.Interfaces;
    using System;
    using System.Windows;

    /// <summary>
    /// Interaction logic for ReferenceEditor.xaml
    /// </summary>
    public partial class ReferenceEditor : RibbonWindow, IReferenceEditor, System.Windows.Markup.IComponentConnector
    {
        public ReferenceEditor( )
        {
            this.InitializeComponent( );
            this.Loaded += this.DisplayWindow_Loaded;
        }

        /// <summary>
        /// Runs on each Loaded event, after InitializeComponent has built the window's content.
        /// </summary>
        private void DisplayWindow_Loaded( object sender, RoutedEventArgs e )
        {
            UI.ApplyCommandBindings( this );
        }

        protected override void OnClosed( EventArgs e )
        {
            base.OnClosed( e );
            // Base close handling runs first; a null data context, or one that is not a ViewModel,
            // is left unchanged.
            ViewModel viewmodel = DataContext as ViewModel;
            if( viewmodel != null )
            {
                viewmodel.Active = false;
            }
        }
    }
}

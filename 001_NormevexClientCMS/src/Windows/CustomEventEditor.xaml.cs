using System;
using System.Windows;
using Fluent;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.ViewModels;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for CustomEvent window
    /// </summary>
    public partial class CustomEventEditor : RibbonWindow, ICustomEventEditor
    {
        /// <summary>
        /// Constructor - Initializes the component
        /// </summary>
        public CustomEventEditor()
        {
            InitializeComponent();

            Loaded += DisplayWindow_Loaded;
        }

        /// <summary>
        /// Handler used to setup key / mouse binding on the Window
        /// </summary>
        private void DisplayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Normevex.Core.Client.UI.ApplyCommandBindings(this);
        }

        /// <summary>
        /// Confirms the edit; Cancel (and closing the window) leaves it unconfirmed.
        /// </summary>
        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Sets the view model's Active flag to false when the window is closed.
        /// This way the dialog can be re-opened with the right values
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // The base close handling runs first, then the view model is marked inactive.
            base.OnClosed(e);

            // If DataContext is null or not a ViewModel, nothing is reset.
            var viewModel = DataContext as Normevex.Core.Client.ViewModel;
            if (viewModel != null)
                viewModel.Active = false;
        }
    }
}

/*
 * Ribbon-styled progress window that closes when the user clicks its button, or when its data
 * context raises PropertyChanged with the name "Close". That second close is not called directly
 * but is handed to Normevex.Core.Client.UI.Update.
 */
using Fluent;
using Normevex.Core.Interfaces;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Normevex.Client.CMS
{
    /// <summary>
    /// Interaction logic for ProgressViewer.xaml
    /// </summary>
    public partial class ProgressViewer : RibbonWindow, IProgressViewer
    {
        public ProgressViewer()
        {
            InitializeComponent();

            // The handler is attached in the constructor, so every later DataContext assignment is
            // watched.
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(ProgressViewer_DataContextChanged);
        }

        private void ProgressViewer_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            INotifyPropertyChanged propertychanger = DataContext as INotifyPropertyChanged;

            // Only data contexts that implement INotifyPropertyChanged can signal a close; any
            // other context is ignored.
            if (propertychanger != null)
                propertychanger.PropertyChanged += new PropertyChangedEventHandler(propertychanger_PropertyChanged);
        }

        void propertychanger_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // "Close" is used as a signal name rather than as a real property; all other property
            // names are ignored.
            if (e.PropertyName == "Close")
            {
                Action action = () => {Close();};
                // Close is wrapped in an action and passed to UI.Update with Normal dispatcher
                // priority instead of being called directly here.
                Normevex.Core.Client.UI.Update(action, "", DispatcherPriority.Normal);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

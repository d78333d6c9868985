/*
 * Adds a bindable TestConnection command to a Fluent ribbon window, held in a dependency property
 * with a null default so that XAML can bind it.
 */
namespace Normevex.Client.CMS.Windows
{
    using Fluent;
    using System.Windows;
    using System.Windows.Input;

    public class ConnectionWindow : RibbonWindow
    {
        public static readonly DependencyProperty TestConnectionProperty = DependencyProperty.Register("TestConnection", typeof(ICommand), typeof(ConnectionWindow), new PropertyMetadata(null));

        public ICommand TestConnection
        {
            get { return (ICommand)this.GetValue(TestConnectionProperty); }
            set { this.SetValue(TestConnectionProperty, value); }
        }
    }
}

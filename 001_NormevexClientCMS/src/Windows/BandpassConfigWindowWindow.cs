namespace Normevex.Client.CMS.Windows
{
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Dialog behind IBandpassConfigWindow, showing the bandpass configuration. The window shows
    /// its data context, the view model, through the data templates of the application resources.
    /// </summary>
    public class BandpassConfigWindowWindow : Window, IBandpassConfigWindow
    {
        public BandpassConfigWindowWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetBinding(ContentProperty, new Binding());
        }
    }
}

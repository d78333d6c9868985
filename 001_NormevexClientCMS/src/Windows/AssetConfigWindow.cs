namespace Normevex.Client.CMS.Windows
{
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Dialog behind IAssetConfigWindow, showing the asset configuration. The window shows its data
    /// context, the view model, through the data templates of the application resources.
    /// </summary>
    public class AssetConfigWindow : Window, IAssetConfigWindow
    {
        public AssetConfigWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetBinding(ContentProperty, new Binding());
        }
    }
}

namespace Normevex.Client.CMS.Windows
{
    using System.Windows;
    using System.Windows.Data;

    using Core.Interfaces;

    /// <summary>
    /// Dialog behind ISetCursorTime, showing the cursor time to set. The window shows its data
    /// context, the view model, through the data templates of the application resources.
    /// </summary>
    public class CursorTimeWindow : Window, ISetCursorTime
    {
        public CursorTimeWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetBinding(ContentProperty, new Binding());
        }
    }
}

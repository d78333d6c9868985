// Stand-in for the Fluent ribbon library: only the members this project calls. Written from its callers.
namespace Fluent
{
    using System.Windows;

    /// <summary>
    /// A ribbon combo box: a WPF combo box with a caption (Header).
    /// </summary>
    public class ComboBox : System.Windows.Controls.ComboBox, IHeaderedControl
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(object), typeof(ComboBox), new PropertyMetadata(null));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }

    /// <summary>
    /// A ribbon text box: a WPF text box with a caption (Header).
    /// </summary>
    public class TextBox : System.Windows.Controls.TextBox, IHeaderedControl
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(object), typeof(TextBox), new PropertyMetadata(null));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }
}

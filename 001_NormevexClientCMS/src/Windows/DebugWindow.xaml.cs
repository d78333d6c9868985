using System.Windows;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for DebugWindow.xaml
    /// </summary>
    public partial class DebugWindow : Window
    {
        /// <summary>
        /// Window with only an empty grid declared in its XAML.
        /// </summary>
        public DebugWindow()
        {
            InitializeComponent();
        }
    }
}

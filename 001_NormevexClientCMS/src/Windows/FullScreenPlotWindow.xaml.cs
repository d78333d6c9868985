namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for FullScreenPlotWindow.xaml
    /// </summary>
    public partial class FullScreenPlotWindow : FullScreenWindow, IFullScreenPlotWindow
    {
        /// <summary>
        /// Adds no code; FullScreenPlotArea and warning come from the XAML.
        /// </summary>
        public FullScreenPlotWindow()
        {
            InitializeComponent();
        }
    }
}

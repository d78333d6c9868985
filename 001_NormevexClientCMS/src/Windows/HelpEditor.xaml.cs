using Normevex.Core.Interfaces;
using System.Windows;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for HelpEditor.xaml
    /// </summary>
    public partial class HelpEditor : Window, IHelpEditor
    {
        /// <summary>
        /// Loads the XAML-defined window, which holds only an empty grid.
        /// </summary>
        public HelpEditor()
        {
            InitializeComponent();
        }
    }
}

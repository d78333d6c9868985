using Normevex.Core;
using Normevex.Core.Client;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for ReportViewer.xaml
    /// </summary>
    public partial class ReportViewer : Window, IReportViewer
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ReportViewer()
        {
            // Content and bindings come from ReportViewer.xaml; this class adds no behaviour.
            InitializeComponent();
        }
    }
}

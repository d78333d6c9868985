using Normevex.Client.CMS.Services;
using Normevex.Core.Interfaces;
using System.Windows;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for AuditViewer.xaml
    /// </summary>
    public partial class AuditViewer : Window, IAuditViewer
    {
        /// <summary>
        /// Window behind IAuditViewer; its Save button and lists bind to the audit layout view model.
        /// </summary>
        public AuditViewer()
        {
            InitializeComponent();
        }
    }
}

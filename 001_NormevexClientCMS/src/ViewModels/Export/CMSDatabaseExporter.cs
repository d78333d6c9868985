/*
 * Puts a list of audit exporter view models behind one export command and one debug export
 * command. Each command is enabled when any exporter can run its matching command. Executing it
 * delegates to the first such exporter in the order received, so at most one exporter runs per
 * call.
 */
namespace Normevex.Client.CMS.ViewModels.Export
{
    using System.Linq;
    using System.Collections.Generic;
    using System.Windows.Input;
    using Normevex.Core.Client;
    using Normevex.Core;
    using Normevex.Core.Interfaces;

    public class CMSDatabaseExporter
    {
        private readonly IList<CMSSDAuditExporterViewModel> exporters;

        public CMSDatabaseExporter(IEnumerable<CMSSDAuditExporterViewModel> exporterViewModels)
        {
            // ToList copies the injected sequence once, so the exporter list and its order are
            // fixed for this object's lifetime.
            exporters = exporterViewModels.ToList();

            ExportCommand = new DelegateCommand<object>(
                (s) => exporters != null && exporters.Any(ex => ex != null && ex.ExportCommand.CanExecute(null)),
                (s) =>
            {
                if (exporters != null)
                {
                    // Earlier exporters take priority, and when none is ready nothing happens.
                    var comp = exporters.FirstOrDefault(ex => ex != null && ex.ExportCommand.CanExecute(null));
                    if (comp != null)
                    {
                        comp.ExportCommand.Execute(s);
                    }
                }
            })
            {
                Extension = "cmsdb",
            };
            DebugExportCommand = new DelegateCommand<object>(
                (s) => exporters != null && exporters.Any(ex => ex != null && ex.DebugExportCommand.CanExecute(null)),
                (s) =>
            {
                if (exporters != null)
                {
                    var comp = exporters.FirstOrDefault(ex => ex != null && ex.DebugExportCommand.CanExecute(s));
                    if (comp != null)
                    {
                        comp.DebugExportCommand.Execute(s);
                    }
                }
            });
        }

        public ISaveCommand ExportCommand { get; set; }

        public ICommand DebugExportCommand { get; set; }
    }
}

/*
 * Groups several exporter view models behind two save commands for the cms extension. Each command
 * forwards to the first exporter whose matching command can currently run.
 */
#region

using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;

#endregion

namespace Normevex.Client.CMS.ViewModels.Export
{
  public class CMSFileExporter
  {
    #region Private Fields

    private readonly IList<BaseExporterViewModel> exporters;

    #endregion

    #region Public Constructors

    /// <summary>
    /// exporterViewModels must not be null; null entries are skipped. Each command is enabled when
    /// any exporter's matching command can execute, and it runs the first such exporter with the
    /// same argument. The debug command is enabled by an argument-less CanExecute but picks its
    /// exporter by CanExecute with the argument.
    /// </summary>
    public CMSFileExporter(IEnumerable<BaseExporterViewModel> exporterViewModels)
    {
      exporters = exporterViewModels.ToList();

      ExportCommand = new DelegateCommand<object>(
        s => exporters != null && exporters.Any(ex => ex != null && ex.ExportCommand.CanExecute()),
        s =>
          {
            if (exporters == null)
            {
              return;
            }

            var export         = exporters.FirstOrDefault(ex => ex != null && ex.ExportCommand.CanExecute());

            export?.ExportCommand.Execute(s);
          }) {Extension = "cms"};

      DebugExportCommand = new DelegateCommand<object>(
        s => exporters != null && exporters.Any(ex => ex != null && ex.DebugExportCommand.CanExecute()),
        s =>
          {
            if (exporters == null)
            {
              return;
            }

            var export         = exporters.FirstOrDefault(ex => ex != null && ex.DebugExportCommand.CanExecute(s));

            export?.DebugExportCommand.Execute(s);
          }) {Extension = "cms"};
    }

    #endregion

    #region Public Properties

    public ISaveCommand ExportCommand { get; set; }

    public ISaveCommand DebugExportCommand { get; set; }

    #endregion
  }
}

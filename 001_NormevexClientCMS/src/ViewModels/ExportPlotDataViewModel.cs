using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.ViewModels.Export;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels
{
	/// <summary>
	/// Answers the plot menu's ExportPlotData command: the chosen plot goes to the CSV exporter,
	/// which asks for the file itself, since SaveCommand hands its exports only a file name.
	/// </summary>
	public class ExportPlotDataViewModel : ViewModel
	{
		private readonly CSVFileExporterViewModel csvExporter;

		public ExportPlotDataViewModel(CSVFileExporterViewModel csvExporter)
		{
			this.csvExporter = csvExporter;
			NameId = "ExportPlotData";

			UI.AddApplicationCommandBinding(CmsCommands.ExportPlotData, (id, parameter) =>
			{
				if (parameter is Plot plot)
				{
					this.csvExporter.ExportPlot(plot);
				}
			});
		}

		protected override void LoadData()
		{
		}

		protected override void ClearData()
		{
		}
	}
}

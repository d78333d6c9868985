/*
 * Routes an export command and a debug export command to the first exporter view model in the list
 * that can run the matching command now. Both commands are tagged with the cms extension. The
 * exporter list is copied once in the constructor, and null entries are passed over.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Exocortex.DSP;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Setpoint.Core.Extensions;
using Setpoint.Core.Model;
using ICSharpCode.SharpZipLib.Zip;


namespace Normevex.CoreDisplay.ViewModels.Export
{
	public class CMSFileExporter
	{
		protected IList<BaseExporterViewModel> exporters;

		public CMSFileExporter( IEnumerable<BaseExporterViewModel> exporterViewModels )
		{
			exporters = exporterViewModels.ToList();
			// Example: with [A unable, B able], CanExecute is true and Execute sends its parameter
			// to B; with only unable or null entries, nothing runs.
			ExportCommand = new DelegateCommand<object>( s => exporters.IsNotNull() && exporters.Any( ex => ex.IsNotNull() && ex.ExportCommand.CanExecute(null) ),
														 s => {
															 if ( exporters.IsNotNull() ) {
																var topExport = exporters.FirstOrDefault( ex => ex.IsNotNull() && ex.ExportCommand.CanExecute( null ) );
																if ( topExport.IsNotNull() )
																	topExport.ExportCommand.Execute(s);
																}
														 } ) { Extension = "cms" };

			DebugExportCommand = new DelegateCommand<object>( s => exporters.IsNotNull() && exporters.Any( ex => ex.IsNotNull() && ex.DebugExportCommand.CanExecute( null ) ),
															  s => {
																  if ( exporters.IsNotNull() ) {
																	  // Candidates are tested here with the incoming
																	  // parameter rather than null, so an exporter runs
																	  // only if it accepts that parameter.
																	  var topExport = exporters.FirstOrDefault( ex => ex.IsNotNull() && ex.DebugExportCommand.CanExecute( s ) );
																	  if ( topExport.IsNotNull() )
																		  topExport.DebugExportCommand.Execute( s );
																  }
															  } ) { Extension = "cms" };

		}

		public ISaveCommand ExportCommand { get; set;	}

		public ISaveCommand DebugExportCommand { get; set; }
	}
}

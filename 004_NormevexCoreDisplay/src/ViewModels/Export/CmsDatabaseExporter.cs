/*
 * Exposes one export command and one debug export command, each forwarding to the first exporter
 * view model in the list whose matching command can run now. The list is copied once in the
 * constructor, and null entries are skipped rather than rejected. If no exporter can run, both
 * commands report that they cannot execute and do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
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
	public class CMSDatabaseExporter
	{
		protected IList<CMSSDAuditExporterViewModel> exporters;

		public CMSDatabaseExporter( IEnumerable<CMSSDAuditExporterViewModel> exporterViewModels )
		{
			exporters = exporterViewModels.ToList();
			// Example: with exporters [null, A unable, B able, C able], CanExecute is true and
			// Execute passes its parameter to B only. Saves are tagged with the cmsdb extension.
			ExportCommand = new DelegateCommand<object>( s => exporters.IsNotNull() && exporters.Any( ex => ex.IsNotNull() && ex.ExportCommand.CanExecute(null) ),
														 s => {
															 if ( exporters.IsNotNull() ) {
																var topExport = exporters.FirstOrDefault( ex => ex.IsNotNull() && ex.ExportCommand.CanExecute( null ) );
																if ( topExport.IsNotNull() )
																	topExport.ExportCommand.Execute(s);
																}
														 } ) { Extension = "cmsdb" };

			DebugExportCommand = new DelegateCommand<object>( s => exporters.IsNotNull() && exporters.Any( ex => ex.IsNotNull() && ex.DebugExportCommand.CanExecute( null ) ),
															  s => {
																  if ( exporters.IsNotNull() ) {
																	  // The candidate is tested with the incoming
																	  // parameter here, not with null as in CanExecute
																	  // above.
																	  var topExport = exporters.FirstOrDefault( ex => ex.IsNotNull() && ex.DebugExportCommand.CanExecute( s ) );
																	  if ( topExport.IsNotNull() )
																		  topExport.DebugExportCommand.Execute( s );
																  }
															  } );

		}

		public ISaveCommand ExportCommand { get; set;	}

		public ICommand DebugExportCommand { get; set; }
	}
}

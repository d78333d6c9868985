/*
 * Imports and exports the rolling-element bearing records in the store as delimited text. Both
 * handlers run on a background task and take the file name from the command parameter, or else
 * from a file dialog. Each reports its outcome through a UI notification, and any exception is
 * logged and turned into a failure message. Import reads the whole file through Read before
 * touching the store, so a parse error leaves existing records intact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using CsvHelper;
using CsvHelper.Configuration;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Setpoint.Core.Client.Commands
{
    public class AssetDatabaseCommands : IClientService
    {
        private readonly IStore store;

        public AssetDatabaseCommands(IStore store)
        {
            this.store = store;
        }

        public void Start() { }

        private void OnImport(Guid id, object parameter)
        {
            Task.Factory.StartAction(() =>
            {
                var result = "Import complete";
                try
                {
                    var fileName = parameter as string;
                    if (string.IsNullOrEmpty(fileName))
                        fileName = UI.ShowOpenDialog("SaveAsFilterCSV".Translate(), "ImportBearingDatabase".Translate());

                    var bearings = Read(fileName);

                    var existingBearings = store.All(new RollingElementBearing()).ToList();
                    // This list holds existing records whose Name matches an imported one.
                    // Deleting them and then adding the imports replaces bearings by name: an
                    // imported "A" overwrites the stored "A", and stored bearings with no match
                    // stay.
                    var bearingsNewToThisDatabase = existingBearings.Where(b => bearings.Any(eb => eb.Name == b.Name)).ToList();
                    // Fresh ids keep the added records from colliding with the deleted ones or
                    // with each other, whatever ids the mapping filled in.
                    foreach (var rollingElementBearing in bearings)
                        rollingElementBearing.Id = Guid.NewGuid();

                    store.DeleteMany(bearingsNewToThisDatabase);
                    store.AddMany(bearings);
                }
                catch (Exception e)
                {
                    e.Log("import failed");
                    result = "Import Failed";
                }

                UI.SetNotification(result);
            });
        }

        private void OnExport(Guid id, object parameter)
        {
            Task.Factory.StartAction(() =>
            {
                var result = "complete";
                try
                {
                    var fileName = parameter as string;
                    if (string.IsNullOrEmpty(fileName))
                        fileName = UI.ShowSaveDialog("ExportBearingDatabase".Translate(), "SaveAsFilterCSV".Translate());

                    // Output is UTF-16 with a byte-order mark, tab-delimited, with a header and no
                    // quoting. Read detects that mark and the tab, so an exported file imports
                    // back, provided no field contains a tab or line break.
                    using (var tw = new StreamWriter(fileName, false, System.Text.Encoding.Unicode))
                    {
                        CsvWriter cw = new CsvWriter(tw);
                        cw.Configuration.RegisterClassMap<RollingElementBearingMap>();
                        cw.Configuration.HasHeaderRecord = true;
                        cw.Configuration.Delimiter = "\t";
                        cw.Configuration.ShouldQuote = (field, context) => false;
                        cw.WriteRecords(store.All(new RollingElementBearing()));
                    }
                }
                catch (Exception e)
                {
                    e.Log("import failed");
                    result = "Export Failed";
                }

                UI.SetNotification(result);
            });
        }

        private List<RollingElementBearing> Read(string fileName)
        {
            List<RollingElementBearing> records;
            string delimiter = "\t";
            using (var tr = new StreamReader(fileName, true))
            {
                // Only the first line is read to pick the delimiter: tab if it contains one,
                // otherwise comma. An empty file makes ReadLine return null and Contains throw,
                // which OnImport reports as a failed import.
                var line = tr.ReadLine();
                delimiter = line.Contains("\t") ? "\t" : ",";
            }

            // The file is opened again so that the CSV reader starts at the header line that the
            // sniffing step consumed.
            using (var tr = new StreamReader(fileName, true))
            {
                CsvReader cr = new CsvReader(tr);
                cr.Configuration.RegisterClassMap<RollingElementBearingMap>();
                cr.Configuration.HasHeaderRecord = true;
                cr.Configuration.Delimiter = delimiter;
                cr.Configuration.TrimOptions = TrimOptions.Trim;
                cr.Configuration.PrepareHeaderForMatch = (header, index) => header.Trim();
                records = cr.GetRecords<RollingElementBearing>().ToList();
            }

            return records;
        }
    }
}

/*
 * Exports audit records from a store to tab-separated files and opens an audit viewer dialog,
 * which it also offers as a menu entry when viewing is allowed. The constructor wires the
 * commands: the save command, and optionally an application command, both run the export, while
 * the open-audit application command runs the viewer only when CanViewAudit is true. The export
 * asks for one file name, then reads each record kind from the store, turns each record into a row
 * object, and writes a sibling file named from the chosen base name plus a suffix. Waveform and
 * transient records also get one file per record for their value series, keyed by a running index
 * that matches the rows of the parent file. Nothing in this class sets CanViewAudit to true, so
 * GetMenuItems returns null and the open command does nothing until a caller sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace Normevex.CoreDisplay.ViewModels.Audit
{
    public class AuditLayoutViewModel : LayoutViewModel, IMenuProvider
    {
        /// <summary>
        /// Source of every record kind the export writes; each kind is read from it on every save.
        /// </summary>
        private readonly IStore auditStore;

        /// <summary>
        /// When registerSaveAuditExternal is true, the SaveAuditDataToExcel application command
        /// also runs the export; it passes an empty string, which the export ignores.
        /// </summary>
        public AuditLayoutViewModel(IStore auditStore, ViewModel<AuditDataSummaryItem> summaryViewModel, bool registerSaveAuditExternal = false)
            : base(false)
        {
            this.auditStore = auditStore;
            Summary = summaryViewModel;
            this.CanViewAudit = false;
            // Saving can always be executed; the string parameter of the command plays no part in
            // the export.
            SaveAudit = new DelegateCommand<string>(s => true, ExecuteSaveAudit);
            NameId = "AuditLayout";
            // The window's audit button opens the viewer as the menu entry does, for a user who may view it.
            UI.AddApplicationCommandBinding(DisplayCommands.OpenAudit, (a, b) => { if (CanViewAudit) { ViewAudit(); } });
            // Without this flag, the export is reachable only through the SaveAudit command.
            if (registerSaveAuditExternal)
            {
                UI.AddApplicationCommandBinding(DisplayCommands.SaveAuditDataToExcel, (a, b) => { ExecuteSaveAudit("");}, null);
            }
        }

        public ICommand SaveAudit { get; set; }

        public ViewModel<AuditDataSummaryItem> Summary { get; set; }

        public bool CanViewAudit { get; set; }

        /// <summary>
        /// The summary view model is activated only after the base load has run.
        /// </summary>
        protected override void LoadData()
        {
            base.LoadData();
            Summary.Active = true;
        }

        /// <summary>
        /// Writes up to one file per record kind next to the chosen file, as tab-separated UTF-16
        /// text. For example, choosing D:\exports\audit.csv gives path D:\exports, base name audit
        /// and extension .csv, so the files are audit_Tags.csv, audit_PerformanceTags.csv,
        /// audit_Summary.csv and so on. Exceptions from the store or file writes are not caught
        /// here.
        /// </summary>
        void ExecuteSaveAudit(string notUsed)
        {
            var fileName = UI.ShowSaveDialog("Audit information as CSV", "CSV File Prefix (*.csv) |*.csv", true);
            // A cancelled dialog or an empty name writes nothing at all.
            if (fileName.IsNotNullOrEmpty())
            {
                var path = Path.GetDirectoryName(fileName);
                var baseFileName = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);
                var auditDataItems = auditStore.All<Normevex.Core.Domain.CMS.AuditDataItem>(new Normevex.Core.Domain.CMS.AuditDataItem());
                IList<AuditDataItemCSV> csvItems= new List<AuditDataItemCSV>();
                auditDataItems.Each(item =>
                {
                    csvItems.Add(new AuditDataItemCSV(item));
                });
                // A kind with no rows gets no file, so a file with that name left by an earlier
                // export is kept as it was.
                if (csvItems.Count > 0)
                {
                    // Append is false, so an existing file of this name is replaced, and
                    // Encoding.Unicode writes UTF-16 little-endian with a byte order mark.
                    using (var writerDataIncId = new StreamWriter(Path.Combine(path,string.Format("{0}_Tags{1}",baseFileName,extension)), false, System.Text.Encoding.Unicode))
                    {
                        // Tab is the delimiter and quoting is turned off, so every field is
                        // written exactly as its text stands.
                        var csvWriterDataIncId = new CsvWriter(writerDataIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                        csvWriterDataIncId.WriteRecords<AuditDataItemCSV>(csvItems);
                    }
                }

                var auditDataPerformanceItems = auditStore.All<Normevex.Core.Domain.CMS.AuditDataPerformanceItem>(new Normevex.Core.Domain.CMS.AuditDataPerformanceItem());
                IList<AuditDataPerformanceItemCSV> csvPerformanceItems = new List<AuditDataPerformanceItemCSV>();
                auditDataPerformanceItems.Each(item =>
                {
                    csvPerformanceItems.Add(new AuditDataPerformanceItemCSV(item));
                });
                if (csvPerformanceItems.Count > 0)
                {
                    using (var writerDataPerformanceIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_PerformanceTags{1}", baseFileName, extension)), false, System.Text.Encoding.Unicode))
                    {
                        var csvWriterDataPerfIncId = new CsvWriter(writerDataPerformanceIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                        csvWriterDataPerfIncId.WriteRecords<AuditDataPerformanceItemCSV>(csvPerformanceItems);
                    }
                }

                //save CSV File for Summary
                var auditDataSummaryItems = auditStore.All<Normevex.Core.Domain.CMS.AuditDataSummaryItem>(new Normevex.Core.Domain.CMS.AuditDataSummaryItem());
                // Summary records feed two files: one row per summary in _Summary, and all their
                // versions flattened in store order into _Versions. For example, two summaries
                // with 2 and 3 versions give 2 summary rows and 5 version rows.
                IList<AuditVersionItemCSV> csvVersionItems = new List<AuditVersionItemCSV>();
                IList<AuditDataSummaryItemCSV> csvSummaryItems = new List<AuditDataSummaryItemCSV>();
                auditDataSummaryItems.Each(item =>
                {
                    csvSummaryItems.Add(new AuditDataSummaryItemCSV(item));
                    item.Versions.Each(ver =>
                    {
                        csvVersionItems.Add(new AuditVersionItemCSV(ver));
                    });
                });
                if (csvSummaryItems.Count > 0)
                {
                    using (var writerDataIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_Summary{1}", baseFileName, extension)), false, System.Text.Encoding.Unicode))
                    {
                        var csvWriterDataIncId = new CsvWriter(writerDataIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                        csvWriterDataIncId.WriteRecords<AuditDataSummaryItemCSV>(csvSummaryItems);
                    }
                }
                // The versions file is written only when at least one summary has versions, and it
                // is independent of the summary file check above.
                if (csvVersionItems.Count > 0)
                {
                    using (var writerDataIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_Versions{1}", baseFileName, extension)), false, System.Text.Encoding.Unicode))
                    {
                        var csvWriterDataIncId = new CsvWriter(writerDataIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                        csvWriterDataIncId.WriteRecords<AuditVersionItemCSV>(csvVersionItems);
                    }
                }

                //save dynamic config items
                var auditDataConfigItems = auditStore.All<Normevex.Core.Domain.CMS.AuditDynamicChannelConfigItem>(new Normevex.Core.Domain.CMS.AuditDynamicChannelConfigItem());
                IList<AuditDynamicChannelConfigItemCSV> csvChannelConfig = new List<AuditDynamicChannelConfigItemCSV>();
                auditDataConfigItems.Each(item =>
                {
                    csvChannelConfig.Add(new AuditDynamicChannelConfigItemCSV((item)));
                });
                if (csvChannelConfig.Count > 0)
                {
                    using (var writerDataIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_ChannelConfig{1}", baseFileName, extension)), false, System.Text.Encoding.Unicode))
                    {
                        var csvWriterDataIncId = new CsvWriter(writerDataIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                        csvWriterDataIncId.WriteRecords<AuditDynamicChannelConfigItemCSV>(csvChannelConfig);
                    }
                }

                var auditDataWaveformItems = auditStore.All<Normevex.Core.Domain.CMS.AuditDataWaveformItem>(new Normevex.Core.Domain.CMS.AuditDataWaveformItem());
                IList<AuditDataWaveformItemCSV> csvWaveformItems = new List<AuditDataWaveformItemCSV>();
                // Each waveform's value rows go into exactly one of these two maps, keyed by that
                // waveform's index.
                IDictionary<int, IList<AuditDataValueItemCSV>> csvSyncWaveformDataItems = new Dictionary<int, IList<AuditDataValueItemCSV>>();
                IDictionary<int, IList<AuditDataValueItemCSV>> csvAsyncWaveformDataItems = new Dictionary<int, IList<AuditDataValueItemCSV>>();
                // The counter is captured by the lambdas below and gives waveforms 1-based indexes
                // in store order; the same index is stamped on the waveform row and on every value
                // row built from it.
                var counter = 0;
                auditDataWaveformItems.Each(item =>
                {
                    ++counter;
                    csvWaveformItems.Add(new AuditDataWaveformItemCSV(item,counter));

                    IList<AuditDataValueItemCSV> syncData = new List<AuditDataValueItemCSV>();
                    IList<AuditDataValueItemCSV> asyncData = new List<AuditDataValueItemCSV>();
                    
                    // Both the sync and the async series are converted for every waveform,
                    // although only one of the two lists is kept below.
                    item.SyncInterestingnessValues.Each(itemData =>
                    {
                        syncData.Add(new AuditDataValueItemCSV(counter, itemData));
                    });

                    item.AsyncInterestingnessValues.Each(itemData =>
                    {
                        asyncData.Add(new AuditDataValueItemCSV(counter, itemData));
                    });

                    // The tag name alone picks the series: a tag containing ".Sync" keeps its sync
                    // values under the sync map, and any other tag keeps its async values, so the
                    // other list is dropped.
                    var count = item.TagName.Contains(".Sync");
                    if (count)
                    {
                        csvSyncWaveformDataItems[counter] = syncData;
                    }
                    else
                    {
                        csvAsyncWaveformDataItems[counter] = asyncData;
                    }
                });

                if (csvWaveformItems.Count > 0)
                {
                    using (var writerDataWaveFormIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_Waveforms{1}", baseFileName,extension)), false, System.Text.Encoding.Unicode))
                    {
                        var csvWriterDataWaveFormIncId = new CsvWriter(writerDataWaveFormIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                        csvWriterDataWaveFormIncId.WriteRecords<AuditDataWaveformItemCSV>(csvWaveformItems);
                    }
                }

                // One file per waveform index: with base name audit, index 3 and extension .csv, a
                // sync entry becomes audit_Waveforms.3.Sync.csv. Entries with no values are
                // skipped.
                csvSyncWaveformDataItems.Each(item =>
                {
                    var key = item.Key;
                    if (item.Value.Count > 0)
                    {
                        using (var writerDataSyncWaveFormIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_Waveforms.{1}.Sync{2}",baseFileName, key,extension)), false, System.Text.Encoding.Unicode))
                        {
                            var csvWriterDataSyncWaveFormIncId = new CsvWriter(writerDataSyncWaveFormIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                            csvWriterDataSyncWaveFormIncId.WriteRecords<AuditDataValueItemCSV>(item.Value);
                        }
                    }
                });
                // Same naming with .Async, for example audit_Waveforms.3.Async.csv; the index
                // always refers to the matching row in the _Waveforms file.
                csvAsyncWaveformDataItems.Each(item =>
                {
                    var key = item.Key;
                    if (item.Value.Count > 0)
                    {
                        using (var writerDataAsyncWaveFormIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_Waveforms.{1}.Async{2}", baseFileName, key,extension)), false, System.Text.Encoding.Unicode))
                        {
                            var csvWriterDataAsyncWaveFormIncId = new CsvWriter(writerDataAsyncWaveFormIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                            csvWriterDataAsyncWaveFormIncId.WriteRecords<AuditDataValueItemCSV>(item.Value);
                        }
                    }
                });    
            
                //save transients to CSV
                var auditDataTransientItems = auditStore.All<Normevex.Core.Domain.CMS.AuditDataTransientItem>(new Normevex.Core.Domain.CMS.AuditDataTransientItem());
                IDictionary<int, IList<AuditDataValueItemCSV>> csvSpeedDataItems = new Dictionary<int, IList<AuditDataValueItemCSV>>();
                // The counter is reset so transients are numbered from 1 independently of the
                // waveforms.
                counter = 0;
                IList<AuditDataTransientItemCSV> csvTransientItems = new List<AuditDataTransientItemCSV>();
                auditDataTransientItems.Each(item =>
                {
                    ++counter;
                    csvTransientItems.Add(new AuditDataTransientItemCSV(item, counter));

                    IList<AuditDataValueItemCSV> speedData = new List<AuditDataValueItemCSV>();


                    item.SpeedValues.Each(itemData =>
                    {
                        speedData.Add(new AuditDataValueItemCSV(counter, itemData));
                    });

                    // Every transient gets an entry, even with no speed values; those empty
                    // entries are skipped when the files are written.
                    csvSpeedDataItems[counter] = speedData;
                });

                if (csvTransientItems.Count > 0)
                {
                    using (var writerDataTransientWaveFormIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_Transients{1}", baseFileName, extension)), false, System.Text.Encoding.Unicode))
                    {
                        var csvWriterDataTransientWaveFormIncId = new CsvWriter(writerDataTransientWaveFormIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                        csvWriterDataTransientWaveFormIncId.WriteRecords<AuditDataTransientItemCSV>(csvTransientItems);
                    }
                }

                csvSpeedDataItems.Each(item =>
                {
                    var key = item.Key;
                    if (item.Value.Count > 0)
                    {
                        // With base name audit and transient index 2, this gives
                        // audit_Transients.2.Speed.csv.
                        using (var writerDataTransientSpeedWaveFormIncId = new StreamWriter(Path.Combine(path, string.Format("{0}_Transients.{1}.Speed{2}", baseFileName, key, extension)), false, System.Text.Encoding.Unicode))
                        {
                            var csvWriterDataTransientSpeedWaveFormIncId = new CsvWriter(writerDataTransientSpeedWaveFormIncId) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                            csvWriterDataTransientSpeedWaveFormIncId.WriteRecords<AuditDataValueItemCSV>(item.Value);
                        }
                    }
                });

                //Save events
                var auditDataEventItems = auditStore.All<Normevex.Core.Domain.EventView>(new Normevex.Core.Domain.EventView());
                // Events are written last, one row per event, to the _Events file.
                IList<EventViewCSV> csvEventItems = new List<EventViewCSV>();
                auditDataEventItems.Each(item =>
                {
                    csvEventItems.Add(new EventViewCSV(item));
                });
                if (csvEventItems.Count > 0)
                {
                    using (var writerEvents = new StreamWriter(Path.Combine(path, string.Format("{0}_Events{1}", baseFileName, extension)), false, System.Text.Encoding.Unicode))
                    {
                        var csvWriterEvents = new CsvWriter(writerEvents) { Configuration = { Delimiter = "\t", ShouldQuote = (field, context) => false } };
                        csvWriterEvents.WriteRecords<EventViewCSV>(csvEventItems);
                    }
                }
            }
        }

        /// <summary>
        /// Runs inside UI.Update and shows the viewer as a modal dialog. Any open viewer is closed
        /// first, and the viewer is closed again in the finally block, whether the dialog returned
        /// normally or threw.
        /// </summary>
        public void ViewAudit()
        {
            UI.Update(() =>
            {
                try
                {
                    // The first layout becomes the selection; this is null when there are no
                    // layouts.
                    selected = Layouts.FirstOrDefault();
                    UI.CloseDialog<IAuditViewer>(false);
                    // When the main control has not loaded yet, nothing is shown and the call only
                    // closes the viewer.
                    if (UI.MainControl.IsLoaded)
                    {
                        var dlgWindow = UI.GetWindow<IAuditViewer>(this) as Window;
                        // ShowDialog blocks until the user closes the viewer, so the finally block
                        // runs only after that.
                        dlgWindow.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    ex.Log( "Exception while displaying the audit information.");
                    System.Windows.MessageBox.Show("Exception while displaying the audit information.");
                }
                finally
                {
                    UI.CloseDialog<IAuditViewer>(false);
                }
            });
        }
        /// <summary>
        /// Returns one "View Audit" entry paired with the value 10 when viewing is allowed. New Ids
        /// are created on each call, so entries from two calls never share an Id.
        /// </summary>
        public virtual Tuple<float, IEnumerable<Location>> GetMenuItems()
        {
            if (this.CanViewAudit)
            {
                var menuItems = new List<Location>()
                {
                
                    new Location {Id = Guid.NewGuid(),
                        Name = "View Audit",
                        AssetId= Normevex.Core.Model.Guid<IAsset>.NewGuid(),
                        Command = new DelegateCommand<object>(d=> true, d => ViewAudit()),
                        Tooltip = "Display PI/AF audit information"
                    }
                };
                return new Tuple<float, IEnumerable<Location>>(10f, menuItems);
            }
            // Returns null rather than an empty list, so callers must handle null when viewing is
            // not allowed.
            return null;
        }
    }
}

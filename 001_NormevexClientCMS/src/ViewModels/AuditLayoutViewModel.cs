/*
 * Exports the audit data held in an injected store to a set of tab-separated text files, and
 * offers a menu entry that opens an audit viewer window. The save action can be run from the bound
 * SaveAudit command or, if the constructor asks for it, from an application-wide command. It reads
 * each record type from the store, wraps each record in its CSV row type, and writes one file per
 * non-empty category next to the file name the user picks. The GetMenuItems method only offers the
 * viewer entry once CanViewAudit has been set to true from outside; the constructor leaves it
 * false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autofac;
using CsvHelper;
using CsvHelper.Configuration;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.Services;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Logging;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    /// <summary>
    /// Layout view model that also acts as a menu provider; its summary child view model is
    /// switched on when the layout loads its data.
    /// </summary>
    public class AuditLayoutViewModel : Core.Client.LayoutViewModel, IMenuProvider
    {
        /// <summary>
        /// Store that every export category is read from, by passing a blank item of the wanted
        /// type to All.
        /// </summary>
        private readonly IStore auditStore;

        #region Public Properties

        public ICommand SaveAudit { get; set; }
        public Core.Client.ViewModel<AuditDataSummaryItem> Summary { get; set; }
        public bool CanViewAudit { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// When registerSaveAuditExternal is true, the same save routine is also reachable through
        /// the application command, so either path produces identical files.
        /// </summary>
        public AuditLayoutViewModel(IStore auditStore, Core.Client.ViewModel<AuditDataSummaryItem> summaryViewModel, bool registerSaveAuditExternal = false)
            : base()
        {
            this.auditStore = auditStore;
            Summary = summaryViewModel;
            
            CanViewAudit = false;

            SaveAudit = new ParameterlessDelegateCommand(ExecuteSaveAudit);

            NameId = "AuditLayout";

            if(registerSaveAuditExternal)
            {
                UI.AddApplicationCommandBinding(CmsCommands.SaveAuditDataToExcel, (sender, args) => ExecuteSaveAudit());
            }
        }
        #endregion

        #region LayoutViewModel methods

        /// <summary>
        /// Runs the base load first, then activates the summary view model so it starts working
        /// only after the layout's own data is in place.
        /// </summary>
        protected override void LoadData()
        {
            base.LoadData();

            Summary.Active = true;
        }
        #endregion

        /// <summary>
        /// The chosen file name only supplies a folder, a base name and an extension; that file is
        /// never written. Each category goes to its own file, for example picking C:\out\run.csv
        /// with waveforms present yields run_Tags.csv, run_Summary.csv, run_Waveforms.csv and so
        /// on.
        /// </summary>
        private void ExecuteSaveAudit()
        {
            var fileName = UI.ShowSaveDialog("Audit information as CSV", "CSV File Prefix (*.csv) |*.csv", true);

            // A cancelled dialog gives a null or empty name, so nothing is read or written.
            if (!fileName.IsNotNullOrEmpty())
                return;

            string path = Path.GetDirectoryName(fileName);
            string baseFileName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);

            var tags = auditStore.All(new AuditDataItem());
            IList<AuditDataItemCSV> csvItems = new List<AuditDataItemCSV>();
            tags.Each(item => csvItems.Add(new AuditDataItemCSV(item)));

            // Numbers and dates are formatted with the current culture, so output can differ
            // between machines with different regional settings.
            CsvConfiguration configuration = new CsvConfiguration(System.Globalization.CultureInfo.CurrentCulture);
            // Fields are separated by tabs even though the files carry the extension from the CSV
            // dialog filter.
            configuration.Delimiter = "\t";
            // Quoting is switched off for every field, so a value containing a tab or a line break
            // is written as-is.
            configuration.ShouldQuote = quoteargs =>
            {
                return false;
            };

            // A category with no rows produces no file at all, rather than an empty file or a
            // header-only file.
            if (csvItems.Count > 0)
            {
                // Opened with append set to false and UTF-16 encoding, so an existing file with
                // the same name is overwritten.
                using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Tags{extension}"), false, Encoding.Unicode))
                {
                    var csv = new CsvWriter(streamWriter, configuration);
                    csv.WriteRecords(csvItems);
                }
            }

            var performanceTags = auditStore.All(new AuditDataPerformanceItem());
            IList<AuditDataPerformanceItemCSV> csvPerformanceItems = new List<AuditDataPerformanceItemCSV>();
            performanceTags.Each(item => csvPerformanceItems.Add(new AuditDataPerformanceItemCSV(item)));

            if (csvPerformanceItems.Count > 0)
            {
                using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_PerformanceTags{extension}"), false, Encoding.Unicode))
                {
                    var csv = new CsvWriter(streamWriter, configuration);
                    csv.WriteRecords(csvPerformanceItems);
                }
            }

            // Summary records feed two outputs: one summary row per record, plus one version row
            // per entry in that record's Versions collection.
            var summaryItems = auditStore.All(new AuditDataSummaryItem());
            IList<AuditVersionItemCSV> csvVersionItems = new List<AuditVersionItemCSV>();
            IList<AuditDataSummaryItemCSV> csvSummaryItems = new List<AuditDataSummaryItemCSV>();
            summaryItems.Each(item =>
            {
                csvSummaryItems.Add(new AuditDataSummaryItemCSV(item));
                item.Versions.Each(ver => csvVersionItems.Add(new AuditVersionItemCSV(ver)));
            });

            if (csvSummaryItems.Count > 0)
            {
                using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Summary{extension}"), false, Encoding.Unicode))
                {
                    var csv = new CsvWriter(streamWriter, configuration);
                    csv.WriteRecords(csvSummaryItems);
                }
            }

            // The versions file can be missing even when the summary file exists, if no summary
            // record had any versions.
            if (csvVersionItems.Count > 0)
            {
                using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Versions{extension}"), false, Encoding.Unicode))
                {
                    var csv = new CsvWriter(streamWriter, configuration);
                    csv.WriteRecords(csvVersionItems);
                }
            }

            var dcc = auditStore.All(new AuditDynamicChannelConfigItem());
            IList<AuditDynamicChannelConfigItemCSV> csvChannelConfig = new List<AuditDynamicChannelConfigItemCSV>();
            dcc.Each(item => csvChannelConfig.Add(new AuditDynamicChannelConfigItemCSV(item)));

            if (csvChannelConfig.Count > 0)
            {
                using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_ChannelConfig{extension}"), false, Encoding.Unicode))
                {
                    var csv = new CsvWriter(streamWriter, configuration);
                    csv.WriteRecords(csvChannelConfig);
                }
            }

            var waveforms = auditStore.All(new AuditDataWaveformItem());
            IList<AuditDataWaveformItemCSV> csvWaveformItems = new List<AuditDataWaveformItemCSV>();
            IDictionary<int, IList<AuditDataValueItemCSV>> csvSyncWaveformDataItems = new Dictionary<int, IList<AuditDataValueItemCSV>>();
            IDictionary<int, IList<AuditDataValueItemCSV>> csvAsyncWaveformDataItems = new Dictionary<int, IList<AuditDataValueItemCSV>>();

            // One-based running index that ties each waveform row to its value file, and is
            // stamped into every value row built from it.
            int counter = 0;
            waveforms.Each(item =>
            {
                ++counter;
                csvWaveformItems.Add(new AuditDataWaveformItemCSV(item, counter));

                var syncData = new List<AuditDataValueItemCSV>();
                var asyncData = new List<AuditDataValueItemCSV>();

                item.SyncInterestingnessValues.Each(itemData =>
                {
                    syncData.Add(new AuditDataValueItemCSV(counter, itemData));
                });
                item.AsyncInterestingnessValues.Each(itemData =>
                {
                    asyncData.Add(new AuditDataValueItemCSV(counter, itemData));
                });

                // The tag name decides which value list is kept: a name containing ".Sync" keeps
                // only the sync values, any other name keeps only the async values. For the third
                // waveform named "A.Sync", only its sync list is stored under key 3.
                if (item.TagName.Contains(".Sync"))
                    csvSyncWaveformDataItems[counter] = syncData;
                else
                    csvAsyncWaveformDataItems[counter] = asyncData;
            });

            if (csvWaveformItems.Count > 0)
            {
                using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Waveforms{extension}"), false, Encoding.Unicode))
                {
                    var csv = new CsvWriter(streamWriter, configuration);
                    csv.WriteRecords(csvWaveformItems);
                }
            }

            // Each kept list becomes its own file named by index, e.g. run_Waveforms.3.Sync.csv;
            // an empty list is skipped, so indexes in file names can have gaps.
            csvSyncWaveformDataItems.Each(item =>
            {
                var index = item.Key;

                if (item.Value.Count > 0)
                {
                    using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Waveforms.{index}.Sync{extension}"), false, Encoding.Unicode))
                    {
                        var csv = new CsvWriter(streamWriter, configuration);
                        csv.WriteRecords(item.Value);
                    }
                }
            });

            csvAsyncWaveformDataItems.Each(item =>
            {
                var index = item.Key;

                if (item.Value.Count > 0)
                {
                    using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Waveforms.{index}.Async{extension}"), false, Encoding.Unicode))
                    {
                        var csv = new CsvWriter(streamWriter, configuration);
                        csv.WriteRecords(item.Value);
                    }
                }
            });

            // speed channels
            var transients = auditStore.All(new AuditDataTransientItem());
            IDictionary<int, IList<AuditDataValueItemCSV>> csvSpeedDataItems = new Dictionary<int, IList<AuditDataValueItemCSV>>();

            // The counter restarts at zero, so transient indexes count from 1 independently of
            // waveform indexes.
            counter = 0;
            IList<AuditDataTransientItemCSV> csvTransientItems = new List<AuditDataTransientItemCSV>();
            transients.Each(item =>
            {
                // The pre-increment happens before the speed rows are built, so the transient row
                // and its speed rows share the same index value.
                csvTransientItems.Add(new AuditDataTransientItemCSV(item, ++counter));
                var speedData = new List<AuditDataValueItemCSV>();
                item.SpeedValues.Each(itemData =>
                {
                    speedData.Add(new AuditDataValueItemCSV(counter, itemData));
                });

                // Every transient gets an entry, even with no speed values; the empty ones are
                // filtered out when files are written.
                csvSpeedDataItems[counter] = speedData;
            });

            if (csvTransientItems.Count > 0)
            {
                using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Transients{extension}"), false, Encoding.Unicode))
                {
                    var csv = new CsvWriter(streamWriter, configuration);
                    csv.WriteRecords(csvTransientItems);
                }
            }

            csvSpeedDataItems.Each(item =>
            {
                var index = item.Key;

                if (item.Value.Count > 0)
                {
                    // One speed file per transient, e.g. the second transient becomes
                    // run_Transients.2.Speed.csv.
                    using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Transients.{index}.Speed{extension}"), false, Encoding.Unicode))
                    {
                        var csv = new CsvWriter(streamWriter, configuration);
                        csv.WriteRecords(item.Value);
                    }
                }
            });

            // event data
            var events = auditStore.All(new EventView());
            IList<EventViewCSV> csvEventItems = new List<EventViewCSV>();
            events.Each(item => csvEventItems.Add(new EventViewCSV(item)));

            if (csvEventItems.Count > 0)
            {
                using (var streamWriter = new StreamWriter(Path.Combine(path, $"{baseFileName}_Events{extension}"), false, Encoding.Unicode))
                {
                    var csv = new CsvWriter(streamWriter, configuration);
                    csv.WriteRecords(csvEventItems);
                }
            }
        }


        /// <summary>
        /// Menu action that shows the audit viewer modally through the UI dispatcher at normal
        /// priority.
        /// </summary>
        private void ViewAudit()
        {
            UI.Update(() =>
            {
                try
                {
                    // Sets the base class's selected item to the first layout, or to null if there
                    // are none, before the viewer window is created.
                    selected = Layouts.FirstOrDefault();

                    // Closes any previous dialogs, so always opens a new audit window
                    UI.CloseDialog<IAuditViewer>();

                    // The viewer is only shown once the main control is loaded; otherwise the call
                    // ends quietly after closing any old viewer.
                    if (UI.MainControl.IsLoaded)
                    {
                        var res = UI.GetWindow<IAuditViewer>(this) as Window;
                        (res).ShowDialog();
                    }
                }
                catch (Exception error)
                {
                    // Failures are both logged and reported to the user with a fixed message box,
                    // and the finally block still runs afterwards.
                    error.Log("Exception while displaying the audit information.");
                    MessageBox.Show("Exception while displaying the audit information.");
                }
                finally
                {
                    // After the modal window returns, or after an error, any remaining viewer
                    // dialog is closed so the next request starts clean.
                    UI.CloseDialog<IAuditViewer>();
                }
            },
                "",
                System.Windows.Threading.DispatcherPriority.Normal);
        }
        #region IMenuProvider

        /// <summary>
        /// Returns null when audit viewing is off, which yields no menu entries; otherwise a single
        /// entry together with the value 10.
        /// </summary>
        public Tuple<float, IEnumerable<Location>> GetMenuItems()
        {
            if (!CanViewAudit) return null;

            return new Tuple<float, IEnumerable<Location>>(10, new List<Location>()
            {
                new Location() 
                { 
                    // Both the location id and the asset id are fresh GUIDs on every call, so
                    // repeated calls never return the same identifiers.
                    Id = Guid.NewGuid(), 
                    Name = "View Audit", 
                    AssetId = Core.Model.Guid<IAsset>.NewGuid(),
                    Command = new ParameterlessDelegateCommand(ViewAudit),
                    Tooltip = "Display PI/AF audit information" 
                },

            });
        }
        #endregion
    }
}

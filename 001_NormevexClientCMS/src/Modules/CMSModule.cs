/*
 * Module settings for the CMS client application. The constructor fills the public settings with
 * defaults, sets the constructing thread's culture and registers a window type for each dialog
 * type through UI. GetDistinctRecordTypes is a standalone static helper that merges record lists
 * down to one record per runtime type. GetSoftwareVersion reads a SoftwareVersion service value
 * into the softwareVersion field and logs the product version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.Windows;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core;
using Normevex.Core.Modules;

namespace Normevex.Client.CMS.Modules
{
    public partial class CMSModule : ApplicationModule
    {
        public string Host { get; set; }
        public bool MemoryUsage { get; set; }
        public int MemoryUsageLogRate { get; set; }

        public int RunningRate { get; set; }
        public int RackRefreshRate { get; set; }
        public bool SetPreferencesToDefault { get; set; }
        public bool CanImportData { get; set; }
        public bool CanExportData { get; set; }
        public bool CanUseAF { get; set; }
        public bool UseEvents { get; set; }
        public bool IncludeWaveformsInExport { get; set; }
        public string AppPath { get; set; }
        public int RackStatusStaleValueInMinutes { get; set; }
        public int ExportMinutesPerInterval { get; set; }
        public bool IgnoreCollectionRanges { get; set; }
        public bool DebugCompareData { get; set; }
        public int MaximumEvents { get; set; }
        public int EventServiceCacheCapacity { get; set; }
        public bool IsPublicRelease { get; set; }

        /// <summary>
        /// Within this class, only GetSoftwareVersion assigns this field.
        /// </summary>
        private FileRevision softwareVersion;

        public override bool UseStringTableCulture 
        {
                get { return false; }
        }

        public CMSModule() : base("Setpoint.Core.Strings", typeof(Strings))
        {        
            // These are only starting values; every property here has a public setter, so code
            // outside the constructor can replace them.
            Application = "CMS";
            AppPath = @"Setpoint\CMS";                
            Host = "plantserver.example";
            RackRefreshRate = 60000;
            RunningRate = 250;
            SetPreferencesToDefault = false;
            SetupViewModels = true;
            UseWCF = true;
            CanImportData = false;
            CanExportData = false;
            CanUseAF = true;
            IncludeWaveformsInExport = false;
            ExportMinutesPerInterval = 60;            

            // Culture keeps just the culture name. Both the formatting and UI cultures of the
            // thread running this constructor are then set to the current formatting culture, so
            // strings and formatting follow the same culture on that thread.
            Culture = CultureInfo.CurrentCulture.Name;
            Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;

            Record.UseCaching = true;
            UseEvents = true;
            EventServiceCacheCapacity = 50;
            // Each call pairs the first type argument with the window type given as the second.
            UI.RegisterDialog<object, DebugWindow>();
            UI.RegisterDialog<IAuditViewer, AuditViewer>();
            UI.RegisterDialog<IProgressViewer, ProgressViewer>();
            UI.RegisterDialog<IReportViewer, ReportViewer>();
            UI.RegisterDialog<IAssetConfigWindow, AssetConfigWindow>();
            UI.RegisterDialog<ISetCursorTime, CursorTimeWindow>();
            UI.RegisterDialog<IPasswordViewer, PasswordViewer>();

            UI.RegisterDialog<IFullScreenPlotWindow, FullScreenPlotWindow>();
            UI.RegisterDialog<IBandpassConfigWindow, BandpassConfigWindowWindow>();
            UI.RegisterDialog<ICustomEventEditor, CustomEventEditor>();
            UI.RegisterDialog<IReferenceEditor, ReferenceEditor>();
            UI.RegisterDialog<IHelpEditor, HelpEditor>();
            UI.RegisterDialog<IStartHereWindow, StartHereWindow>();
           
        }
       
        /// <summary>
        /// Gets the distinct record types.
        /// For each record type, the last record of that type found in the lists is kept.
        /// </summary>
        /// <param name="arrayOfListsOfRecords">The array of lists of records.</param>
        /// <returns>System.Collections.Generic.IList&lt;Record&gt;.</returns>
        public static IList<Record> GetDistinctRecordTypes(params List<Record>[] arrayOfListsOfRecords)
        {
            // The key is the runtime type, so a subclass gets its own entry separate from its base
            // type.
            var Models = new Dictionary<Type, Record>();
            foreach (var listOfRecords in arrayOfListsOfRecords)
                foreach (var record in listOfRecords)
                {
                    // The indexer overwrites, so later records win. For lists [A1, B1] and [A2],
                    // where A1 and A2 share a type, the result holds A2 and B1.
                    Models[record.GetType()] = record;
                }

            return Models.Values.ToList();
        }

        /// <summary>
        /// The log line reports App.ProductVersion, not the value just stored in softwareVersion.
        /// </summary>
        private void GetSoftwareVersion()
        {
            var versionService = new SoftwareVersion();
            softwareVersion = versionService.Value;

            Log.AtInfo("CMS Version: " + App.ProductVersion);
        }             
    }
}

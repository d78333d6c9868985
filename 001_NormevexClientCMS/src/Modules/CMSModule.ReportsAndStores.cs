/*
 * Registers CMS client services on an Autofac ContainerBuilder and sets the UI culture. It covers
 * debug comparison services, control preference view models, report and export commands, and two
 * data stores. Each registration is a lambda that runs when the container first resolves that
 * service, so module properties such as UseDebug or PrintFontSize are read at that moment. The
 * stores and time services the lambdas ask for, keyed by Stores values or named by strings, must
 * be registered somewhere in the container. Most registrations are SingleInstance, so the
 * exporter's commands passed to several consumers come from one shared instance.
 */
using Autofac;
using Fluent;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.Reports;
using Normevex.Client.CMS.Services;
using Normevex.CoreDisplay.Files;
using Normevex.Client.CMS.ViewModels;
using Normevex.Client.CMS.ViewModels.Export;
using Normevex.CoreDisplay.ViewModels.Export;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using StringTable = Normevex.Core.Client.StringTable;
using SaveCommand = Normevex.Client.CMS.Commands.SaveCommand;
using Normevex.Core.Domain.Reports;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.Modules
{
    public partial class CMSModule : ApplicationModule
    {
        #region Build

        /// <summary>
        /// Falls back to the current culture name when Culture is empty. The string table and the
        /// ribbon may then get different cultures: the string table always uses App.Culture, while
        /// the ribbon uses it only when Culture is exactly "en", "ru" or "zh". Any other value,
        /// such as "en-US", gives the ribbon a new "en" culture instead.
        /// </summary>
        public void UpdateStringTableCulture()
        {
            if (Culture.IsNullOrEmpty()) 
                Culture = CultureInfo.CurrentCulture.Name;

            var culture = new CultureInfo(App.Culture, false);

            // The lambda returns the single CultureInfo built above, so a later culture change
            // takes effect only after this method runs again.
            StringTable.Table.Culture = () => culture;
            RibbonLocalization.Current.Culture = Culture switch
            {
                "en" => culture,
                "ru" => culture,
                "zh" => culture,
                _ => new CultureInfo("en"),
            };
        }

        /// <summary>
        /// Neither service is SingleInstance, so under Autofac's default each resolution builds a
        /// new object. Both are exposed only as IClientService, so consumers reach them through the
        /// client service collection.
        /// </summary>
        private static void RegisterDebugServices(ContainerBuilder builder, bool doCompare)
        {
            builder.Register(c => new QueryTest(
                    c.ResolveKeyed<IStore>(Stores.File),
                    c.ResolveNamed<ITimeService>("Plot Time"),
                    c.Resolve<IDataStore>()))
                .As<IClientService>();

            // Resolving this service also resolves CMSFileExporter, which is registered in
            // LoadReports. Its DebugExportCommand is the same instance that SaveAuditDataCommand
            // receives, because the exporter is a single instance.
            builder.Register(c => new DataComparisonService(
                c.Resolve<IDataStore>(),
                c.Resolve<IProvider>(),
                c.Resolve<IProviderEvents>(),
                c.ResolveKeyed<IStore>(Stores.File))
            {
                CompareCommand = c.Resolve<CMSFileExporter>().DebugExportCommand,
                CompareOnStartup = doCompare,
            })
            .As<IClientService>();
        }

        /// <summary>
        /// Every preference view model is exposed as ViewModel, so a resolved ViewModel collection
        /// contains all five. The names let consumers pick one specific instance instead.
        /// </summary>
        private void LoadControlPreferences(ContainerBuilder builder)
        {
            builder.Register(c => new ControlPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Settings),
                "ControlPreferencePlot", "Plot"))
                .As<ViewModel>()
                .Named<ControlPreferenceViewModel>("Plots")
                .SingleInstance();

            builder.Register(c => new ControlPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Settings),
                "ControlPreferenceHiddenPlot", "HiddenPlot"))
                .As<ViewModel>()
                .Named<ControlPreferenceViewModel>("HiddenPlots")
                .SingleInstance();

            // A different class is registered under the ControlPreferenceViewModel name
            // "PlotAttributes". Named resolution under the base type therefore returns this
            // subclass, built with the module's UseDebug value.
            builder
                .Register(c => new ControlPreferencePlotAttributeViewModel(c.ResolveKeyed<IStore>(Stores.Settings), UseDebug))
                .As<ViewModel>()
                .Named<ControlPreferenceViewModel>("PlotAttributes")
                .SingleInstance();

            // This registration has no name, so it is reachable only through the ViewModel
            // service.
            builder
                .Register(c => new ControlPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Settings),
                    "ControlPreference", "Control"))
                .As<ViewModel>()
                .SingleInstance();

            // Registered both as ViewModel and as its own type. Because it is SingleInstance, both
            // lookups return the same object.
            builder
                .Register(c => new StateFilterViewModel(c.Resolve<IGeneralPreferenceViewModel>(),
                    c.Resolve<IProvider>(),
                    c.Resolve<IProviderEvents>()))
                .As<ViewModel>()
                .As<StateFilterViewModel>()
                .SingleInstance();
        }

        /// <summary>
        /// Builds the export pipeline. The view model and exporter registrations supply the
        /// commands that the SaveCommand registrations below wrap for the UI commands.
        /// </summary>
        private void LoadReports(ContainerBuilder builder)
        {
            // Without SingleInstance, each export command that resolves ResourceService gets its
            // own instance.
            builder.Register(c => new ResourceService(c.Resolve<IDataStore>(), c.ResolveKeyed<IStore>(Stores.Settings), c.Resolve<IProvider>()))
                .As<ResourceService>();

            // Uses the Application store, while bookmarked export below uses the Settings store.
            // PrintFontSize is read once, when this single instance is first created.
            builder.Register(c => new ExportPlotsCommand(c.ResolveKeyed<IStore>(Stores.Application),
                    c.Resolve<ResourceService>(),
                    c.Resolve<TimeViewModel>(),
                    PrintFontSize))
                .As<IClientService>().SingleInstance();

            builder.Register(c => new ExportBookmarkedPlots(c.ResolveKeyed<IStore>(Stores.Settings),
                    c.Resolve<ResourceService>(),
                    c.Resolve<TimeViewModel>(),
                    c.Resolve<BookmarkManager>()))
                .As<IClientService>().SingleInstance();

            builder.Register(c =>
                {
                    // ResolveOptionalNamed yields null for a name that is not registered. Each
                    // list therefore always has three slots in the order AF, File, RemoteClient,
                    // and missing sources are left as null entries.
                    var vm = new CSVFileExporterViewModel(c.ResolveKeyed<IStore>(Stores.File),
                    c.Resolve<IProvider>(),
                    c.Resolve<IProviderEvents>(),
                    new List<IDataSource>
                    {
                        c.ResolveOptionalNamed<IDataSource>("AFStatic"),
                        c.ResolveOptionalNamed<IDataSource>("FileStatic"),
                        c.ResolveOptionalNamed<IDataSource>("RemoteClientStatic")
                    },
                    new List<IDataSource>
                    {
                        c.ResolveOptionalNamed<IDataSource>("AFWaveform"),
                        c.ResolveOptionalNamed<IDataSource>("FileWaveform"),
                        c.ResolveOptionalNamed<IDataSource>("RemoteClientWaveform")
                    },
                    new List<ITimeService>
                    {
                        c.ResolveNamed<ITimeService>("Plot Time"),
                    },
                    c.ResolveNamed<IProviderCommit>(Stores.File.ToString()))
                    {
                        // These flags are copied from the module when the view model is first
                        // resolved. RecordedValues follows UseDebug, so debug mode also turns
                        // recorded values on.
                        IncludeWaveforms = IncludeWaveformsInExport,
                        UseDebug = UseDebug,
                        RecordedValues = UseDebug
                    };
                    return vm;
                }
                ).As<CSVFileExporterViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            // Both entries are optional, so the exporter's list can contain null for an AF or File
            // audit exporter that is not registered.
            builder.Register(c => new CMSFileExporter(new List<BaseExporterViewModel>
            {
                c.ResolveOptionalNamed<CMSAuditExporterViewModel>(Stores.AF.ToString()),
                c.ResolveOptionalNamed<CMSAuditExporterViewModel>(Stores.File.ToString())
            }))
                .As<CMSFileExporter>().SingleInstance();

            // Unlike the file exporter, the Remote audit exporter is resolved with ResolveNamed. A
            // missing registration makes this resolution fail instead of yielding null.
            builder.Register(c => new CMSDatabaseExporter(new List<CMSSDAuditExporterViewModel>
            {
                c.ResolveNamed<CMSSDAuditExporterViewModel>(Stores.Remote.ToString())
            }))
                .As<CMSDatabaseExporter>().SingleInstance();

            // The inline command can always execute and forwards the chosen file to the
            // ExportPlots command handlers. It is the only save here that uses PromptAppend for an
            // existing file; the others use PromptOverwrite.
            builder.Register(c => new SaveCommand(CmsCommands.SaveReportData,
                new List<ISaveCommand> { new DelegateCommand<object>(_ => true, file => UI.RaiseCommandHandlers(CmsCommands.ExportPlots, file)) { Extension = "docx" } },
                "Create Word Document", SaveCommand.FileExistsBehaviors.PromptAppend))
                .As<IClientService>().SingleInstance();

            builder.Register(c => new SaveCommand(CmsCommands.SaveCSVData,
                new List<ISaveCommand> { c.Resolve<CSVFileExporterViewModel>().ExportCommand },
                "Save CSV Data", SaveCommand.FileExistsBehaviors.PromptOverwrite))
                .As<IClientService>().SingleInstance();

            // ApplicationCommands.Save and SaveExportData below wrap the same ExportCommand of the
            // single CMSFileExporter and differ only in their titles.
            builder.Register(c => new SaveCommand(ApplicationCommands.Save,
                new List<ISaveCommand> { c.Resolve<CMSFileExporter>().ExportCommand },
                "Save CMS Data", SaveCommand.FileExistsBehaviors.PromptOverwrite))
                .As<IClientService>().SingleInstance();

            builder.Register(c => new SaveCommand(CmsCommands.SaveExportData,
                new List<ISaveCommand> { c.Resolve<CMSFileExporter>().ExportCommand },
                "Export CMS Data", SaveCommand.FileExistsBehaviors.PromptOverwrite))
                .As<IClientService>().SingleInstance();

            // Passes an extra true argument that none of the other SaveCommand registrations pass.
            builder.Register(c => new SaveCommand(CmsCommands.BulkExportFiles,
                new List<ISaveCommand> { c.Resolve<CMSDatabaseExporter>().ExportCommand },
                "Export CMS Database", SaveCommand.FileExistsBehaviors.PromptOverwrite, true))
                .As<IClientService>().SingleInstance();

            // Wraps the debug export command, not the regular ExportCommand, under its own command
            // type.
            builder.Register(c => new SaveAuditDataCommand(CmsCommands.SaveAuditData,
                new List<ISaveCommand> { c.Resolve<CMSFileExporter>().DebugExportCommand },
                "Save Debug CMS Data"))
                .As<IClientService>().SingleInstance();
        }

        /// <summary>
        /// Registers two TheDataStore instances with the same stores and sources but different time
        /// services and records. Only the second one answers a plain Resolve&lt;IDataStore&gt;().
        /// </summary>
        private static void LoadDataStores(ContainerBuilder builder)
        {
            // Registered only by the name "Overall", so it is resolved by name. It receives just
            // the "Overall Time" service. Autofac returns IEnumerable registrations in
            // registration order, so Reverse() places the last-registered data source first.
            builder.Register(c => new TheDataStore(
                    c.Resolve<IProvider>(),
                    c.Resolve<IRevisionMigrator>(),
                    c.ResolveKeyed<IStore>(Stores.Settings), 
                    c.ResolveKeyed<IStore>(Stores.File), 
                    c.ResolveKeyed<IStore>(Stores.Snapshot), 
                    c.Resolve<IEnumerable<IDataSource>>().Reverse(),
                    c.Resolve<IEnumerable<IDataSourceEvents>>(),
                    new List<ITimeService>
                    {
                        c.ResolveNamed<ITimeService>("Overall Time")
                    },
                    new List<ITimeServiceEvents>
                    {
                        c.ResolveNamed<ITimeServiceEvents>("Overall Time")
                    },
                    c.Resolve<IEnumerable<IReferenceDataServiceEvents>>(),
                    c.Resolve<IEnumerable<IEventDataServiceEvents>>(),
                    c.Resolve<IEnumerable<ICollectionRangeServiceEvents>>(),
                    new List<Record> 
                    {
                        new GeneralPreference(), new SpectrumPreference(), new ScaleType()
                    },
                    "Overall"
                    ))
                .Named<IDataStore>("Overall")
                .As<IClientService>()
                .SingleInstance();

            // This is the default IDataStore, the one QueryTest, DataComparisonService and
            // ResourceService receive. The six time services and the six events lists are built in
            // the same order, so each service sits at the same position as its events. Its record
            // list adds RecipPreference to the three records the Overall store gets.
            builder.Register(c => new TheDataStore(
                    c.Resolve<IProvider>(),
                    c.Resolve<IRevisionMigrator>(),
                    c.ResolveKeyed<IStore>(Stores.Settings),
                    c.ResolveKeyed<IStore>(Stores.File),
                    c.ResolveKeyed<IStore>(Stores.Snapshot),
                    c.Resolve<IEnumerable<IDataSource>>().Reverse(),
                    c.Resolve<IEnumerable<IDataSourceEvents>>(),
                    new List<ITimeService>
                    {
                        c.ResolveNamed<ITimeService>("Plot Time"),
                        c.ResolveNamed<ITimeService>("Reference Data Time"),
                        c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                        c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                        c.ResolveNamed<ITimeService>("Reference Data Edit Time"),
                        c.ResolveNamed<ITimeService>("InstantaneousOverlay")
                    },
                    new List<ITimeServiceEvents>
                    {
                        c.ResolveNamed<ITimeServiceEvents>("Plot Time"),
                        c.ResolveNamed<ITimeServiceEvents>("Reference Data Time"),
                        c.ResolveNamed<ITimeServiceEvents>("Slow Roll Data Time"),
                        c.ResolveNamed<ITimeServiceEvents>("Gap Reference Data Time"),
                        c.ResolveNamed<ITimeServiceEvents>("Reference Data Edit Time"),
                        c.ResolveNamed<ITimeServiceEvents>("InstantaneousOverlay"),
                    },
                    c.Resolve<IEnumerable<IReferenceDataServiceEvents>>(),
                    c.Resolve<IEnumerable<IEventDataServiceEvents>>(),
                    c.Resolve<IEnumerable<ICollectionRangeServiceEvents>>(),
                    new List<Record>
                    {
                        new GeneralPreference(), new SpectrumPreference(), new ScaleType(), new RecipPreference()
                    },
                    "Plot Data"
                    ))
                .As<IDataStore>()
                .As<IClientService>()
                .SingleInstance();
        }
        #endregion
    }
}

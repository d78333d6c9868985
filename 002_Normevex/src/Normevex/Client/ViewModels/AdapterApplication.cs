/*
 * Serves as the client's main application object: on top of CoreApplication it exposes the
 * commands that the window binds its buttons to, and it implements IClientService so the client
 * host can start it. The constructor wraps each Execute method in a DelegateCommand whose
 * can-execute check always returns true. The two translation commands share one BuildStringTable,
 * created once in the constructor. The AF units reimport and that builder both work against the
 * TordaTor store from All.AllStores. When started, the base start runs first and then every view
 * model is marked active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using Normevex.Collector.Service.ViewModels;
using Normevex.Core.Interfaces;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.Translations;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Services;

using OSIsoft.AF;
using System.Diagnostics;
using System.IO;

namespace Normevex.Client.ViewModels
{
    public class AdapterApplication : CoreApplication, IClientService
    {
        #region Fields

        /// <summary>
        /// Created once in the constructor and shared by both translation commands, so it must
        /// exist before either command runs.
        /// </summary>
        private BuildStringTable stringTableBuilder;
        private ICommand createTranslationsWorksheet;
        private ICommand generateStringsResource;
        private ICommand reimportAFUnits;
        private ICommand openServicesDialog;
        private ICommand openLogFileFolder;
        /// <summary>
        /// Starts collapsed; the constructor overwrites it from the administrator flag.
        /// </summary>
        private Visibility showAdministrativeButtons = Visibility.Collapsed;

        #endregion
		
        #region Properties

        public ICommand CreateTranslationsWorksheet
        {
            get { return createTranslationsWorksheet; }
            set { createTranslationsWorksheet = value; }
        }

        public ICommand GenerateStringsResource
        {
            get { return generateStringsResource; }
            set { generateStringsResource = value; }
        }

        public ICommand ReimportAFUnits
        {
            get { return this.reimportAFUnits; }
            set { this.reimportAFUnits = value; }
        }

        public ICommand OpenServicesDialog
        {
            get { return this.openServicesDialog; }
            set { this.openServicesDialog = value; }
        }

        public Visibility ShowAdministrativeButtons
        {
            get { return this.showAdministrativeButtons; }
            set { this.showAdministrativeButtons = value; }
        }

        public ICommand OpenLogFileFolder
        {
            get { return this.openLogFileFolder; }
            set { this.openLogFileFolder = value; }
        }

        /// <summary>
        /// The list of every rack the window shows (the "Uploads" list holds the offline racks only).
        /// </summary>
        public RackConfigurationViewModel Racks
        {
            // Looks the list up by NameId on each read rather than caching it, so it returns null
            // when no RackConfigurationViewModel is named "Racks".
            get { return ViewModels.OfType<RackConfigurationViewModel>().FirstOrDefault(v => v.NameId == "Racks"); }
        }

        #endregion

        public AdapterApplication(string[] resources, bool IsAdministrator, IEnumerable<ViewModel> viewModels) : base(resources, viewModels)
        {
            ShowAdministrativeButtons = IsAdministrator ? Visibility.Visible : Visibility.Collapsed;

            // The string table builder is bound once to the TordaTor store, so translation output
            // always reflects that store.
            this.stringTableBuilder = new BuildStringTable(All.AllStores[Stores.TordaTor]);

            // Each command ignores its parameter and is always enabled; restricting a button to
            // administrators is left to the ShowAdministrativeButtons visibility.
            this.GenerateStringsResource = new DelegateCommand<object>(_ => true, _ => { this.ExecuteGenerateStringsResource(); });
            this.CreateTranslationsWorksheet = new DelegateCommand<object>(_ => true, _ => { this.ExecuteCreateTranslationsWorksheet(); });
            this.ReimportAFUnits = new DelegateCommand<object>(_ => true, _ => { this.ExecuteReimportAFUnits(); });
            this.OpenLogFileFolder = new DelegateCommand<object>(_ => true, _ => { this.ExecuteOpenLogFileFolder(); });
            this.OpenServicesDialog = new DelegateCommand<object>(_ => true, _ => { this.ExecuteOpenServicesDialog(); });
        }

        public void ExecuteCreateTranslationsWorksheet()
        {
            // Writes the translation document for the "Strings.resx" resource through the builder
            // bound to the TordaTor store.
            this.stringTableBuilder.ExecuteBuildTranslationDocument("Strings.resx", false);
        }

        public void ExecuteGenerateStringsResource()
        {
            this.stringTableBuilder.ExecuteBuildResgenInputStrings(string.Empty);
        }

        public ITagResolver TagResolver { get; set; }

        public IExceptionDeviationHelper ExceptionDeviationHelper { get; set; }

        public void ExecuteOpenServicesDialog()
        {
            try
            {
                string command = @"services.msc";
                // Process.Start hands the name to the Windows shell, which opens the Services
                // console by its file association; any failure is logged instead of rethrown, so
                // the client keeps running.
                Process.Start(command);
            }
            catch (Exception exc)
            {
                exc.Log("Failed to open log file directory");
            }
        }

        public void ExecuteOpenLogFileFolder()
        {
            try
            {
                // Resolved under CommonApplicationData, e.g.
                // C:\ProgramData\Tordator\Collector.Service\Adapter Log Files on a default install.
                string relativelogFilePath = @"Tordator\Collector.Service\Adapter Log Files";
                // CommonApplicationData is a machine-wide folder, so every user of this machine
                // opens the same log folder.
                string logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                string finalLogFilePath = Path.Combine(logFilePath, relativelogFilePath);

                // Explorer is launched through "cmd.exe /C" with a hidden window, so no console
                // window appears while it opens.
                var process = new Process();
                var startInfo = new ProcessStartInfo();

                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = "cmd.exe";
                // The path is quoted because the folder name contains spaces and would otherwise
                // be split into separate arguments.
                startInfo.Arguments = "/C explorer \"" + finalLogFilePath + "\"";
                process.StartInfo = startInfo;
                process.Start();
            }
            catch (Exception exc)
            {
                exc.Log("Failed to open log file directory");
            }
        }

        /// <summary>
        /// Uses the default PI system configured on this machine; with no default configured,
        /// piSystem is null and the reimport is skipped.
        /// </summary>
        public void ExecuteReimportAFUnits()
        {
            PISystems piSystems = new PISystems();
            // Only the default system is used; other PI systems known to this machine are not
            // considered.
            PISystem piSystem = piSystems.DefaultPISystem;
            if (piSystem == null)
            {
                return;
            }

            // The reimport targets the system by its name and writes the units of measure into the
            // same TordaTor store that the string table builder uses.
            AFHelper.ReimportAFUoms(piSystem.Name, All.AllStores[Stores.TordaTor]);
        }

        public string Version
        {
            // GetType() returns the runtime type, so a subclass reports the version of its own
            // assembly.
            get { return this.GetType().Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// The view models load their records once the client runs, after the start arguments
        /// have been stored.
        /// </summary>
        void IClientService.Start()
        {
            base.Start();
            // Runs only after base.Start() has finished, so each view model is activated after the
            // application has started.
            ViewModels.Each(viewModel => viewModel.Active = true);
        }

        public string ApplicationType { get; set; }
    }
}

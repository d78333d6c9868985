/*
 * Acts as the CMS client's WPF application object. It holds the main view models, which the base
 * class and object initializers supply, builds the help and records-editor commands, and guards
 * exit. The constructor subscribes to Startup, and when the base OnStartup raises that event,
 * HandleStartup hooks the main window's Closing so that each close first asks the database
 * connector whether it may go ahead. OnStartup then activates the connection, analysis, magnifier,
 * preference and bookmark view models in a fixed order and makes closing the main window end the
 * application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autofac;
using Normevex.Client.CMS.Services;
using Normevex.Client.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Repository;
using Normevex.Core.Extensions;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.CoreDisplay.ViewModels.Trial;
using Normevex.CoreDisplay;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core;

namespace Normevex.Client.CMS.ViewModels
{
    public class DisplayApplication : CoreApplication
    {
        private readonly IConnector dbConnector;
        private bool useDebug;
        private string cultureName;
        private bool isPublicRelease;

        public TimeViewModel Time { get; init; }
        public PageViewModel Plots { get; init; }
        public PageViewModel FullScreenPlots { get; init; }
        public MenuViewModel Menu { get; init; }
        public TreeHierarchyViewModel TreeViewModel { get; }
        public BookmarkManager Bookmarks { get; init; }
        public BookmarkManagerViewModel BookmarkManagerViewModel { get; init; }
        public ViewModel EventFrames { get; init; }
        public ViewModel Magnify { get; init; }
        public ViewModel Jobs { get; init; }
        public ConnectionViewModel Connection { get; init; }
        public StartHereViewModel StartHere { get; init; }
        public ControlPreferenceViewModel PlotPreferences { get; init; }
        public StateFilterViewModel StateFilter { get; init; }
        public IGeneralPreferenceViewModel GeneralPreferences { get; init; }
        public AnalyzeViewModel AnalyzeViewModel { get; }
        public ICommand ShowHelpCommand { get; }
        public ICommand ShowRecordsEditorCommand { get; }
        public RecordQueryModel RecordsEditorViewModel { get; }

        public string Version => Normevex.Client.CMS.App.ProductVersion;

        public string ApplicationName => Strings.CMSAppTitle + " 2024";

        /// <summary>
        /// Init-only properties such as Connection, Magnify, PlotPreferences and
        /// BookmarkManagerViewModel are not set here, so an object initializer must fill them
        /// before OnStartup runs, because OnStartup dereferences them.
        /// </summary>
        public DisplayApplication(string[] resources, IEnumerable<ViewModel> viewModels,
            AnalyzeViewModel analyzeViewModel,
            TreeHierarchyViewModel treeViewModel,
            RecordQueryModel recordsEditorViewModel,
            IConnector dbConnector)
            : base(resources, viewModels)
        {
            this.dbConnector = dbConnector;

            AnalyzeViewModel = analyzeViewModel;
            TreeViewModel = treeViewModel;
            RecordsEditorViewModel = recordsEditorViewModel;

            // Opens a PDF manual from the common application data folder with shell execution, so
            // the system's associated viewer handles the file rather than it being launched as a
            // program. A missing file or an absent viewer is logged and shown as an error box
            // instead of escaping the command.
            ShowHelpCommand = new ParameterlessDelegateCommand(() =>
            {
                var manual = "CMS_Instructions_S1176125002_en.pdf";
                var source = Path.Combine(RepositoryService.CommonApplicationDataPath, manual);

                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(source) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to open manual");
                    UI.ShowMessage(Strings.ShowHelpFailedMessage, System.Windows.MessageBoxImage.Hand, Strings.Gen_Error);
                }
            });

            // Marks the records editor active before UI is asked to show it, so it is already
            // active when it first appears.
            ShowRecordsEditorCommand = new ParameterlessDelegateCommand(() =>
            {
                RecordsEditorViewModel.Active = true;
                UI.Show(RecordsEditorViewModel);
            });

            // In WPF the base OnStartup raises Startup, so HandleStartup runs inside
            // base.OnStartup, before the view models there are activated.
            this.Startup += HandleStartup;
            TrialStatus = Normevex.Client.CMS.App.TrialStateViewModelFactory();
        }

        private void HandleStartup(object sender, StartupEventArgs e)
        {
            // If the main control is not a Window at this point, no Closing handler is attached
            // and closing never consults the connector.
            if (UI.MainControl is Window mainWindow)
            {
                mainWindow.Closing += HandleMainWindowClosing;
            }
        }

        private void HandleMainWindowClosing(object sender, CancelEventArgs e)
        {
            // Whenever the connector's check returns false, cancelling keeps the window running,
            // and with ShutdownMode.OnMainWindowClose it keeps the whole application running too.
            e.Cancel = !ExecuteExit();
        }

        private bool ExecuteExit()
        {
            return dbConnector.CheckProviderCommitSavings(false);
        }

        public TrialStateViewModel TrialStatus { get; set; }
        public void StartDisplayApplication()
        {
            Log.AtDebug("Starting Application");
            UI.Update(Start);
        }

        /// <summary>
        /// These properties raise change notification by a literal name, so renaming a property
        /// means updating its string, or bindings stop updating.
        /// </summary>
        public bool UseDebug
        {
            get { return useDebug; }
            set
            {
                useDebug = value;
                ChangeProperty("UseDebug");
            }
        }

        public string CultureName
        {
            get { return cultureName; }
            set
            {
                cultureName = value;
                ChangeProperty("CultureName");
            }
        }

        public bool IsPublicRelease
        {
            get { return isPublicRelease; }
            set
            {
                isPublicRelease = value;
                ChangeProperty("IsPublicRelease");
            }
        }

        /// <summary>
        /// Unlike the properties above, these two raise no change notification, so a binding does
        /// not see changes made after it first reads them.
        /// </summary>
        public bool ShowOpenFileButtons { get; set; }

        public bool ShowOpenDatabaseButtons { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Connection.Active = true;
            // The plots page, the time view model and the plot service load with the analyze view
            // model; the plot-type toggles and the State box edit the preferences these load.
            AnalyzeViewModel.Active = true;
            Magnify.Active = true;
            PlotPreferences.Active = true;
            ViewModels.OfType<GeneralPreferenceViewModel>().Each(viewModel => viewModel.Active = true);
            // The bookmarks that Select Bookmark lists load with their view model.
            BookmarkManagerViewModel.Active = true;
            // OnMainWindowClose ends the application when the main window closes, even if other
            // windows remain open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
    }
}

/*
 * Acts as the application view model: it creates the menu commands, ties the main window's closing
 * to the database connector, and exports preferences to a file. The constructor creates the
 * commands and subscribes to Startup. When Startup fires, the handler hooks the main window's
 * Closing, so the window closes only when CheckProviderCommitSavings returns true. OnStartup then
 * activates the Connection view model, so Connection has to be assigned before startup. The
 * translation and resource commands use a string table built from the configuration store, and
 * navigation goes to the argument navigation view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.ComponentModel;
using Normevex.Core.Client;
using Normevex.Core.Diagnostics;
using System.Windows.Input;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Client.CMS;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.ViewModels;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.Core.Client.Translations;
using Microsoft.VisualBasic.FileIO;

namespace Normevex.Client.ViewModels
{
    /// <summary>
    /// Derives from CoreApplication, which receives the resource list and view models. Most
    /// view-model properties here are plain auto-properties filled from outside, since the
    /// constructor sets only AnalyzeViewModel, BreadCrumb, ShowSearch and the commands.
    /// </summary>
    public class DisplayApplication : CoreApplication
    {
        #region Properties and Fields

        public TimeViewModel Time
        {
            get;
            set;
        }

        public PageViewModel Plots
        {
            get;
            set;
        }

        public PageViewModel FullScreenPlots
        {
            get;
            set;
        }

        public MenuViewModel Menu
        {
            get;
            set;
        }

        public BreadCrumbViewModel BreadCrumb
        {
            get;
            set;
        }

        public BookmarkViewModel Bookmarks
        {
            get;
            set;
        }

        public ViewModel EventFrames
        {
            get;
            set;
        }

        public ViewModel Magnify
        {
            get;
            set;
        }

        public ViewModel Jobs
        {
            get;
            set;
        }

        public ConnectionViewModel Connection
        {
            get;
            set;
        }

        public ICommand ToggleControls
        {
            get;
            set;
        }

        /// <summary>
        /// Created only when the shared store collection exists; both string-table commands call
        /// into it.
        /// </summary>
        private readonly BuildStringTable stringTableBuilder;
        /// <summary>
        /// The target that the NavigateTo command delegates to.
        /// </summary>
        private readonly ArgumentNavigationViewModel argumentViewModel;

        public AnalyzeViewModel AnalyzeViewModel
        {
            get;
            set;
        }

        public bool ShowSearch
        {
            get;set;
        }
        #endregion

        /// <summary>
        /// Backing fields: showControls starts true, and both open-button flags start false.
        /// </summary>
        private bool use_debug,
                     showControls = true,
                     showOpenFileButtons = false, 
                     showOpenDatabaseButtons = false;

        public ICommand ShowDebug
        {
            get;
            set;
        }

        #region Commands
        public ICommand NavigateTo
        {
            get;
            set;
        }

        /// <summary>
        /// Asked on window close whether the exit may go ahead.
        /// </summary>
        private readonly IConnector dbConnector;

        public ViewModel RecordsDebug
        {
            get;
            set;
        }

        ICommand exportPreferenceDatabaseCommand;
        ICommand createTranslationsWorksheet;
        ICommand generateStringsResource;
        ICommand verifyCMSAFUnits;

        public DisplayApplication(string[] resources, IEnumerable<ViewModel> viewModels, AnalyzeViewModel analyzeViewModel, 
                                  BreadCrumbViewModel breadcrumb, IConnector dbConnector, ArgumentNavigationViewModel argumentViewModel) : base(resources, viewModels)
        {
            this.dbConnector = dbConnector;            
            ShowSearch = true;
            
            // The configuration store is read only if the shared store collection has been
            // created; otherwise stringTableBuilder stays null.
            if( Core.Client.Helpers.All.AllStores.IsNotNull() )
            { 
                stringTableBuilder = new BuildStringTable( Core.Client.Helpers.All.AllStores[Stores.Configuration] );
            }
            AnalyzeViewModel = analyzeViewModel;
            
            this.argumentViewModel = argumentViewModel;

            BreadCrumb = breadcrumb;

            // Every command created in this constructor has a can-execute that returns true, so
            // they are always enabled. RecordsDebug must be assigned before this runs, because it
            // is activated before it is shown.
            ShowDebug = new DelegateCommand<string>((string s) =>
                {
                    return true;
                },
                (string s) =>
                {
                    RecordsDebug.Active = true;
                    UI.Show<object>(RecordsDebug);
                }
            );

            // The main window is looked up in the Startup handler rather than here.
            Startup += NormevexApplication_Startup;

            // menu
            ExportPreferenceDatabase = new Normevex.Core.Client.DelegateCommand<object>(
                (object d) =>
                {
                    return true;
                },
                (object d) =>
                {
                    ExportPreferences();
                }

            );

            ToggleControls = new Normevex.Core.Client.DelegateCommand<string>(
                (string s) =>
                {
                    return true;
                },
                (string s) =>
                {
                    // The flip goes through the property setter, so bindings receive the
                    // ShowControls change.
                    ShowControls = !ShowControls;
                }
               );

            CreateTranslationsWorksheet = new Normevex.Core.Client.DelegateCommand<object>(
                (object d) =>
                {
                    return true;
                },
                (object d) =>
                {
                    ExecuteCreateTranslationsWorksheet();
                }
            );

            GenerateStringsResource = new Normevex.Core.Client.DelegateCommand<object>(
                (object d) =>
                {
                    return true;
                },
                (object d) =>
                {
                    ExecuteGenerateStringsResource();
                }
            );

            // The command parameter is ignored, because Navigate takes no arguments.
            NavigateTo = new Normevex.Core.Client.DelegateCommand<object>(
                (object o) =>
                {
                    return true;
                },
                (object nav) =>
                {
                    Navigate();
                }
            );

        }

        /// <summary>
        /// Closing is hooked only when a main control exists; without one, no exit check is made on
        /// close.
        /// </summary>
        void NormevexApplication_Startup(object sender, StartupEventArgs e)
        {
            if (UI.MainControl.IsNotNull())
            {
                ((UI.MainControl as System.Windows.Window)).Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);
            }

        }

        public void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel is the inverse of ExecuteExit, so a false result keeps the window open.
            e.Cancel = !ExecuteExit();
        }

        public bool ExecuteExit()
        {
            bool re = false;
            // The initial false is overwritten; only the connector's result, called with false,
            // decides whether the exit proceeds.
            re = dbConnector.CheckProviderCommitSavings(false);
            return re;
        }

        #endregion
        #region Methods

        public string Version
        {
            get
            {
                // Reads the version of the assembly that defines the runtime type.
                return GetType().Assembly.GetName().Version.ToString();
            }
        }

        public void StartDisplayApplication()
        {
            Normevex.Core.Log.AtDebug("Starting Application");

            UI.Update(() =>
            {
                Start();
            });
        }

        public bool UseDebug
        {
            get
            {
                return use_debug;
            }
            set
            {
                use_debug = value;

                // The change is raised on every set, even when the value is unchanged.
                ChangeProperty("UseDebug");
            }
        }

        public bool ShowControls
        {
            get
            {
                return showControls;
            }
            set
            {
                showControls = value;
                ChangeProperty("ShowControls");
            }
        }

        /// <summary>
        /// Unlike ShowControls and UseDebug, this setter and the ShowOpenDatabaseButtons setter
        /// raise no property change.
        /// </summary>
        public bool ShowOpenFileButtons
        {
            get
            {
                return showOpenFileButtons;
            }
            set
            {
                showOpenFileButtons = value;
            }
        }

        public bool ShowOpenDatabaseButtons
        {
            get
            {
                return showOpenDatabaseButtons;
            }
            set
            {
                showOpenDatabaseButtons = value;
            }
        }

        /// <summary>
        /// These are plain field-backed command properties; the constructor assigns
        /// ExportPreferenceDatabase, CreateTranslationsWorksheet and GenerateStringsResource.
        /// </summary>
        public ICommand ExportPreferenceDatabase
        {
            get
            {
                return exportPreferenceDatabaseCommand;
            }
            set
            {
                exportPreferenceDatabaseCommand = value;
            }
        }

        public ICommand CreateTranslationsWorksheet
        {
            get
            {
                return createTranslationsWorksheet;
            }
            set
            {
                createTranslationsWorksheet = value;
            }
        }

        public ICommand GenerateStringsResource
        {
            get
            {
                return generateStringsResource;
            }
            set
            {
                generateStringsResource = value;
            }
        }

        public ICommand VerifyCMSAFUnits
        {
            get
            {
                return verifyCMSAFUnits;
            }
            set
            {
                verifyCMSAFUnits = value;
            }
        }

        public void ExecuteCreateTranslationsWorksheet()
        {
            // Passes the Strings.resx name with the flag set to true; this needs
            // stringTableBuilder to have been created in the constructor.
            stringTableBuilder.ExecuteBuildTranslationDocument("Strings.resx", true);
        }

        public void ExecuteGenerateStringsResource()
        {
            // An empty string is passed as the only argument.
            stringTableBuilder.ExecuteBuildResgenInputStrings(string.Empty);
        }

        public static bool NearlyEqual(double f1, double f2)
        {
            // Uses an absolute tolerance of 0.01 that does not scale with magnitude. For example,
            // 2.0 and 2.005 differ by 0.005 and count as equal, while 2.0 and 2.02 differ by 0.02
            // and do not.
            return Math.Abs(f1 - f2) < 0.01;
        }

        public void ExportPreferences()
        {
            // An empty save type still leads to the save dialog, because the filename always
            // starts empty.
            SavePreferencesFile(string.Empty);         
        }

        void SavePreferencesFile(string save_type)
        {
            var filename = "";
            // filename is empty at this point, so the condition holds for every save type and the
            // dialog is always shown.
            if (save_type == "SaveAs" || filename == string.Empty)
            {
                filename = UI.ShowSaveDialog("Save Preferences", "PreferencesFileFormat");
            }

            // An empty dialog result skips both the busy state and the write.
            if (filename != string.Empty)
            {
                // The busy token is released in finally, whether the write succeeds, throws or is
                // skipped.
                var busy_state = UI.Busy();

                try
                {
                    // The match can fall anywhere in the name: "a.metrics.txt" passes as well as
                    // "prefs.met". Names without ".met" write nothing and give no notification.
                    if (filename.Contains(".met"))
                    {
                        string real_file_name = filename;
                        Normevex.Core.Log.It(Normevex.Core.LogAt.PossiblyImportant, "File Save",
                                () =>
                                {
                                    using (FileStream fileStream = File.Create(real_file_name))
                                    {
                                        // Writes the preference store's retrieved records in the
                                        // version-1 preference package format; File.Create
                                        // replaces any existing file.
                                        MetFile metfile = new MetFile(MetFileType.PreferencePackageVersion1);
                                                              // Save the existing data to the stream we just created.                               
                                        metfile.ToStream(fileStream, ((IDatabaseManagement)Core.Client.Helpers.All.AllStores[Stores.Preferences]).Retrieve());
                                    }

                                    // Reached only after the using block has closed the stream.
                                    UI.Notifier.Notify = "Preferences Saved";
                                }
                        );
                    }

                }
                catch (Exception ex)
                {
                    // Failures that reach this catch are logged with the exception's own message,
                    // then reported to the error log and the notifier.
                    ex.Log(ex.Message);
                    Normevex.Core.Log.AtError("Save Failed");
                    UI.Notifier.Notify = "Save Failed";
                }
                finally
                {
                    UI.NotBusy(busy_state);
                }
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Runs after the base startup; Connection must already be assigned by this point.
            Connection.Active = true;
        }

        #endregion

        public Notifier Notifier
        {
            get;
            set;
        }

        private bool Navigate()
        {
            // The result is returned, but the NavigateTo command discards it.
            bool re = argumentViewModel.Navigate();

            return re;
        }

    }
}

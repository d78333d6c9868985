/*
 * Starts the application from its dependency-injection module: it builds an Autofac container from
 * itself and then either opens the main WPF window or, through RunAsync, starts the same services
 * without a window. The windowed path holds a named mutex, starts the WCF hosts, stores, migrators
 * and client services, builds the window, and blocks in Application.Run until the window closes.
 * The headless path keeps its container so that Stop can dispose it later. Settings come from
 * appSettings keys and command-line arguments of the form Name.Property=value. Helpers locate the
 * AF SDK assembly and compare dotted version strings.
 */
namespace Normevex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Markup;
    using Autofac;
    using Autofac.Core;
    using Extensions;
    using Interfaces;
    using Microsoft.Win32;
    using Model;
    using ProtoBuf;
    using Wcf;

    public abstract partial class ApplicationModule : Module
    {
        /// <summary>
        /// Raw command-line arguments; both configuration passes skip the first element and read
        /// only Name.Property=value entries.
        /// </summary>
        public string[] Args { get; set; }

        public string Application { get; set; }

        public string Culture { get; set; }

        public bool UseDebug { get; set; }

        public string ThemeType { get; set; }

        public bool UseWCF { get; set; }

        public bool SetupViewModels { get; set; }

        /// <summary>
        /// Decides which branch Run takes: when true, no window or mutex is used, and only the WCF
        /// client channels and BeforeRun are started.
        /// </summary>
        public bool IsAlreadyRunning { get; set; }

        public LogAt LogAt { get; set; }

        public int PrintFontSize { get; set; }

        /// <summary>
        /// The container built by RunAsync; Stop disposes it.
        /// </summary>
        private IContainer runningContainer;

        /// <summary>
        /// Derived modules may return false so the thread cultures are left as they are; the WPF
        /// language is set from Culture either way.
        /// </summary>
        public virtual bool UseStringTableCulture
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The string table is static, so building another module replaces the table for the whole
        /// process. Culture defaults to the current culture name, and logging defaults to Debug.
        /// </summary>
        protected ApplicationModule(string tableName, Type stringTable)
        {
            StringTable.Table = new StringTable(tableName, stringTable);

            this.Culture = CultureInfo.CurrentCulture.Name;
            this.UseWCF = false;
            this.SetupViewModels = false;
            this.IsAlreadyRunning = false;
            this.LogAt = LogAt.Debug;
            PrintFontSize = 12;
        }

        /// <summary>
        /// Resolves the Application and main Window, sets their culture and data context, and
        /// defers the pollers and client start until the window has loaded.
        /// </summary>
        private void LoadWindow(IContainer container, out Application app, out Window window)
        {
            app = container.Resolve<Application>();

            var client = app as IClientService;

            // The thread cultures come from the string table, while the WPF language below comes
            // from Culture, so the two can differ.
            if (this.UseStringTableCulture)
            {
                var culture = StringTable.Table.Culture();
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }

            // WPF allows this default to be overridden only once per type in a process. Setting it
            // makes bindings format numbers and dates with Culture instead of en-US.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(this.Culture)));

            // Run is a text element and not a FrameworkElement, so it needs its own override for
            // inline text to use the same language.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(Run),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(this.Culture)));

            window = container.Resolve<Window>();
            window.DataContext = app;
            UI.MainControl = window;

            DataGridPaster.TurnOn();
            // Pollers and the client start only once the window has loaded. If the resolved
            // Application does not implement IClientService, client is null and only the pollers
            // start.
            window.Loaded += (sender, e) =>
                {
                    Log.Lap("Startup", "Window Loaded");

                    StartPollers(container);

                    Log.Lap("Startup", "Pollers");

                    if (client != null)
                    {
                        // client.Start runs on a background task so the UI thread is not blocked;
                        // the device selector is activated only after that start has returned.
                        Task.Factory.StartAction(
                            () =>
                            {
                                client.Start();
                                if (CommunicationDevice.DeviceSelector.Selector.IsNotNull())
                                {
                                    (CommunicationDevice.DeviceSelector.Selector as ViewModel).Active = true;
                                }
                            },
                            string.Empty);
                    }
                };
        }

        /// <summary>
        /// Resolving IChannelWrapper creates every registered wrapper, and each is then started;
        /// nothing happens unless UseWCF is set.
        /// </summary>
        private void StartWcfClientHosts(IContainer container)
        {
            if (this.UseWCF)
            {
                Log.It(
                    "Wrapper resolutions",
                    () =>
                    container.Resolve<IEnumerable<IChannelWrapper>>().Each(x => x.Start()));
            }
        }

        /// <summary>
        /// Hands the container to the WCF hosts, opens every registered host and starts the
        /// client channel wrappers.
        /// </summary>
        private void LoadWCFServices(IContainer container)
        {
            // Set before any host is resolved, because resolving IHostedService below is what
            // creates the hosts; the loop itself only logs whether each one is running.
            SelfHostingWcfService.Container = container;

            Log.It(
                "Hosted services",
                () => container.Resolve<IEnumerable<IHostedService>>().Each(x => Log.AtInfo("Hosted service running: " + x.IsRunning)));

            this.StartWcfClientHosts(container);
        }

        /// <summary>
        /// Order matters: the WCF services come first, then the stores, then the migrators, which
        /// run after every store has started.
        /// </summary>
        private void LoadServices(IContainer container)
        {
            LoadWCFServices(container);

            // ToDictionary throws if two stores report the same StoreType.
            Client.Helpers.All.AllStores = container.Resolve<IEnumerable<IStore>>()
                .ToDictionary(x => x.StoreType);

            if (Client.Helpers.All.AllStores.Count > 0)
            {
                Log.It(
                    LogAt.Info,
                    "Starting Stores",
                    () =>
                    {
                        // Whenever any store is registered, a Templates store must be one of them,
                        // or the indexer throws. It becomes the metadata store and starts before
                        // every other store.
                        Model.Meta.Metadata.Store = Client.Helpers.All.AllStores[Stores.Templates];
                        ((Store)Model.Meta.Metadata.Store).Start();

                        Client.Helpers.All.AllStores.Values.Where(s => s.StoreType != Stores.Templates)
                            .Each(s => Log.It(LogAt.Info, "Starting Store: " + s.StoreType, () => ((Store)s).Start()));
                    });
            }

            // Each migrator is started inside its own log scope, one after another.
            Log.It(LogAt.Info, "Starting Migrators", () =>
            {
                foreach (var migrator in container.Resolve<IEnumerable<RevisionMigrator>>())
                {
                    Log.It(LogAt.Info, "Migrator", () => migrator.Start());
                }
            });
        }

        /// <summary>
        /// Starts every registered IClientService in turn, logging each one by its runtime type
        /// name.
        /// </summary>
        private static void LoadClientServices(IContainer container)
        {
            container.Resolve<IEnumerable<IClientService>>().Each(
                x => Log.It(
                    LogAt.Info,
                    "Starting Client Service " + x.GetType().Name,
                    () => x.Start()));
        }

        private void StartPollers(IContainer container)
        {
            Log.It(
                "Poller Startup",
                () => container.Resolve<IEnumerable<IPoller>>().Each(x => x.Start()));
        }

        /// <summary>
        /// Hook for derived modules, called last before the application runs, or at the end of the
        /// already-running path.
        /// </summary>
        protected virtual void BeforeRun(IContainer container)
        {
        }

        /// <summary>
        /// The container lives for the using block, so every disposable service it created is
        /// disposed when the window's application returns.
        /// </summary>
        public void Run()
        {
            Log.Start("Startup");

            ContainerBuilder builder = new ContainerBuilder();
            builder.RegisterModule(this);

            using (var container = builder.Build())
            {
                Log.SetAt(this.LogAt);

                CoreApplication.Container = container;

                if (this.IsAlreadyRunning)
                {
                    this.WhenAlreadyRunning(container);
                }
                else
                {
                    this.RunWindowedApplication(container);
                }
            }
        }

        /// <summary>
        /// The mutex makes sure a single instance runs per name. The all flag records whether the
        /// normal path has already released and disposed it, so the finally block cleans up only
        /// after an exception or when ownership failed.
        /// </summary>
        private void RunWindowedApplication(IContainer container)
        {
            var all = false;
            var owned = false;
            // An empty or null Application falls back to a fixed mutex name.
            var m = new Mutex(true, string.IsNullOrEmpty(this.Application) ? "Tordator.Client.CMS" : this.Application);

            try
            {
                // A zero timeout returns at once; when another process holds the mutex, owned is
                // false and nothing is started.
                owned = m.WaitOne(TimeSpan.Zero, false);
                if (owned)
                {
                    UI.Notifier = container.Resolve<Notifier>();
                    this.LoadServices(container);

                    Application app;
                    Window window;
                    this.LoadWindow(container, out app, out window);
                    ApplicationContext.GlobalContext = app;

                    LoadClientServices(container);

                    if (this.SetupViewModels)
                    {
                        this.ConfigureViewModels(container.Resolve<IEnumerable<ViewModel>>());
                    }

                    this.BeforeRun(container);

                    Log.Lap("Startup", "Running app");

                    // Blocks until the main window closes; the steps after it are shutdown work.
                    app.Run(window);

                    m.ReleaseMutex();
                    m.Dispose();
                    // Set only after the mutex is released and disposed, so the finally block does
                    // not release or dispose it again.
                    all = true;
                    UI.MainControl = null;
                    UI.CloseDialogs();
                }
            }
            finally
            {
                // If app.Run or any startup step throws, the mutex is released here only when this
                // process owns it, because releasing an unowned mutex throws.
                if (!all)
                {
                    if (owned)
                    {
                        m.ReleaseMutex();
                    }

                    m.Dispose();
                }
            }
        }

        /// <summary>
        /// Used when another instance is already running: no window, stores or pollers are started.
        /// </summary>
        private void WhenAlreadyRunning(IContainer container)
        {
            this.StartWcfClientHosts(container);

            this.BeforeRun(container);
        }

        /// <summary>
        /// Starts the services, client services and pollers without a window, and returns the
        /// container. The caller must call Stop to shut them down.
        /// </summary>
        public IContainer RunAsync()
        {
            ContainerBuilder build = new ContainerBuilder();

            // This task is not awaited, so the empty-stream deserialization runs alongside the
            // container build; its result is discarded.
            Task.Factory.StartNew(
                () => Log.It(
                    LogAt.Info,
                    "Starting Protobuf Deserializer",
                    () => Serializer.Deserialize<RecordSet>(new MemoryStream())));

            Log.It(
                "Registering Module",
                () => build.RegisterModule(this));

            IContainer container = build.Build();
            // Kept so that Stop can dispose the same container later.
            this.runningContainer = container;

            Log.It("Loading Services", () => this.LoadServices(container));

            Log.It("Loading Client Services", () => LoadClientServices(container));

            Log.It("Starting Pollers", () => this.StartPollers(container));

            return container;
        }

        /// <summary>
        /// Raises the service's stop event, where one is registered (the collectors then write what
        /// they hold), then disposes the container built by RunAsync, which closes the WCF hosts and
        /// channels and every other disposable service it started.
        /// </summary>
        public void Stop()
        {
            // The field is cleared before shutdown, so a second Stop, or a Stop without RunAsync,
            // does nothing.
            var container = this.runningContainer;
            this.runningContainer = null;

            if (container != null)
            {
                container.ResolveOptional<Normevex.Core.Service.Adapter.ServiceEvents>()?.Stop();
                Log.It(LogAt.Info, "Stopping Services", () => container.Dispose());
            }
        }

        /// <summary>
        /// Sets module properties from appSettings and then from the arguments, so an argument
        /// overrides an appSettings key of the same name. For example, Foo.Bar=5 sets Bar on the
        /// module whose type is named FooModule. Keys without exactly one dot are ignored, and so
        /// are arguments without exactly one '='.
        /// </summary>
        protected void ConfigureModules(IEnumerable<Module> modules, ContainerBuilder builder)
        {
            foreach (string key in ConfigurationManager.AppSettings)
            {
                string[] keyParts = key.Split('.');
                if (keyParts.Length == 2)
                {
                    this.SetProperty(modules, keyParts[0], keyParts[1], ConfigurationManager.AppSettings[key]);
                }
            }

            if (this.Args.IsNotNull())
            {
                // The first argument is skipped, and an argument such as a=b=c splits into three
                // parts and is ignored.
                foreach (string arg in this.Args.Skip(1))
                {
                    string[] args = arg.Split('=');
                    if (args.Length == 2)
                    {
                        string[] parts = args[0].Split('.');
                        if (parts.Length == 2)
                        {
                            this.SetProperty(modules, parts[0], parts[1], args[1]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same scheme as ConfigureModules, but the name before the dot is matched against
        /// ViewModel.NameId. It runs only when SetupViewModels is set.
        /// </summary>
        private void ConfigureViewModels(IEnumerable<ViewModel> viewModels)
        {
            foreach (string key in ConfigurationManager.AppSettings)
            {
                string[] parts = key.Split('.');
                if (parts.Length == 2)
                {
                    var viewModel = viewModels.FirstOrDefault(v => v.NameId == parts[0]);
                    if (viewModel != null)
                    {
                        SetProperty(parts[1], ConfigurationManager.AppSettings[key], viewModel);
                    }
                }
            }

            foreach (string arg in this.Args.Skip(1))
            {
                // Carriage returns and line feeds are removed before splitting, so a value that
                // ends with a line break still matches exactly.
                string[] parts = arg.Replace("\r", "").Replace("\n", "").Split('=');
                if (parts.Length == 2)
                {
                    string[] viewNames = parts[0].Split('.');
                    if (viewNames.Length == 2)
                    {
                        var viewModel = viewModels.FirstOrDefault(v => v.NameId == viewNames[0]);
                        if (viewModel != null)
                        {
                            SetProperty(viewNames[1], parts[1], viewModel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When no module type matches, null is passed on. Any exception thrown while setting the
        /// property is logged and not rethrown, so one bad key does not stop the remaining keys.
        /// </summary>
        private void SetProperty(IEnumerable<Module> modules, string moduleName, string propertyName, string value)
        {
            Module module = modules.FirstOrDefault(x => x.GetType().Name == moduleName + "Module");
            try
            {
                SetProperty(propertyName, value, module);
            }
            catch (Exception e)
            {
                Log.AtError("ApplicationModule::SetPropery " + e.Message);
            }
        }

        /// <summary>
        /// Modules and view models share the same property-setting logic.
        /// </summary>
        public static void SetProperty(string propertyName, string value, object module)
        {
            ViewModelConfigurator.SetProperty(propertyName, value, module);
        }

        /// <summary>
        /// Looks for the AF SDK assembly: first under the registry install path, then under the
        /// PIHOME environment variable, then in the x86 Program Files folder. The returned path may
        /// not exist, so callers check File.Exists.
        /// </summary>
        private string GetAfSdkFile()
        {
            string path = string.Empty;
            const string Key = @"HKEY_LOCAL_MACHINE";
            const string Subkey = @"SOFTWARE\PISystem\AF Client";
            const string ValueName = @"CurrentInstallationPath";
            const string AFClientSecurityPath = @"PublicAssemblies\4.0";
            const string AFClientSecurityDllName = @"OSIsoft.AFSDK.dll";

            // Check Registry
            object currentInstallationPathObj = Registry.GetValue(
                string.Format(@"{0}\{1}", Key, Subkey),
                ValueName,
                null);

            if (currentInstallationPathObj.IsNotNull())
            {
                path = Path.Combine(currentInstallationPathObj.ToString(), AFClientSecurityPath, AFClientSecurityDllName);
            }

            // When the registry value is missing, path is empty, so File.Exists is false and the
            // environment variable is tried.
            if (!File.Exists(path))
            {
                const string PIHOME = "PIHOME";
                try
                {
                    // Check environment variable
                    string currentInstallationPath = System.Environment.GetEnvironmentVariable(PIHOME);
                    if (currentInstallationPath.IsNotNullOrEmpty())
                    {
                        path = Path.Combine(currentInstallationPath, "AF", AFClientSecurityPath, AFClientSecurityDllName);
                    }
                }
                catch (Exception e)
                {
                    e.Log("Could not find environment variable: " + PIHOME);
                }

                // Getting x86 on a x64 machine
                if (!File.Exists(path))
                {
                    // As a last try, the Program Files part of the path built so far is swapped
                    // for the x86 Program Files folder.
                    string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    string programFilesx86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    path = path.Replace(programFilesPath, programFilesx86Path);
                }
            }

            return path;
        }

        /// <summary>
        /// Returns 0 when the assembly is not found; otherwise it returns the packed float built by
        /// ConvertVersionsToFloat.
        /// </summary>
        protected float GetAfSdkVersion()
        {
            float version = 0.0f;
            var file = this.GetAfSdkFile();

            if (File.Exists(file))
            {
                var v = FileVersionInfo.GetVersionInfo(file);
                if (v.IsNotNull())
                {
                    version = ConvertVersionsToFloat(v.FileVersion.Split('.'));
                }
            }

            return version;
        }

        /// <summary>
        /// Packs major, minor and patch into one float: 2.10.3 gives 2 + 10/100 + 3/1,000,000 =
        /// 2.100003. Parts beyond the third are ignored, and a non-numeric part throws
        /// FormatException.
        /// </summary>
        public static float ConvertVersionsToFloat(IList<string> version)
        {
            float result = 0.0f;
            if (version.Count > 0 && version[0].IsNotNullOrEmpty())
            {
                result += Convert.ToInt32(version[0]);
            }

            if (version.Count > 1 && version[1].IsNotNullOrEmpty())
            {
                result += Convert.ToInt32(version[1]) / 100.0f;
            }

            if (version.Count > 2 && version[2].IsNotNullOrEmpty())
            {
                result += Convert.ToInt32(version[2]) / 1000000.0f;
            }

            return result;
        }

        /// <summary>
        /// The inverse of ConvertVersionsToFloat: 2.100003 gives major 2, minorAndPatch 10.0003,
        /// minor 10, and patch round(0.0003 × 10000) = 3, so the result is "2.10.3". The rounding
        /// steps absorb float error.
        /// </summary>
        public static string ConvertFloatToVersionString(float version)
        {
            int firstPart = Convert.ToInt32(Math.Floor(version));

            double minorAndPatch = Math.Round((version - firstPart) * 100, 4);

            int major = firstPart;
            int minor = Convert.ToInt32(Math.Floor(minorAndPatch));

            int patch = Convert.ToInt32(Math.Floor(Math.Round(((minorAndPatch - minor) * 10000), 0)));

            return string.Format("{0}.{1}.{2}", major, minor, patch);
        }

        /// <summary>
        /// Requires the assembly file and the registry CurrentVersion value to both exist; the
        /// registry value is only checked for presence, and the file version is what gets compared.
        /// </summary>
        protected bool IsAFInstalled(string minVersion)
        {
            bool afInstalled = false;
            string file = this.GetAfSdkFile();

            if (File.Exists(file))
            {
                const string Key = @"HKEY_LOCAL_MACHINE";
                const string Subkey = @"SOFTWARE\PISystem\AF Client";
                const string AFClientVersion = @"CurrentVersion";

                // Check Registry
                object currentAFClientVersion = Registry.GetValue(
                    string.Format(@"{0}\{1}", Key, Subkey),
                    AFClientVersion,
                    null);

                if (currentAFClientVersion.IsNotNull())
                {
                    // Get software version
                    var v = FileVersionInfo.GetVersionInfo(file);

                    if (v.IsNotNull())
                    {
                        afInstalled = IsMinimumVersionMet(minVersion, v.FileVersion);                     
                    }
                }
            }

            return afInstalled;
        }

        /// <summary>
        /// Compares part by part; the first differing part decides. With min 2.9.0, 2.10.3 gives
        /// true (10 &gt; 9), 2.8.5 gives false, and an equal version gives true. Strings with
        /// different part counts, such as 2.9 against 2.9.0, always give false.
        /// </summary>
        public static bool IsMinimumVersionMet(string minVersion, string inputVersion)
        {
            bool afInstalled = false;
            string[] actualVersion = inputVersion.Split('.');
            string[] targetVersion = minVersion.Split('.');
            if (actualVersion.Length == targetVersion.Length)
            {
                bool isBelowMinimumVersion = true;
                for (int i = 0; i < actualVersion.Length; i++)
                {
                    int actualVersionNumber = Convert.ToInt32(actualVersion[i]);
                    int targetVersionNumber = Convert.ToInt32(targetVersion[i]);
                    if (actualVersionNumber > targetVersionNumber)
                    {
                        break;
                    }
                    else if (actualVersionNumber < targetVersionNumber)
                    {
                        isBelowMinimumVersion = false;
                        break;
                    }
                }

                if (isBelowMinimumVersion)
                {
                    afInstalled = true;
                }
            }

            return afInstalled;
        }
    }
}

/*
 * Registers the plot plugins, their shared view models and the pollers with an Autofac container,
 * and shows a startup splash window that closes itself. Each plugin gets its stores by key and a
 * list of plot context clients. Some clients are singletons taken from the container and shared,
 * while others are created new inside each plugin's factory. The plugins and pollers are
 * registered both by name and by interface, so callers can resolve one by name or all of them
 * together.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Threading;
using Autofac;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.ViewModels;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.Windows;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Services;
using EventFrameViewModel = Normevex.Client.CMS.PlotPlugin.EventFrameViewModel;

namespace Normevex.Client.CMS.Modules
{
  public partial class CMSModule : ApplicationModule
  {
    #region Plugins
    /// <summary>
    /// If you want a plugin to be available within your application, simply
    /// register a reference to the service type and any interfaces that service
    /// type implements.
    /// </summary>
    private static void LoadPlugins(ContainerBuilder builder, bool useDebug)
    {
      // A single instance, so every plugin that resolves it gets the same object with the same
      // Edit and Preference store state.
      builder.Register(c => new AnalysisPlotsContextViewModel(
        c.ResolveKeyed<IStore>(Stores.Edit),
        c.ResolveKeyed<IStore>(Stores.Preference)))
        .As<AnalysisPlotsContextViewModel>()
        .SingleInstance();

      // A single instance, so the PaginationViewModel below and anything else that resolves
      // IPaginator work on the same paginator.
      builder.Register(c => new Paginator()).As<IPaginator>().SingleInstance();

      // Only this plugin and the full-screen one pass useDebug through; the others pass false.
      // SingleInstance means the PluginClients list is built once, on first resolve, and then
      // kept. Each plugin is also exposed as IClientService, so resolving all IClientService
      // registrations returns all six plugins.
      builder.Register(c => new Plugin(useDebug)
      {
        NameId = "AnalysisPlotView",
        EditStore = c.ResolveKeyed<IStore>(Stores.Edit),
        RefDataStore = c.ResolveKeyed<IStore>(Stores.Measurement),
        PreferenceStore = c.ResolveKeyed<IStore>(Stores.Preference),
        TimeService = c.ResolveNamed<ITimeService>("Plot Time"),
        EventDataService = c.Resolve<IEventDataService>(),
        PluginClients = new List<IPlotContext>
        {
          new ZoomViewModel(),
          new PaginationViewModel(
            c.ResolveKeyed<IStore>(Stores.Edit),
            c.Resolve<IPaginator>()),
          c.Resolve<AnalysisPlotsContextViewModel>(),
          // The auto scale view models follow the general preference in the UI store, where the
          // window's Auto Scale toggle sets it (GeneralPreference.GetGlobalPreference reads it there).
          new AutoScaleViewModel(
            c.ResolveKeyed<IStore>(Stores.Configuration)),
        },
      }).Named<Plugin>("PlotPlugins").As<IClientService>().SingleInstance();

      // Gets the same stores and services as AnalysisPlotView but only zoom and auto scale
      // clients. Its ZoomViewModel and AutoScaleViewModel are new objects, not shared with the
      // other plugins.
      builder.Register(c => new Plugin(useDebug)
      {
        NameId = "FullScreenPlotView",
        EditStore = c.ResolveKeyed<IStore>(Stores.Edit),
        RefDataStore = c.ResolveKeyed<IStore>(Stores.Measurement),
        PreferenceStore = c.ResolveKeyed<IStore>(Stores.Preference),
        TimeService = c.ResolveNamed<ITimeService>("Plot Time"),
        EventDataService = c.Resolve<IEventDataService>(),

        PluginClients = new List<IPlotContext>
        {
          new ZoomViewModel(),
          new AutoScaleViewModel(
            c.ResolveKeyed<IStore>(Stores.Configuration)),
        },
      }).Named<Plugin>("FullScreenPlotPlugins").As<IClientService>().SingleInstance();

      // Sets no PreferenceStore, unlike the two plugins above. Its ZoomTimelineContextViewModel is
      // created here, so it belongs to this plugin alone.
      builder.Register(c => new Plugin(false)
      {
        NameId = "MagnifiedPlotView",
        EditStore = c.ResolveKeyed<IStore>(Stores.Edit),
        RefDataStore = c.ResolveKeyed<IStore>(Stores.Measurement),

        TimeService = c.ResolveNamed<ITimeService>("Plot Time"),
        EventDataService = c.Resolve<IEventDataService>(),

        PluginClients = new List<IPlotContext>
        {
          new ZoomViewModel(),
          new AutoScaleViewModel(
            c.ResolveKeyed<IStore>(Stores.Configuration)),
          new ZoomTimelineContextViewModel(
            c.ResolveKeyed<IStore>(Stores.Edit),
            c.ResolveKeyed<IStore>(Stores.Preference)),
        },
      }).Named<Plugin>("MagnifiedPlotView").As<IClientService>().SingleInstance();

      // A singleton, so the instance in TimelinePlotView's client list is the same one any other
      // resolver of TimeRangeViewModel receives.
      builder.Register(c => new TimeRangeViewModel()).SingleInstance();

      // Sets only the Edit and Measurement stores, with no time or event data service, and takes
      // both clients from the container.
      builder.Register(c => new Plugin(false)
      {
        NameId = "TimelinePlotView",
        EditStore = c.ResolveKeyed<IStore>(Stores.Edit),
        RefDataStore = c.ResolveKeyed<IStore>(Stores.Measurement),
        PluginClients = new List<IPlotContext>
        {
          c.Resolve<TimeRangeViewModel>(),
          c.Resolve<SelectableTimelineViewModel>()
        },
      }).Named<Plugin>("TimelinePlotView").As<IClientService>().SingleInstance();

      // Has an empty client list, so it gets stores but no plot context clients.
      builder.Register(c => new Plugin(false)
      {
        NameId = "EventFramePlotView",
        EditStore = c.ResolveKeyed<IStore>(Stores.Edit),
        RefDataStore = c.ResolveKeyed<IStore>(Stores.Measurement),
        PluginClients = new List<IPlotContext> {}
      }).Named<Plugin>("EventFramePlotView").As<IClientService>().SingleInstance();

      // Its clients read the Measurement and SignalR stores, the plot time service and the event
      // data provider.
      builder.Register(c => new Plugin(false)
      {
        NameId = "EventFrameReferencesPlotView",
        EditStore = c.ResolveKeyed<IStore>(Stores.Edit),
        RefDataStore = c.ResolveKeyed<IStore>(Stores.Measurement),
        PluginClients = new List<IPlotContext>
        {
          new EventFrameViewModel(
            c.ResolveKeyed<IStore>(Stores.Edit),
            c.Resolve<IEditReferenceData>()),
          new CustomEventDataViewModel(
            c.ResolveKeyed<IStore>(Stores.Measurement),
            c.ResolveKeyed<IStore>(Stores.SignalR),
            "CustomEventDataView",
            c.Resolve<IProvider>(),
            c.Resolve<IEventDataService>(),
            c.ResolveNamed<ITimeService>("Plot Time")),
        }
      }).Named<Plugin>("EventFrameReferencesPlotView").As<IClientService>().SingleInstance();
    }
    #endregion

    #region Splash
    /// <summary>
    /// Static and independent of the container, so it can run before the module registers anything.
    /// </summary>
    public static void LoadSplash(bool isPublicRelease, String themeType)
    {
      // Non-public builds show a warning line under the title, and public releases leave it empty.
      String type = !isPublicRelease ? "Engineering build - not for commercial use - no redistribution allowed" : String.Empty;
      // The label is hidden whenever a theme type is given and visible when it is null or empty.
      var splash = new Splash()
      {
        ApplicationName = Setpoint.Core.Strings.CMSAppTitle + " 2024",
        ApplicationType = type,
        ImageSource = "pack://application:,,,/Normevex.Client.CMS;component/Windows/Images/Splash.png",
        LabelVisible = themeType.IsNotNullOrEmpty() ? Visibility.Hidden : Visibility.Visible
      };
      // Show does not block, so startup goes on while the splash is visible.
      splash.Show();
      Task.Factory.StartAction(() => {
        // The one-second wait runs on a background task, so the UI thread is not blocked.
        Thread.Sleep(1000);
        // WPF windows can only be closed on their own thread, so Close is queued to the splash's
        // dispatcher instead of being called from the task.
        splash.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DispatcherOperationCallback( (object arg ) => {
          // Returns null because DispatcherOperationCallback must return an object.
          splash.Close();
          return null;
        }), splash);
        }, ""); 
    }
    #endregion

    #region Pollers

    /// <summary>
    /// Register any pollers you need on startup 
    /// to make them accessible for any plugin.
    /// </summary>
    private void LoadPollers(ContainerBuilder builder)
    {
      // RunningRate and RackRefreshRate are instance members, which is why this method is not
      // static. The Overall poller takes a fixed 10000 instead.
      builder.Register(c => new Poller(RunningRate, "Demo Poller")).Named<IPoller>("Demo Poller").As<IPoller>().SingleInstance();
      builder.Register(c => new Poller(RackRefreshRate, "Rack Refresh Poller")).Named<IPoller>("Rack Refresh Poller").As<IPoller>().SingleInstance();
      builder.Register(c => new Poller(10000, "Overall")).Named<IPoller>("Overall").As<IPoller>().SingleInstance();
    }
    #endregion
  }
}

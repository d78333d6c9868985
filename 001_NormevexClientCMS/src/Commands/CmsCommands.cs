/*
 * Declares the routed UI commands used by the CMS client in one static class, so XAML and
 * code-behind can refer to all of them as CmsCommands members. Some fields reuse command objects
 * already declared in NormevexCommands or DisplayCommands. The rest are new RoutedUICommand
 * objects owned by this class. WPF matches a CommandBinding to an executed command by object
 * identity, so a reused field and its source are interchangeable. A new field here only reaches
 * handlers bound to this exact instance. No command gets input gestures here.
 */
using System.Windows.Input;

namespace Normevex.Client.CMS.Commands
{
    /// <summary>
    /// All fields are static readonly and are set in declaration order by the type initializer the
    /// first time the class is used. The aliased fields read the other classes' fields at that
    /// moment, so touching CmsCommands also initializes those classes.
    /// </summary>
    public static class CmsCommands
    {
        /// <summary>
        /// This is the same object as NormevexCommands.ClearTrackingElements, so a binding made
        /// under either name handles the command when it is raised through the other.
        /// </summary>
        public static readonly RoutedUICommand ClearTrackingElements = Normevex.Core.Client.NormevexCommands.ClearTrackingElements;
        public static readonly RoutedUICommand NavigateBookmarkTime = Normevex.Core.Client.NormevexCommands.NavigateBookmarkTime;
        public static readonly RoutedUICommand ClearNavigationItems = Normevex.Core.Client.NormevexCommands.ClearNavigationItems;
        /// <summary>
        /// A new command whose Text and Name are both the given string and whose owner type is
        /// CmsCommands. The same three-argument pattern repeats for every new field below.
        /// </summary>
        public static readonly RoutedUICommand RootLocationChanged = new RoutedUICommand("RootLocationChanged", "RootLocationChanged", typeof(CmsCommands));
        public static readonly RoutedUICommand SelectAfDatabase = Normevex.Core.Client.NormevexCommands.SelectAfDatabase;
        /// <summary>
        /// SetGlobalDatabaseInfo, ConnectToDatabase, RemoveDatabase and ConnectRemote are each
        /// distinct objects, so each needs its own CommandBinding. With no binding on the route,
        /// CanExecute reports false and command sources such as buttons are disabled.
        /// </summary>
        public static readonly RoutedUICommand SetGlobalDatabaseInfo = new RoutedUICommand("SetGlobalDatabaseInfo", "SetGlobalDatabaseInfo", typeof(CmsCommands));
        public static readonly RoutedUICommand ConnectToDatabase = new RoutedUICommand("ConnectToDatabase", "ConnectToDatabase", typeof(CmsCommands));
        public static readonly RoutedUICommand RemoveDatabase = new RoutedUICommand("RemoveDatabase", "RemoveDatabase", typeof(CmsCommands));
        public static readonly RoutedUICommand ConnectRemote = new RoutedUICommand("ConnectRemote", "ConnectRemote", typeof(CmsCommands));
        public static readonly RoutedUICommand LoadTestRunAndSetTimeline = new RoutedUICommand("LoadTestRunAndSetTimeline", "LoadTestRunAndSetTimeline", typeof(CmsCommands));
        /// <summary>
        /// ExportPlots and UpdatePlots are local. The neighbouring FreezePlot and CheckPinPlot are
        /// aliases of NormevexCommands, so their handlers may be bound under either class.
        /// </summary>
        public static readonly RoutedUICommand ExportPlots = new RoutedUICommand("ExportPlots", "ExportPlots", typeof(CmsCommands));
        public static readonly RoutedUICommand UpdatePlots = new RoutedUICommand("UpdatePlots", "UpdatePlots", typeof(CmsCommands));
        public static readonly RoutedUICommand FreezePlot = Normevex.Core.Client.NormevexCommands.FreezePlot;
        public static readonly RoutedUICommand CheckPinPlot = Normevex.Core.Client.NormevexCommands.CheckPinPlot;
        /// <summary>
        /// Being routed, NewSpectralBand travels up from the focused element, or from the source's
        /// CommandTarget, until an element with a matching binding handles it.
        /// </summary>
        public static readonly RoutedUICommand NewSpectralBand = new RoutedUICommand("NewSpectralBand", "NewSpectralBand", typeof(CmsCommands));
        /// <summary>
        /// DeleteLocationContext and Configure are aliases of NormevexCommands instances.
        /// </summary>
        public static readonly RoutedUICommand DeleteLocationContext = Normevex.Core.Client.NormevexCommands.DeleteLocationContext;
        /// <summary>
        /// RenameBookmark and each QuickView command are separate objects, so one handler serving
        /// several of them needs one CommandBinding per command.
        /// </summary>
        public static readonly RoutedUICommand RenameBookmark = new RoutedUICommand("RenameBookmark", "RenameBookmark", typeof(CmsCommands));
        public static readonly RoutedUICommand OpenQuickView = new RoutedUICommand("OpenQuickView", "OpenQuickView", typeof(CmsCommands));
        public static readonly RoutedUICommand RenameQuickView = new RoutedUICommand("RenameQuickView", "RenameQuickView", typeof(CmsCommands));
        public static readonly RoutedUICommand DeleteQuickView = new RoutedUICommand("DeleteQuickView", "DeleteQuickView", typeof(CmsCommands));
        public static readonly RoutedUICommand Configure = Normevex.Core.Client.NormevexCommands.Configure;
        public static readonly RoutedUICommand ExportPlotData = new RoutedUICommand("ExportPlotData", "ExportPlotData", typeof(CmsCommands));
        public static readonly RoutedUICommand ZoomIn3D = new RoutedUICommand("ZoomIn3D", "ZoomIn3D", typeof(CmsCommands));
        public static readonly RoutedUICommand ZoomOut3D = new RoutedUICommand("ZoomOut3D", "ZoomOut3D", typeof(CmsCommands));
        public static readonly RoutedUICommand Reset3DView = new RoutedUICommand("Reset3DView", "Reset3DView", typeof(CmsCommands));
        /// <summary>
        /// The custom-event commands, SetRange, SetCursor and CenterCursor come from
        /// DisplayCommands rather than NormevexCommands. They are the same objects as those fields.
        /// </summary>
        public static readonly RoutedUICommand AddCustomEvent = Normevex.Core.Client.Display.DisplayCommands.AddCustomEvent;
        public static readonly RoutedUICommand DeleteCustomEvent = Normevex.Core.Client.Display.DisplayCommands.DeleteCustomEvent;
        public static readonly RoutedUICommand UpdateCustomEvent = Normevex.Core.Client.Display.DisplayCommands.UpdateCustomEvent;
        /// <summary>
        /// SynchronizeZoomRanges, SetTimelineInfo and TimeMode are local and sit between
        /// DisplayCommands aliases. Field order affects only initialization, not routing.
        /// </summary>
        public static readonly RoutedUICommand SynchronizeZoomRanges = new RoutedUICommand("SynchronizeZoomRanges", "SynchronizeZoomRanges", typeof(CmsCommands));
        public static readonly RoutedUICommand SetTimelineInfo = new RoutedUICommand("SetTimelineInfo", "SetTimelineInfo", typeof(CmsCommands));
        public static readonly RoutedUICommand SetRange = Normevex.Core.Client.Display.DisplayCommands.SetRange;
        public static readonly RoutedUICommand TimeMode = new RoutedUICommand("TimeMode", "TimeMode", typeof(CmsCommands));
        public static readonly RoutedUICommand SetCursor = Normevex.Core.Client.Display.DisplayCommands.SetCursor;
        public static readonly RoutedUICommand CenterCursor = Normevex.Core.Client.Display.DisplayCommands.CenterCursor;
        /// <summary>
        /// FullScreen through PinTrend are local commands. Their Text equals the field name, with
        /// no spaces or localisation, and a MenuItem bound to one uses that Text as its header when
        /// none is set.
        /// </summary>
        public static readonly RoutedUICommand FullScreen = new RoutedUICommand("FullScreen", "FullScreen", typeof(CmsCommands));
        public static readonly RoutedUICommand ResetPeakHold = new RoutedUICommand("ResetPeakHold", "ResetPeakHold", typeof(CmsCommands));
        public static readonly RoutedUICommand ClearPinnedPlots = new RoutedUICommand("ClearPinnedPlots", "ClearPinnedPlots", typeof(CmsCommands));
        public static readonly RoutedUICommand ClearLockedPlots = new RoutedUICommand("ClearLockedPlots", "ClearLockedPlots", typeof(CmsCommands));
        public static readonly RoutedUICommand PinTrend = new RoutedUICommand("PinTrend", "PinTrend", typeof(CmsCommands));
        public static readonly RoutedUICommand SelectPage = new RoutedUICommand("SelectPage", "SelectPage", typeof(CmsCommands));
        public static readonly RoutedUICommand SelectTypes = new RoutedUICommand("SelectTypes", "SelectTypes", typeof(CmsCommands));
        /// <summary>
        /// The save and export commands mix local objects with DisplayCommands aliases
        /// (SaveCSVData, BulkExportFiles, SaveAuditDataToExcel). Check which class a handler binds
        /// to before renaming or moving one.
        /// </summary>
        public static readonly RoutedUICommand SaveAdapterSettings = new RoutedUICommand("SaveAdapterSettings", "SaveAdapterSettings", typeof(CmsCommands));
        public static readonly RoutedUICommand SaveCSVData = Normevex.Core.Client.Display.DisplayCommands.SaveCSVData;
        public static readonly RoutedUICommand SaveReportData = new RoutedUICommand("SaveReportData", "SaveReportData", typeof(CmsCommands));
        public static readonly RoutedUICommand SaveExportData = new RoutedUICommand("SaveExportData", "SaveExportData", typeof(CmsCommands));
        public static readonly RoutedUICommand SaveAuditData = new RoutedUICommand("SaveAuditData", "SaveAuditData", typeof(CmsCommands));
        public static readonly RoutedUICommand OpenAudit = new RoutedUICommand("OpenAudit", "OpenAudit", typeof(CmsCommands));
        public static readonly RoutedUICommand BulkExportFiles = Normevex.Core.Client.Display.DisplayCommands.BulkExportFiles;
        public static readonly RoutedUICommand SaveAuditDataToExcel = Normevex.Core.Client.Display.DisplayCommands.SaveAuditDataToExcel;
        public static readonly RoutedUICommand GenerateReport = new RoutedUICommand("GenerateReport", "GenerateReport", typeof(CmsCommands));
        public static readonly RoutedUICommand CreateQuickView = new RoutedUICommand("CreateQuickView", "CreateQuickView", typeof(CmsCommands));
        public static readonly RoutedUICommand ExportQuickViews = new RoutedUICommand("ExportQuickViews", "ExportQuickViews", typeof(CmsCommands));
        public static readonly RoutedUICommand CreateBookmark = new RoutedUICommand("CreateBookmark", "CreateBookmark", typeof(CmsCommands));
        public static readonly RoutedUICommand Activate = new RoutedUICommand("Activate", "Activate", typeof(CmsCommands));
        public static readonly RoutedUICommand TestQuery = new RoutedUICommand("TestRemote", "TestRemote", typeof(CmsCommands));
        public static readonly RoutedUICommand CompareData = new RoutedUICommand("CompareData", "CompareData", typeof(CmsCommands));
        /// <summary>
        /// The reference commands are split: RenameReference, SetManualReferenceData and
        /// RevertManualReferenceData are DisplayCommands aliases, and the rest are owned here.
        /// </summary>
        public static readonly RoutedUICommand AddReference = new RoutedUICommand("AddReference", "AddReference", typeof(CmsCommands));
        public static readonly RoutedUICommand EditReference = new RoutedUICommand("EditReference", "EditReference", typeof(CmsCommands));
        public static readonly RoutedUICommand RenameReference = Normevex.Core.Client.Display.DisplayCommands.RenameReference;
        public static readonly RoutedUICommand DeleteReference = new RoutedUICommand("DeleteReference", "DeleteReference", typeof(CmsCommands));
        public static readonly RoutedUICommand RemoveReference = new RoutedUICommand("RemoveReference", "RemoveReference", typeof(CmsCommands));
        public static readonly RoutedUICommand SetManualReferenceData = Normevex.Core.Client.Display.DisplayCommands.SetManualReferenceData;
        public static readonly RoutedUICommand RevertManualReferenceData = Normevex.Core.Client.Display.DisplayCommands.RevertManualReferenceData;
        public static readonly RoutedUICommand OpenEditReference = new RoutedUICommand("OpenEditReference", "OpenEditReference", typeof(CmsCommands));
        public static readonly RoutedUICommand CloseEditReference = new RoutedUICommand("CloseEditReference", "CloseEditReference", typeof(CmsCommands));
        /// <summary>
        /// The slow-roll, waveform and gap reference commands, the overlay command and the axis
        /// commands are all local. As elsewhere, their Name and Text are the field's own name.
        /// </summary>
        public static readonly RoutedUICommand SetSlowRollReference = new RoutedUICommand("SetSlowRollReference", "SetSlowRollReference", typeof(CmsCommands));
        public static readonly RoutedUICommand SetWaveformReference = new RoutedUICommand("SetWaveformReference", "SetWaveformReference", typeof(CmsCommands));
        public static readonly RoutedUICommand SetGapReference = new RoutedUICommand("SetGapReference", "SetGapReference", typeof(CmsCommands));
        public static readonly RoutedUICommand SetInstantaneousOverlay = new RoutedUICommand("SetInstantaneousOverlay", "SetInstantaneousOverlay", typeof(CmsCommands));
        public static readonly RoutedUICommand SetReference = new RoutedUICommand("SetReference", "SetReference", typeof(CmsCommands));
        public static readonly RoutedUICommand SetPrimaryAxis = new RoutedUICommand("SetPrimaryAxis", "SetPrimaryAxis", typeof(CmsCommands));
        public static readonly RoutedUICommand SetSecondaryAxis = new RoutedUICommand("SetSecondaryAxis", "SetSecondaryAxis", typeof(CmsCommands));
    }  
}

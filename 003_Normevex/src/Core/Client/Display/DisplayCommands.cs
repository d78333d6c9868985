/*
 * Declares one shared RoutedUICommand instance per display action, grouped into regions for zoom,
 * references, custom events, cursor and overlay, navigation, audit, save and export, trending and
 * general actions. The commands carry no behaviour of their own. A view or service pairs each one
 * with a handler through a CommandBinding, and invoking the command routes it up the element tree
 * from its target until a binding for that same instance is found. Handlers match by object
 * identity, so every invoker and handler must use these static fields rather than new commands
 * with the same name.
 */
using System.Windows.Input;

namespace Normevex.Core.Client.Display
{
    /// <summary>
    /// Defines routed commands used by the display views.
    /// </summary>
    public static class DisplayCommands
    {
        #region ZoomInOutAndReset Commands

        /// <summary>
        /// Each constructor call passes the same string as display text and as name, so the Text a
        /// menu or button shows by default equals the name; the owner type ties every command here
        /// to this class.
        /// </summary>
        public static readonly RoutedUICommand ZoomIn3D = new RoutedUICommand("ZoomIn3D", "ZoomIn3D", typeof (DisplayCommands));

        public static readonly RoutedUICommand ZoomOut3D = new RoutedUICommand("ZoomOut3D", "ZoomOut3D",
                                                                               typeof (DisplayCommands));

        /// <summary>
        /// A routed command with no binding on the route from its target reports CanExecute as
        /// false, so controls wired to it stay disabled until some view supplies a handler.
        /// </summary>
        public static readonly RoutedUICommand Reset3DView = new RoutedUICommand("Reset3DView", "Reset3DView",
                                                                                 typeof (DisplayCommands));

        #endregion

        #region References Commands

        /// <summary>
        /// The reference commands are separate instances even where names look alike, such as
        /// DeleteReference and RemoveReference, so each needs its own binding; handling one does
        /// not enable the other.
        /// </summary>
        public static readonly RoutedUICommand AddReference = new RoutedUICommand("AddReference", "AddReference", typeof (DisplayCommands));

        public static readonly RoutedUICommand EditReference = new RoutedUICommand("EditReference", "EditReference", typeof(DisplayCommands));

        public static readonly RoutedUICommand RenameReference = new RoutedUICommand("RenameReference", "RenameReference", typeof(DisplayCommands));

        public static readonly RoutedUICommand DeleteReference = new RoutedUICommand("DeleteReference", "DeleteReference", typeof(DisplayCommands));

        public static readonly RoutedUICommand RemoveReference = new RoutedUICommand("RemoveReference", "RemoveReference", typeof(DisplayCommands));

        public static readonly RoutedUICommand SetManualReferenceData = new RoutedUICommand("SetManualReferenceData", "SetManualReferenceData", typeof(DisplayCommands));

        public static readonly RoutedUICommand RevertManualReferenceData = new RoutedUICommand("RevertManualReferenceData", "RevertManualReferenceData", typeof(DisplayCommands));

        public static readonly RoutedUICommand OpenEditReference = new RoutedUICommand("OpenEditReference", "OpenEditReference", typeof (DisplayCommands));

        public static readonly RoutedUICommand CloseEditReference = new RoutedUICommand("CloseEditReference", "CloseEditReference", typeof (DisplayCommands));
      
        /// <summary>
        /// The Set...Reference commands here are plain commands too; any data they need, such as
        /// which item to use, has to travel in the parameter passed to Execute.
        /// </summary>
        public static readonly RoutedUICommand SetSlowRollReference = new RoutedUICommand("SetSlowRollReference", "SetSlowRollReference", typeof(DisplayCommands));
        
        public static readonly RoutedUICommand SetWaveformReference = new RoutedUICommand("SetWaveformReference", "SetWaveformReference", typeof(DisplayCommands));

        public static readonly RoutedUICommand SetGapReference = new RoutedUICommand("SetGapReference", "SetGapReference", typeof(DisplayCommands));

        #endregion

        #region Custom Events

        /// <summary>
        /// The custom-event commands hold no event data; whatever a handler needs arrives through
        /// the Execute parameter or the routed event's source.
        /// </summary>
        public static readonly RoutedUICommand AddCustomEvent = new RoutedUICommand("AddCustomEvent", "AddCustomEvent", typeof(DisplayCommands));

        public static readonly RoutedUICommand DeleteCustomEvent = new RoutedUICommand("DeleteCustomEvent", "DeleteCustomEvent", typeof(DisplayCommands));

        public static readonly RoutedUICommand UpdateCustomEvent = new RoutedUICommand("UpdateCustomEvent", "UpdateCustomEvent", typeof(DisplayCommands));

        #endregion

        #region Cursor and Overlay 
        /// <summary>
        ///  Turn on, turn off overlay
        /// </summary>
        public static readonly RoutedUICommand SetInstantaneousOverlay = new RoutedUICommand("SetInstantaneousOverlay", "SetInstantaneousOverlay", typeof(DisplayCommands));

        /// <summary>
        ///  Disable the overlay, and move the cursor, without unselecting the overlay output.
        /// </summary>
        public static readonly RoutedUICommand SetCursor = new RoutedUICommand("SetCursor", "SetCursor", typeof(DisplayCommands));

        public static readonly RoutedUICommand CenterCursor = new RoutedUICommand("CenterCursor", "CenterCursor", typeof(DisplayCommands));
        #endregion

        /// <summary>
        /// SetReference lies outside the References region and is an instance distinct from
        /// SetSlowRollReference and the other reference setters there.
        /// </summary>
        public static readonly RoutedUICommand SetReference = new RoutedUICommand("SetReference", "SetReference", typeof(DisplayCommands));

        public static readonly RoutedUICommand Activate = new RoutedUICommand("Activate", "Activate", typeof(DisplayCommands));

        public static readonly RoutedUICommand SynchronizeZoomRanges = new RoutedUICommand("SynchronizeZoomRanges", "SynchronizeZoomRanges", typeof(DisplayCommands));

        public static readonly RoutedUICommand SetTimelineInfo = new RoutedUICommand("SetTimelineInfo", "SetTimelineInfo", typeof(DisplayCommands));

        public static readonly RoutedUICommand SetRange = new RoutedUICommand("SetRange", "SetRange", typeof(DisplayCommands));

        public static readonly RoutedUICommand TimeMode = new RoutedUICommand("TimeMode", "TimeMode", typeof(DisplayCommands));


        /// <summary>
        /// PreviousLocation and NextLocation share no state here; any history they walk belongs to
        /// whichever handler is bound.
        /// </summary>
        public static readonly RoutedUICommand PreviousLocation = new RoutedUICommand("PreviousLocation", "PreviousLocation", typeof(DisplayCommands));

        public static readonly RoutedUICommand NextLocation = new RoutedUICommand("NextLocation", "NextLocation", typeof(DisplayCommands));

        /// <summary>
        /// Because this is declared as a command rather than an event, a notification sent through
        /// it reaches only the handlers bound on the route from its target, not every listener.
        /// </summary>
        public static readonly RoutedUICommand RootLocationChanged = new RoutedUICommand("RootLocationChanged", "RootLocationChanged", typeof(DisplayCommands));

        public static readonly RoutedUICommand CreateQuickView = new RoutedUICommand("CreateQuickView", "CreateQuickView", typeof(DisplayCommands));

        public static readonly RoutedUICommand ExportQuickViews = new RoutedUICommand("ExportQuickViews", "ExportQuickViews", typeof (DisplayCommands));

        public static readonly RoutedUICommand CreateBookmark = new RoutedUICommand("CreateBookmark", "CreateBookmark", typeof (DisplayCommands));

        #region Audit Commands

        /// <summary>
        /// DataUpdated and AttributeUpdated are also commands, so they are raised and handled
        /// through bindings along the route in the same way as RootLocationChanged.
        /// </summary>
        public static readonly RoutedUICommand DataUpdated = new RoutedUICommand("DataUpdated", "DataUpdated", typeof (DisplayCommands));

        public static readonly RoutedUICommand AttributeUpdated = new RoutedUICommand("AttributeUpdated", "AttributeUpdated", typeof(DisplayCommands));

        public static readonly RoutedUICommand OpenAudit = new RoutedUICommand("OpenAudit", "OpenAudit", typeof(DisplayCommands));

        public static readonly RoutedUICommand SelectPage = new RoutedUICommand("SelectPage", "SelectPage", typeof(DisplayCommands));

        public static readonly RoutedUICommand SelectTypes = new RoutedUICommand("SelectTypes", "SelectTypes", typeof (DisplayCommands));

        #endregion

        #region Save and Export Commands

        /// <summary>
        /// Each save or export variant is its own instance, so a new format needs a new field here
        /// and a binding wherever it is handled.
        /// </summary>
        public static readonly RoutedUICommand SaveAdapterSettings = new RoutedUICommand("SaveAdapterSettings", "SaveAdapterSettings", typeof(DisplayCommands));

        public static readonly RoutedUICommand SaveCSVData = new RoutedUICommand("SaveCSVData", "SaveCSVData", typeof(DisplayCommands));

        public static readonly RoutedUICommand SaveReportData = new RoutedUICommand("SaveReportData", "SaveReportData", typeof(DisplayCommands));

        public static readonly RoutedUICommand SaveCMSData = new RoutedUICommand("SaveCMSData", "SaveCMSData", typeof(DisplayCommands));
        
        public static readonly RoutedUICommand SaveExportData = new RoutedUICommand("SaveExportData", "SaveExportData", typeof(DisplayCommands));
        
        public static readonly RoutedUICommand SaveAuditData = new RoutedUICommand("SaveAuditData", "SaveAuditData", typeof (DisplayCommands));
        
        public static readonly RoutedUICommand SaveAuditDataToExcel = new RoutedUICommand("SaveAuditDataToExcel", "SaveAuditDataToExcel", typeof(DisplayCommands));
        
        public static readonly RoutedUICommand BulkExportFiles = new RoutedUICommand("BulkExportFiles", "BulkExportFiles", typeof(DisplayCommands));

        #endregion
      
        #region Trending Commands

        /// <summary>
        /// All fields here are static readonly, so the instances are created once when the class
        /// initialises and cannot be replaced; bindings made at any time refer to the same objects.
        /// </summary>
        public static readonly RoutedUICommand UpdatePlots = new RoutedUICommand("UpdatePlots", "UpdatePlots",typeof(DisplayCommands));

        public static readonly RoutedUICommand ResetPeakHold = new RoutedUICommand("ResetPeakHold", "ResetPeakHold", typeof(DisplayCommands));

        public static readonly RoutedUICommand ClearPinnedPlots = new RoutedUICommand("ClearPinnedPlots", "ClearPinnedPlots", typeof(DisplayCommands));

        public static readonly RoutedUICommand ClearLockedPlots = new RoutedUICommand("ClearLockedPlots", "ClearLockedPlots", typeof(DisplayCommands));

        public static readonly RoutedUICommand PinTrend = new RoutedUICommand("PinTrend", "PinTrend", typeof(DisplayCommands));

        #endregion

        #region General Commands
        
        public static readonly RoutedUICommand FullScreen = new RoutedUICommand("FullScreen", "FullScreen", typeof (DisplayCommands));

        /// <summary>
        /// The field is TestQuery, but its text and name are "TestRemote", so any lookup by name or
        /// display of Text sees "TestRemote".
        /// </summary>
        public static readonly RoutedUICommand TestQuery = new RoutedUICommand("TestRemote", "TestRemote", typeof(DisplayCommands));

        public static readonly RoutedUICommand CompareData = new RoutedUICommand("CompareData", "CompareData", typeof(DisplayCommands));

        #endregion
    }
}

using System.Windows.Input;

namespace Normevex.Core.Client
{
    /// <summary>
    /// Routed commands shared by the core, the display library and both clients; handlers bind
    /// to these instances through UI.AddApplicationCommandBinding. Text and name equal the field
    /// name, except ClearNavigationItems, named ClearNavigationSelectedItems as in CmsCommands.
    /// </summary>
    public static class NormevexCommands
    {
        public static readonly RoutedUICommand ApplicationContextChanged = new RoutedUICommand("ApplicationContextChanged", "ApplicationContextChanged", typeof(NormevexCommands));
        public static readonly RoutedUICommand ApplicationViewChanged = new RoutedUICommand("ApplicationViewChanged", "ApplicationViewChanged", typeof(NormevexCommands));
        public static readonly RoutedUICommand BrowseFolder = new RoutedUICommand("BrowseFolder", "BrowseFolder", typeof(NormevexCommands));
        public static readonly RoutedUICommand CMSDatabaseArchived = new RoutedUICommand("CMSDatabaseArchived", "CMSDatabaseArchived", typeof(NormevexCommands));
        public static readonly RoutedUICommand ChangeXCFolder = new RoutedUICommand("ChangeXCFolder", "ChangeXCFolder", typeof(NormevexCommands));
        public static readonly RoutedUICommand CheckPinPlot = new RoutedUICommand("CheckPinPlot", "CheckPinPlot", typeof(NormevexCommands));
        public static readonly RoutedUICommand ClearNavigationItems = new RoutedUICommand("ClearNavigationSelectedItems", "ClearNavigationSelectedItems", typeof(NormevexCommands));
        public static readonly RoutedUICommand ClearTrackingElements = new RoutedUICommand("ClearTrackingElements", "ClearTrackingElements", typeof(NormevexCommands));
        public static readonly RoutedUICommand Configure = new RoutedUICommand("Configure", "Configure", typeof(NormevexCommands));
        public static readonly RoutedUICommand CopyBookmarkPath = new RoutedUICommand("CopyBookmarkPath", "CopyBookmarkPath", typeof(NormevexCommands));
        public static readonly RoutedUICommand CopyWithHeaders = new RoutedUICommand("CopyWithHeaders", "CopyWithHeaders", typeof(NormevexCommands));
        public static readonly RoutedUICommand CurrentCellItemChanged = new RoutedUICommand("CurrentCellItemChanged", "CurrentCellItemChanged", typeof(NormevexCommands));
        public static readonly RoutedUICommand CurrentGridChanged = new RoutedUICommand("CurrentGridChanged", "CurrentGridChanged", typeof(NormevexCommands));
        public static readonly RoutedUICommand DeleteLocationContext = new RoutedUICommand("DeleteLocationContext", "DeleteLocationContext", typeof(NormevexCommands));
        public static readonly RoutedUICommand ExtractDataFromRack = new RoutedUICommand("ExtractDataFromRack", "ExtractDataFromRack", typeof(NormevexCommands));
        public static readonly RoutedUICommand FreezePlot = new RoutedUICommand("FreezePlot", "FreezePlot", typeof(NormevexCommands));
        public static readonly RoutedUICommand ImportFileToAf = new RoutedUICommand("ImportFileToAf", "ImportFileToAf", typeof(NormevexCommands));
        public static readonly RoutedUICommand NavigateBookmarkTime = new RoutedUICommand("NavigateBookmarkTime", "NavigateBookmarkTime", typeof(NormevexCommands));
        public static readonly RoutedUICommand RegisterSearchElement = new RoutedUICommand("RegisterSearchElement", "RegisterSearchElement", typeof(NormevexCommands));
        public static readonly RoutedUICommand SelectAfDatabase = new RoutedUICommand("SelectAfDatabase", "SelectAfDatabase", typeof(NormevexCommands));
        public static readonly RoutedUICommand ShowHelp = new RoutedUICommand("ShowHelp", "ShowHelp", typeof(NormevexCommands));
        public static readonly RoutedUICommand ShowHelpEditor = new RoutedUICommand("ShowHelpEditor", "ShowHelpEditor", typeof(NormevexCommands));
        public static readonly RoutedUICommand StopService = new RoutedUICommand("StopService", "StopService", typeof(NormevexCommands));
    }
}

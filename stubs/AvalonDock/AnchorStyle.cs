// Stand-in for the AvalonDock docking library: only the members this project calls. Written from its callers.
namespace AvalonDock
{
    /// <summary>
    /// The side a docked pane is anchored to.
    /// </summary>
    public enum AnchorStyle
    {
        None = 0,
        Top = 1,
        Left = 2,
        Bottom = 4,
        Right = 8,
    }
}

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Window that shows one plot full screen; UI.GetShowWindow and UI.CloseDialog find it by this
    /// type.
    /// </summary>
    public interface IFullScreenPlotWindow
    {
    }
}

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Window that fills one monitor; the full-screen windows are shown and closed by this type.
    /// </summary>
    public interface IFullScreenWindow
    {
    }
}

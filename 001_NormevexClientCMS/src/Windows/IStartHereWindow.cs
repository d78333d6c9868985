namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Window shown at the start; UI.Show and UI.CloseDialog find it by this type.
    /// </summary>
    public interface IStartHereWindow
    {
    }
}

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Dialog that edits the bandpass configuration; UI.ShowDialog and UI.CloseDialog find it by
    /// this type.
    /// </summary>
    public interface IBandpassConfigWindow
    {
    }
}

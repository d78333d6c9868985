namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Dialog that sets the cursor time; UI.ShowDialog and UI.CloseDialog find it by this type.
    /// </summary>
    public interface ISetCursorTime
    {
    }
}

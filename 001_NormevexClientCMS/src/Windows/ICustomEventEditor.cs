namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Dialog that edits a custom event; registered with UI.RegisterDialog under this type.
    /// </summary>
    public interface ICustomEventEditor
    {
        /// <summary>
        /// True once the edit is confirmed.
        /// </summary>
        bool? DialogResult { get; }
    }
}

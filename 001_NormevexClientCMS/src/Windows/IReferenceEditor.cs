namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Dialog that edits reference data; registered with UI.RegisterDialog under this type.
    /// </summary>
    public interface IReferenceEditor
    {
    }
}

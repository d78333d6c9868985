namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Dialog that shows the audit data; UI.GetWindow and UI.CloseDialog find its window by this type.
    /// </summary>
    public interface IAuditViewer
    {
    }
}

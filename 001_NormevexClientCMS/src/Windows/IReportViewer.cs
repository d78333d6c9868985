namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Window that shows a report while it is written; UI.Show and UI.CloseDialog find it by this type.
    /// </summary>
    public interface IReportViewer
    {
    }
}

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A view model shown with progress; ProgressType is the resource key of its template.
    /// </summary>
    public interface IProgressViewModel
    {
        string ProgressType { get; }
    }
}

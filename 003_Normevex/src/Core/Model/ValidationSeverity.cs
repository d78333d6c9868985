namespace Normevex.Core.Model
{
    public enum ValidationSeverity
    {
        Error,
        Warning,
        Information
    }
}

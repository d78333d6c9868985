namespace Normevex.Core.Wcf
{
    /// <summary>
    /// A WCF service host owned by the container; disposing the container closes it.
    /// </summary>
    public interface IHostedService
    {
        bool IsRunning { get; set; }
    }
}

namespace Normevex.Core.Wcf
{
    /// <summary>
    /// Marks a WCF service hosted in this process, so the container holds one of each.
    /// </summary>
    public interface IHostedService
    {
    }
}

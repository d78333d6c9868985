namespace Normevex.Core.Wcf
{
    /// <summary>
    /// A client channel to a WCF service, started once the application is up.
    /// </summary>
    public interface IChannelWrapper
    {
        void Start();
    }
}

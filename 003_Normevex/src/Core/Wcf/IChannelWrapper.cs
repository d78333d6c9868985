namespace Normevex.Core.Wcf
{
    /// <summary>
    /// A client channel to a WCF service; Start opens it and begins its heartbeat.
    /// </summary>
    public interface IChannelWrapper
    {
        void Start();
    }
}

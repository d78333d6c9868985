namespace Normevex.Client.ViewModels
{
    /// <summary>
    /// Connection source or state shown by the client's UI.
    /// </summary>
    public enum ConnectionUIState
    {
        PISystem,
        Remote,
        File,
        Disconnected,
        Connecting
    }

}

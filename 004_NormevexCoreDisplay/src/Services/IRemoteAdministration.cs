using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Provides method interactions for local Administration of the remote server
    /// Relies on a bound client remotely connected through the browser
    /// </summary>
    public interface IRemoteAdministration
    {
        /// <summary>
        /// Tells whether the remote client is bound before it is asked for files.
        /// </summary>
        bool IsConnected();

        /// <summary>
        /// Returns the remote server's file listing.
        /// </summary>
        RemoteDatabaseResponse GetRemoteFiles();
    }
}

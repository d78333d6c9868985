/*
 * Checks the remote connection and fetches a RemoteDatabaseResponse of remote files.
 */
using System.ServiceModel;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    public interface IRemoteAdministration
    {
        bool IsConnected();

        RemoteDatabaseResponse GetRemoteFiles();
    }
}

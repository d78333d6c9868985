/*
 * Wraps a factory for the remote data server so that administrative calls never throw. Each method
 * asks the factory for the server; on any exception it logs the failure with the connection
 * instance number and returns a default.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;

namespace Normevex.CoreDisplay.Services
{
    public class RemoteAdminProxy : IRemoteAdministration
    {
        readonly IFactory<IRemoteDataServer> remoteDataServer;
        readonly long instanceId;

        public RemoteAdminProxy(IFactory<IRemoteDataServer> remoteDataServer, long instance)
        {
            this.remoteDataServer = remoteDataServer ?? throw new ArgumentNullException("remoteDataServer", "Did not provide remote data server");
            this.instanceId = instance;
        }

        public RemoteDatabaseResponse GetRemoteFiles()
        {
            // This default is returned when the call fails, so callers get an empty response
            // object rather than null or an exception.
            RemoteDatabaseResponse retVal = new RemoteDatabaseResponse();

            try
            {
                retVal = remoteDataServer.Get().GetRemoteFiles();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get remote files: " + instanceId);
            }

            return retVal;
        }

        public bool IsConnected()
        {
            bool retVal = false;

            try
            {
                // Connection is judged only by whether the factory hands back a non-null server,
                // and no call is made on that server.
                retVal = remoteDataServer.Get() != null;
            }
            catch (Exception ex)
            {
                ex.Log("Failed to test remote connection: " + instanceId);
            }

            return retVal;
        }
    }
}

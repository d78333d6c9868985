/*
 * Wraps a factory of remote data servers for administrative calls. Each method fetches a server
 * from the factory on every call, logs any exception with the instance id, and returns a default
 * result instead of letting the exception through.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Autofac;

namespace Normevex.Core.Service
{
	public class RemoteAdminProxy : IRemoteAdministration
	{
		protected IFactory<IRemoteDataServer> remoteDataServer;
		protected string databaseName;
		protected long instanceId;

		public RemoteAdminProxy(IFactory<IRemoteDataServer> remoteDataServer, long instance)
		{
			Normevex.Core.Extensions.PreconditionExtensions.Throws<NullReferenceException>(remoteDataServer.IsNull(), "Did not provide remote data server");

			// Create the client
			this.remoteDataServer = remoteDataServer;
			instanceId = instance;
		}

		#region IRemoteAdministration Implementation

		public RemoteDatabaseResponse GetRemoteFiles()
		{
			var output = new RemoteDatabaseResponse();

			try
			{
				// On any failure, output stays the freshly built empty response, so callers never
				// see an exception from this method.
				output = remoteDataServer.Get().GetRemoteFiles();
			}
			catch (Exception ex)
			{
				ex.Log("Failed to get remote files: " + instanceId);
			}

			return output;
		}

		public bool IsConnected()
		{
			bool output = false;

			try
			{
				var server = remoteDataServer.Get();
				// Connected only means the factory returned a non-null server; an exception from
				// Get is logged and gives false.
				output = server.IsNotNull();
			}
			catch (Exception e)
			{
				e.Log("Failed to test remote connection: " + instanceId);
			}

			return output;
		}

		#endregion

	}
}

/*
 * Hosts the inherited remote file-transfer proxy as a WCF service with one instance per client
 * session, concurrent calls allowed and fault details sent to clients.
 */
using Normevex.Core.Interfaces;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Normevex.Core.Service.Adapter
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = 2147483647)]
	public class LocalFileTransferServerProxy : RemoteFileTransferServerProxy
	{ }

}

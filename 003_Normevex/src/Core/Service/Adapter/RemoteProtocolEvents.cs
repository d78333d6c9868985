/*
 * Receives WCF duplex callbacks for remote protocol responses and re-raises each one as
 * HasProtocolResponseEvent on a background task, so the callback returns without waiting for
 * subscribers. Exceptions thrown by handlers are logged on that task and then passed to
 * Fault<Exception, InvalidOperationException>.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Normevex.Core.Service.Adapter
{
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
	public class RemoteProtocolEvents : IRemoteProtocolEvents, IClientEvents
	{
		public event Action<RemoteProtocolEventResponse> HasProtocolResponseEvent;

		public void RegisterEvents(IService repository)
		{
			repository.Register();
		}

		/// <summary>
		/// This callback object does not support heartbeat calls and throws for them.
		/// </summary>
		public void HeartBeat() => throw new NotSupportedException();

		public void HasProtocolResponse(RemoteProtocolEventResponse remoteResponse)
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					HasProtocolResponseEvent?.Invoke(remoteResponse);
				}
				catch (Exception e)
				{
					e.Log(StringExtensions.AppendBefore("Has Data Handler", "RemoteProtocolEvents.cs "));
					e.Fault<Exception, InvalidOperationException>();
				}
			});
		}
	}
}

using System;
using System.ServiceModel;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;

namespace Normevex.Core.Events
{
	/// <summary>
	/// WCF contract that collects device events, with acknowledgement callbacks.
	/// </summary>
	[KnownAssembly("Normevex.Core.Events.IEventCollectionService")]
	[ServiceContract(CallbackContract = typeof(IEventCollectionServiceEvents))]
	public interface IEventCollectionService:	IService
	{
		/// <summary>
		/// Takes no arguments and returns nothing.
		/// </summary>
		[OperationContract]
		void DefaultOperation();

		/// <summary>
		/// Disconnect from the device
		/// </summary>
		/// <param name="id"></param>
		/// <param name="clear_events">TRUE if can be used to clear the internal list</param>
		[OperationContract]
		void Disconnect( Guid id, bool clear_events );
	}

}

/*
 * Deletes every Record from the location and edit stores when the provider reports its database
 * closed, once Start has subscribed to that event.
 */
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;

namespace Normevex.CoreDisplay.Services
{
	public class StoreManagementService: IClientService
	{
		protected IStore locationStore;
		protected IStore editStore;
		protected IProviderEvents providerEvents;

		public StoreManagementService(IStore locationStore, IStore editStore, IProviderEvents providerEvents)
		{
			this.locationStore = locationStore;
			this.editStore = editStore;
			this.providerEvents = providerEvents;
		}//end

		public void Start()
		{
			providerEvents.DatabaseClosedEvent += providerEvents_DatabaseClosedEvent;
		}

		private void providerEvents_DatabaseClosedEvent()
		{
			try {

				// Each store is cleared in its own awaited transaction, location first; an
				// exception from either is logged and ends the cleanup.
				locationStore
					.BeginTransaction(s => 
					{
						s.DeleteMany<Core.Model.Record>(s.All<Core.Model.Record>(new Core.Model.Record()));
					})
					.Wait();

				editStore
					.BeginTransaction(s => 
					{
						s.DeleteMany<Core.Model.Record>(s.All<Core.Model.Record>(new Core.Model.Record()));
					})
					.Wait();
			}
			catch (Exception ex)
			{
				ex.Log("Failed to close stores");
			}
		}
	}
}

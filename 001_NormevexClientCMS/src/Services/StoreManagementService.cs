/*
 * Empties the location and edit stores whenever the provider reports that the database has closed.
 * Each store deletes all of its Record entries inside a transaction, and the handler waits for
 * both before returning. Start must be called before any of this happens, because it hooks the
 * close event.
 */
using System;
using System.Threading.Tasks;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
namespace Normevex.Client.CMS.Services
{
    public class StoreManagementService : IClientService
    {
        #region Fields

        private readonly IStore locationStore;
        private readonly IStore editStore; 
        private readonly IProviderEvents providerEvents;

        #endregion

        #region Constructors and Destructors

        public StoreManagementService(IStore locationStore, IStore editStore, IProviderEvents providerEvents)
        {
            this.locationStore = locationStore;
            this.editStore = editStore;
            this.providerEvents = providerEvents;
        }

        #endregion

        #region Public Methods and Operators

        public void Start()
        {
            this.providerEvents.DatabaseClosedEvent += this.DatabaseClosed;
        }

        #endregion

        #region Methods

        private void DatabaseClosed()
        {
            // close the stores on their created threads/tasks
            try
            {
                // Both transactions are started before waiting, so the two deletions can proceed
                // at the same time.
                var locationClose = this.locationStore.BeginTransaction(s => s.DeleteMany<Record>(s.All(new Record())));
                var eventClose = this.editStore.BeginTransaction(s => s.DeleteMany<Record>(s.All(new Record())));
                // Blocks the thread raising the close event until both stores finish; a failure in
                // either surfaces here as an exception.
                Task.WaitAll(locationClose, eventClose);
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so the close notification's raiser is
                // not interrupted.
                exception.Log("Failed to close stores");
            }
        }


        #endregion
    }
}

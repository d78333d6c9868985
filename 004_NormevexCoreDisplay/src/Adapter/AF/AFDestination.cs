/*
 * Wraps an ArchiveFolder AdapterDatabase as the destination given to AF collectors. The
 * constructor rejects null databases and any other database type.
 */
using System;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFDestination : IDestination, IClientService
    {
        #region Constructor
        public AFDestination(AdapterDatabase database)
        {
            // The null check comes first because the next condition reads DatabaseType.
            Normevex.Core.Extensions.PreconditionExtensions.Throws<NullReferenceException>(database.IsNull(), "Did not provide destination");
            Normevex.Core.Extensions.PreconditionExtensions.Throws<NullReferenceException>(database.DatabaseType != DatabaseType.ArchiveFolder, "Did not provide AF destination");

            this.database = database;
        }
        #endregion

        #region Properties

        public AdapterDatabase Destination
        {
            get { return database; }
            // The setter stores any value without the constructor's null and type checks.
            set { database = value; }
        }

        protected Normevex.Core.Domain.CMS.AdapterDatabase database;

        #endregion

        public void Start()
        {
        }
    }
}

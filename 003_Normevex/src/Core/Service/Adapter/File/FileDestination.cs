/*
 * Wraps an AdapterDatabase as an IDestination, checking it at construction and exposing it through
 * a read-write Destination property.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.IO;


namespace Normevex.Core.Service.Adapter.File 
{
    public class FileDestination : IDestination
    {
        protected AdapterDatabase database;

        public FileDestination(AdapterDatabase database)
        {
            // The null check must run first, because the next check reads database.DatabaseType.
            database.IsNull().Throws<NullReferenceException>("Did not provide destination");

            (database.DatabaseType != DatabaseType.CMSFILE).Throws<NullReferenceException>("Did not provide CMS File destination");

            this.database = database;
        }

        public AdapterDatabase Destination 
        {
            get { return database; }
            // The setter stores the value without the constructor's checks.
            set { database = value; }
        }
        public void Start()
        {
            
        }
    }
}

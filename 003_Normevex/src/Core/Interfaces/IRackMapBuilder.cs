/*
 * Builds rack maps for the DatabaseType reported by GetSupportedType. Connect opens a
 * RackMapConnection to a named server and database, optionally re-importing templates.
 * BuildRackMap reports success as a bool.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using Normevex.Core.Client;

namespace Normevex.Core.Interfaces
{
    public interface IRackMapBuilder
    {
        DatabaseType GetSupportedType();

        bool BuildRackMap( IProvider provider, ITagResolver resolver, ICollector rackInfo, IList<Record> configRecords, string rackVersion, bool rebuild );

        RackMapConnection Connect(string serverName, string databaseName, IProvider provider, IStore templateStore, bool reImportTemplates );

    }
}

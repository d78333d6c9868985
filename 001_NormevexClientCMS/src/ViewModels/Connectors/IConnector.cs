/*
 * Declares connecting to a database from server, database, domain, user and connection-string
 * details, and checking provider commit savings.
 */
using System;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels.Connectors
{
    public interface IConnector
    {
        Database TryConnectToDatabase(String server, string databaseName, String domainName, string userName, string connectionString, DatabaseType type);

        bool CheckProviderCommitSavings(bool prompt);
    }
}

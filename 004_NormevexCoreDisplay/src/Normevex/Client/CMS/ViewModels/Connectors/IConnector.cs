/*
 * Declares connecting to a database from server, database, domain, user and connection string. It
 * also declares per-type connectors that prompt for, recognise, remove and close connections and
 * check commit saving, with an optional prompt.
 */
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels.Connectors
{
    public interface IConnector
    {
        Database TryConnectToDatabase(string server, string databaseName, string domainName, string userName, string connectionString, DatabaseType type);
        bool CheckProviderCommitSavings(bool prompt);
    }

    public interface IConnectorType
    {
        void RemoveConnection(Database dbToDelete);
        bool IsConnectionType(Database dbType);
        Database PromptConnection(Database dbPrompt, bool forcePrompt);
        bool CheckCommitSaving(bool prompt);
        void Close();
    }
}

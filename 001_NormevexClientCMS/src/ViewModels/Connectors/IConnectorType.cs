/*
 * Declares a connection kind that can prompt for, remove and recognize a Database, check commit
 * saving, and close.
 */
using System.Diagnostics.CodeAnalysis;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels.Connectors
{
    public interface IConnectorType
    {
        Database PromptConnection(Database dbPrompt, bool forcePrompt);

        void RemoveConnection(Database dbToDelete);

        bool IsConnectionType(Database dbType);

        bool CheckCommitSaving(bool prompt);

        void Close();
    }
}

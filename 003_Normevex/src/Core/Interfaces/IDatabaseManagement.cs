/*
 * Declares store management: reset to a default or empty store, send a Stream in, optionally
 * migrating configuration, and retrieve all or a branch.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    public interface IDatabaseManagement 
    {
        bool IsConfigNewerRevision {get;}
        void InitializeToDefaultStore();
        void InitializeToEmptyStore();
        void Send(Stream stream);
        void Send(Stream stream, bool migrateConfiguration);
        Stream Retrieve();
        Stream RetrieveBranch(Guid rootId);
        event Action NewDatabase;
    }
}

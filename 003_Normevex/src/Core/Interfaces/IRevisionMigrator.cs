/*
 * A disposable client service whose event reports that a database backup was applied for a Stores
 * value.
 */
using System;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IRevisionMigrator : IClientService , IDisposable
    {
        event Action<Stores> DatabaseBackupApplied;
    }
}

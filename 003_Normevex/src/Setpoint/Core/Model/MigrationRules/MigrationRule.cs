using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Model;

namespace Setpoint.Core.Model.MigrationRules
{
    /// <summary>
    /// Rules are applied in ascending ApplyOrder; each reads the backup and defaults and fills the
    /// add, update and delete lists.
    /// </summary>
    public abstract class MigrationRule
    {
        /// <summary>
        /// Current software version.
        /// </summary>
        private readonly SoftwareVersion softwareVersion = new SoftwareVersion();

        /// <summary>
        /// Gets the software version that this migration rule applies to.
        /// </summary>
        public FileRevision Version => softwareVersion.Value;

        /// <summary>
        /// Gets the order of how the rules should be applied.
        /// </summary>
        public abstract int ApplyOrder { get; }

        /// <summary>
        /// Applies the rule on top of configuration in the database.
        /// </summary>
        public abstract bool Apply(
            Dictionary<Guid, Record> backupCache,
            IList<Record> defaultRecords,
            IList<Record> addRecords,
            IList<Record> updatedBackupRecords,
            IList<Record> deleteRecords);
    }
}

/*
 * Holds connection flags, a database version and a database typed as object, so users must cast
 * it; no logic.
 */
namespace Normevex.Core.Interfaces
{
    using Normevex.Core.Domain;

    public class RackMapConnection
    {
        public RackMapConnection()
        {
        }

        public object Database { get; set; }

        public bool IsInitialized { get; set; }

        public bool AreUnitsImported { get; set; }

        public bool RebuildFromImport { get; set; }

        public int DatabaseVersion { get; set; }
    }
}

/*
 * Declares upgrade lookups that return string pairs, one by type and part number and one as a
 * dictionary per type, plus a Stream read by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Normevex.Core.CommunicationDevice;

namespace Normevex.Core.Interfaces
{
    public interface IAvailableRevision
    {
        Tuple<string, string> GetAvailable(UpgradeTypes type, string part_number);
        Dictionary<string, Tuple<string, string>> GetAvailableUpgrades(UpgradeTypes upgradeType);
        Stream GetFile(string path);
    }
}

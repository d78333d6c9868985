/*
 * Firmware update contract. LoadAvailableFirmware takes records, and Go applies module updates of
 * an UpgradeType with optional progress. Go takes cancel by ref, so it reads the caller's own
 * variable rather than a copy.
 */
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Model;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface IFirmwareUpdater
    {
        void Cancel();
        int Count();
        bool Go( ref bool cancel, List<ModuleInformation> updates, UpgradeTypes upgradeType, IProgress progress = null, bool bSilent = false, string szProgressMessage ="" );
        UpgradeTypes UpgradeType { get; set; }
        void LoadAvailableFirmware( IList<Record> items );
        string GetRevisions( UpgradeTypes type );

    }
}

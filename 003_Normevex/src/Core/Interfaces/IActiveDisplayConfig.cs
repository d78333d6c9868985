/*
 * Declares a configuration holder that exposes trains, racks, slots, channels, measurements,
 * modules and relays as settable ObservableCollections. It looks up records, channels and asset
 * paths by Guid, has a ConfigurationLoaded event and flag, and takes new data through UpdateData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Events;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IActiveDisplayConfig
    {
        string GetAssetPath(Guid sourceId);
        event Action ConfigurationLoaded;
        /// <summary>
        /// The collections are settable; replacing one raises no CollectionChanged on the old
        /// instance, so observers of the old one see nothing.
        /// </summary>
        ObservableCollection<Record> Trains { get; set; }
        ObservableCollection<Record> Racks { get; set; }
        ObservableCollection<Slot> Slots { get; set; }
        ObservableCollection<Channel> Channels { get; set; }
        ObservableCollection<Measurement> Measurements { get; set; }
        ObservableCollection<Module> Modules { get; set; }
        ObservableCollection<Relay> Relays { get; set; }
        bool IsConfigurationLoaded { get; set; }
        Channel GetCorrespondingChannel(Guid source);
        Record GetRecord(Guid id);
        void UpdateData(IEnumerable<Data> data_set);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// An adapter device together with its attribute records. The view shares the device Id, and
    /// the indexer reads and writes an attribute value by its key.
    /// </summary>
    [Composite, ProtoContract]
    public class AdapterDeviceRecordView : Record
    {
        #region Query
        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<AdapterDeviceRecordView>(this, typeof(AdapterDevice), All, view => new List<Record> { view.Device }.Append<Record>(view.DeviceAttributes), ConvertFrom);
        }

        /// <summary>
        /// One view per device, holding the attributes whose ParentId is the device Id.
        /// </summary>
        IEnumerable<AdapterDeviceRecordView> All(SubSonic.Repository.IRepository repo)
        {
            var attributes = repo.All<AssetAttribute>().ToList().ToLookup(a => a.ParentId.RawGuid);
            return repo.All<AdapterDevice>().ToList()
                .Select(device => new AdapterDeviceRecordView { Id = device.Id, Device = device, DeviceAttributes = attributes[device.Id].ToList() })
                .ToList();
        }

        /// <summary>
        /// No stored device gives no view (the repository asks for an empty Id when it builds the
        /// store's tables).
        /// </summary>
        static AdapterDeviceRecordView ConvertFrom(SubSonic.Repository.IRepository repo, Record rec)
        {
            var device = rec as AdapterDevice;
            if (device == null)
            {
                return null;
            }

            var attributes = repo.All<AssetAttribute>().ToList().Where(a => a.ParentId.RawGuid == device.Id).ToList();
            return new AdapterDeviceRecordView { Id = device.Id, Device = device, DeviceAttributes = attributes };
        }
        #endregion

        AdapterDevice device;
        IList<AssetAttribute> deviceAttributes = new List<AssetAttribute>();

        public AdapterDeviceRecordView()
        {
            DeviceStatuses = new Client.ManualObservableCollection<RackComponentStatus>();
        }

        [ProtoMember(1)]
        public AdapterDevice Device
        {
            get { return device; }
            set { Set(ref device, value); }
        }

        [ProtoMember(2)]
        public IList<AssetAttribute> DeviceAttributes
        {
            get { return deviceAttributes; }
            set { Set(ref deviceAttributes, value ?? new List<AssetAttribute>()); }
        }

        /// <summary>
        /// The value of the attribute with that key; null when the device has no such attribute.
        /// Setting a key the device lacks throws.
        /// </summary>
        public object this[string key]
        {
            get { return DeviceAttributes.FirstOrDefault(a => a.Key == key)?.GetValue(); }
            set
            {
                DeviceAttributes.First(a => a.Key == key).SetValue(value);
                Notify("Item[]");
            }
        }

        /// <summary>
        /// The states of the device's collector components, as last reported.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Client.ManualObservableCollection<RackComponentStatus> DeviceStatuses { get; set; }
    }
}

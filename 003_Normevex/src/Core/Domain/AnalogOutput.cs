/*
 * Defines an analog output record that belongs to a module. It carries a zero-based number and is
 * linked to a measurement by id. The record is serialized through both data contracts and protobuf
 * with fixed field numbers, while the resolved Measurement and Parent objects are left out. After
 * a Channel is created, each output in that module whose measurement does not resolve is paired
 * with a channel by number, given that channel's primary measurement id, and then saved in one
 * batch. Its single validation flags an output whose measurement id matches no stored Measurement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using Normevex.Core.Extensions;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    [Aggregate]
    public class AnalogOutput : Record, INavigable, IChild3
    {
        /// <summary>
        /// Stays empty until a measurement is linked; ResolveDefaultMeasurements fills it from a
        /// channel's primary measurement.
        /// </summary>
        private Guid measurementId = Guid.Empty;
        private Guid moduleId = Guid.Empty;
        private bool two_mAClamp = false;
        /// <summary>
        /// Zero-based; NumberUI and RelativeId present it one-based.
        /// </summary>
        private int number;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AnalogOutput>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid MeasurementId
        {
            get { return measurementId; }
            set { Set(ref measurementId, value, "MeasurementId"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public bool Two_mAClamp
        {
            get { return two_mAClamp; }
            set { Set(ref two_mAClamp, value, "Two_mAClamp"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public int Number
        {
            get { return number; }
            set { Set(ref number, value, "Number"); }
        }


        /// <summary>
        /// One-based view over Number that is never serialized: Number 0 reads as 1, and assigning
        /// 3 stores 2.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public int NumberUI
        {
            get { return this.Number + 1; }
            set { this.Number = value - 1; }
        }

        [DataMember]
        [ProtoMember(4)]
        public Guid ModuleId
        {
            get { return moduleId; }
            set { Set(ref moduleId, value, "ModuleId"); }
        }

        /// <summary>
        /// Resolved from MeasurementId through the Value attribute; the setter discards
        /// assignments, so relink by changing MeasurementId.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "MeasurementId")]
        public Measurement Measurement
        {
            get { return this.ResolveFromAttribute<Measurement>(() => this.Measurement, "Measurement"); }
            set { }
        }

        /// <summary>
        /// Resolved from ModuleId the same way; assigning it has no effect.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "ModuleId")]
        public Module Parent
        {
            get { return this.ResolveFromAttribute<Module>(() => this.Parent, "Parent"); }
            set { }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId
        {
            // Number 2 gives "AO3".
            get { return "AO" + (this.Number + 1).ToString(); }
        }

        /// <summary>
        /// Returns the linked measurement, not the Module that Parent resolves.
        /// </summary>
        public Record GetParent()
        {
            return this.Measurement;
        }

        /// <summary>
        /// Runs after a Channel is created; a null channel is ignored.
        /// </summary>
        [Callback("AfterCreate", Against = typeof(Channel))]
        public void LinkAnalogOutputAfterChannelCreate(Channel channel)
        {
            if (channel != null)
            {
                ResolveDefaultMeasurements(channel, channel.ModuleId);
            }
        }

        /// <summary>
        /// Only outputs in the same module whose Measurement resolves to null are relinked; already
        /// linked outputs are never touched.
        /// </summary>
        static void ResolveDefaultMeasurements(Record record, Guid moduleId)
        {
            var analogOutputsInModule = record.Store.All(new AnalogOutput()).Where(a => a.ModuleId == moduleId).ToList();
            var analogOutputsWithoutMeasurement = new List<AnalogOutput>();
            foreach (var analogOutput in analogOutputsInModule)
            {
                if (analogOutput.Measurement.IsNull()) // We found analog outputs without a Measurement, we are going to try to set one up, we find Measurements that were added when we created the Channel
                {
                    analogOutputsWithoutMeasurement.Add(analogOutput);
                }
            }
            // When nothing needs linking, the channel query and the store update are both skipped.
            if (analogOutputsWithoutMeasurement.Count > 0)
            {
                var channelsInModule = record.Store.All(new Channel()).Where(c => c.ModuleId == moduleId).ToList();
                // Max throws InvalidOperationException if no stored channel has this module id.
                var maxChannel = channelsInModule.Max(c => c.Number); //Max Channel Number
                // Example with channels numbered 0 to 3: output 2 takes channel 2's primary
                // measurement, and output 5 (above 3) takes channel 0's.
                for (var i = 0; i < analogOutputsWithoutMeasurement.Count; i++) //Iterate over Analog Outputs with no Measurement assigned
                {
                    var analogOutput = analogOutputsWithoutMeasurement[i];
                    // First throws if the channel has no primary measurement. An output with no
                    // matching channel, for example one numbered below the highest channel whose
                    // channel number is absent, is left unlinked.
                    var matchingChannel = channelsInModule.FirstOrDefault(c => c.Number == analogOutput.Number || (analogOutput.Number > maxChannel && c.Number == 0));
                    if (matchingChannel == null)
                        continue;
                    analogOutput.MeasurementId = matchingChannel.MeasurementsConfig.
                                                 First(m => m.IsPrimary).Id;
                }
                Log.AtDebug("Analog Output Updating to existing measurement");
                // Every collected output is passed, including any left unlinked by the continue
                // above.
                record.Store.UpdateMany(analogOutputsWithoutMeasurement);
            }
        }

        /// <summary>
        /// The advisory carries an empty reason when the measurement exists, and the translated
        /// message otherwise.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            return new List<Func<IStore, Advisory>>
            {
                store =>
                    {
                        var reason = string.Empty;

                        if (store.All(new Measurement()).FirstOrDefault(meas => meas.Id == this.measurementId).IsNull())
                            reason = StringExtensions.Translate("AnalogOutputAssociationMissingMeasurement");

                        return new Advisory(this.Id, "MeasurementId", reason, "AnalogOutputAssociation", typeof(AnalogOutput));
                    }
            };
        }
    }
}

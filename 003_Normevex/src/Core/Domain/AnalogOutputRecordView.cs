/*
 * Pairs an analog output with the module it belongs to, so both can be edited and searched as one
 * record. The query joins every AnalogOutput to its Module by ModuleId, and ConvertFrom rebuilds
 * one view from a single stored AnalogOutput. AvailableMeasurements lists the module's
 * measurements, leaving out the hidden one and monitor-template instantiations. It supplies both
 * the measurement name added to the search text and the check applied in SafeMeasurementId's
 * setter.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
    [Composite]
    [ProtoContract]
    public class AnalogOutputRecordView : Record
    {
        AnalogOutput analogOut;
        [DataMember, ProtoMember(1)]
        public AnalogOutput AnalogOutput { get { return analogOut; } set { Set(ref analogOut, value); } }

        Module module;
        [DataMember, ProtoMember(5)]
        public Module Module { get { return module; } set { Set(ref module, value); } }

        [IgnoreDataMember]
        public IEnumerable<MeasurementRecordView> AvailableMeasurements
        {
            get
            {
                // The getter passes the key "AvailableMeasurements" to Resolve and the setter
                // passes the same key to Cache, so a rename must change both strings together.
                return this.Resolve(() => Store.All(new MeasurementRecordView())
                .Where(m => m.Module.Id == Module.Id && m.Measurement.Index != Measurement.HiddenMeasurement).RemoveNotIsMonitorTemplateInstantiations(), "AvailableMeasurements");
            }
            set
            {
                Cache(value, "AvailableMeasurements");
            }
        }
        public override string ToSearchString(string criteria)
        {
            string csMeas = string.Empty;
            if (AvailableMeasurements.IsNotNull() && AvailableMeasurements.Any())
            {
                // No measurement part is added if no available measurement matches the current
                // measurement Id.
                MeasurementRecordView avail = AvailableMeasurements.FirstOrDefault(m => m.Id == SafeMeasurementId);
                if (avail != null)
                    csMeas += avail.NamePath;
            }
            // The base text and the measurement path are joined by a space, which is there even
            // when no path is found; for example, "AO1" with path "Mod/Ch/Meas" gives "AO1
            // Mod/Ch/Meas".
            return base.ToSearchString(criteria) + " " + csMeas;
        }
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid SafeMeasurementId
        {
            get { return this.AnalogOutput.MeasurementId; }
            set
            {
                // An Id that is not among the available measurements is dropped without a
                // notification, so a binding cannot point this output at another module's
                // measurement or at the hidden one.
                if (this.AvailableMeasurements.Any(m => m.Id == value))
                {
                    this.AnalogOutput.MeasurementId = value;
                    Notify("SafeMeasurementId");
                }
            }

        }

        public override IList<Record> GetItems()
        {
            // The order is the view itself, then its AnalogOutput, then its Module.
            return new List<Record> { this }.Append(this.AnalogOutput).Append(this.Module);
        }

        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<AnalogOutputRecordView>(this, typeof(AnalogOutput), All,
                view => new List<Record> { view.AnalogOutput, view.Module }, ConvertFrom);
        }

        private IEnumerable<AnalogOutputRecordView> All(IRepository repo)
        {
            var analogOutParents = repo.All<AnalogOutput>();
            var moduleParents = repo.All<Module>();
            // This is an inner join, so an analog output whose ModuleId matches no module does not
            // appear in the result.
            var join = analogOutParents.Join(moduleParents, a => a.ModuleId, mod => mod.Id,
                (a, mod) => new { AnalogOutput = a, M = mod }).ToList();

            return join.Select(v => new AnalogOutputRecordView { Module = v.M, AnalogOutput = v.AnalogOutput }).ToList();
        }
        private static AnalogOutputRecordView ConvertFrom(IRepository repo, Record rec)
        {
            var ao = rec as AnalogOutput;
            // First throws when no module has the output's ModuleId, so every converted output
            // must belong to a stored module.
            return repo.All<Module>().Where(mod => ao.ModuleId == mod.Id).Select(mod => new AnalogOutputRecordView { Module = mod, AnalogOutput = ao }).First();
        }
    }
}

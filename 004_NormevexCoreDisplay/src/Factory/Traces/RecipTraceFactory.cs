using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Factory.Traces
{
    /// <summary>
    ///     Recip Trace Factory
    /// </summary>
    public abstract class RecipTraceFactory : ITraceFactory
    {
        /// <summary>
        ///     Default Constructor.
        /// </summary>
        protected RecipTraceFactory(bool canCreateWaveformTraces = false)
        {
            // Set once by each subclass; when true, CreateTraces builds traces even for a throw
            // whose cylinders report no head or crank channel.
            this.canCreateWaveformTraces = canCreateWaveformTraces;
        }

        /// <summary>
        /// Creates the traces.
        /// </summary>
        /// <param name="recipThrow">The recip throw.</param>
        /// <param name="xScaleType">Type of the x scale.</param>
        /// <returns></returns>
        public IEnumerable<Trace> CreateTraces(Location recipThrow, ScaleType xScaleType)
        {
            var ts = new List<Trace>();
            // Gas force and inertial load factories pass false, so for them the throw must have at
            // least one cylinder with a non-empty head or crank channel id.
            if (canCreateWaveformTraces || recipThrow.HasCylinderPressure())
                ts.Append(Create(recipThrow, xScaleType));

            return ts;
        }

        /// <summary>
        /// Creates the trace.
        /// </summary>
        /// <param name="sourceDataId">The source data identifier.</param>
        /// <param name="containerId">The container identifier.</param>
        /// <param name="source">The source.</param>
        /// <param name="nameId">The name identifier.</param>
        /// <param name="relationships">The relationships.</param>
        /// <param name="unitId">The unit identifier.</param>
        /// <param name="xScaleType">Type of the x scale.</param>
        /// <returns></returns>
        public Trace CreateTrace(Guid sourceDataId, Guid containerId, Location source, string nameId,
            List<Relationship> relationships, Guid unitId, ScaleType xScaleType)
        {
            // The id is made here, before the trace, so every relationship can point back at it as
            // its parent.
            var traceId = Guid.NewGuid();
            //modify the relationships to use the newly created guid for the trace.
            relationships.ForEach(delegate(Relationship r) { r.ParentId = traceId; });
            // ContainerId is set to whatever the caller passes; every caller in these factories
            // passes Guid.Empty. Subclasses may override SubUnit, Scale, UnitId or XScaleTypeId
            // after this returns.
            var t = new Trace
                    {
                        Id = traceId,
                        ContainerId = containerId,
                        TraceTitle = source.NameAndPath,
                        Description = nameId,
                        PointId = sourceDataId,
                        NameId = nameId,
                        Relationships = relationships,
                        Active = true,
                        UnitId = unitId,
                        SubUnitId = 0, // Default to Engineering Unit
                        YPath = "Double",
                        SupportsNoData = false,
                        IsReversed = false,
                        XScaleTypeId = xScaleType.Id,
                        XPath = "TimeOffset",
                        IsTraceTitleHidden = true
                    };
            return t;
        }

        /// <summary>
        /// Resolved again on every read; gas force and inertial load read it several times for the
        /// unit and the scale.
        /// </summary>
        protected ScaleType Force
        {
            get { return ScaleType.Resolve(ScaleType.CrankAngleForceId); }
        }

        /// <summary>
        /// Called only from CreateTraces, after the cylinder pressure check has passed or been
        /// skipped.
        /// </summary>
        protected abstract IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType);

        private readonly bool canCreateWaveformTraces;
    }
}

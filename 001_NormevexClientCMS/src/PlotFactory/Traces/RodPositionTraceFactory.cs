using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    /// <summary>
    ///     Base class for rod position trace factories
    /// </summary>
    public abstract class RodPositionTraceFactory : OrbitTraceFactory
    {
        #region Construction
        /// <summary>
        ///     Creates a RodPositionTraceFactory
        /// </summary>
        /// <param name="provider">A provider</param>
        /// <param name="traceType">
        /// Indicates the type of trace you can produce with Create.
        /// If this is Orbit you need to give two axis attribute names.
        /// If it is X or Y you only need a single axis attribute names
        /// 
        /// You can further refine what attribute to use for horizontal or
        /// vertical axis through the xAttributeName and yAttributeName
        /// parameters. If these are empty a default guess will be made.
        /// </param>
        /// <param name="xPath"></param>
        /// <param name="yPath"></param>
        /// <param name="supportsNoData">Does this type of plot support no data?</param>
        /// <param name="nameId">The name of the plot type</param>
        /// <param name="plotType">The plot type</param>
        protected RodPositionTraceFactory(IProvider provider, OrbitTraceTypes traceType, string xPath, string yPath,
            bool supportsNoData, string nameId, PlotTypes plotType)
            : base(provider, traceType, xPath, yPath, supportsNoData, nameId)
        {
            // Only the scalar and orbit rod position plot types are accepted. GetScaleType depends
            // on this check and throws for any other type.
            if (!SupportedPlotTypes.Contains(plotType))
                throw new ArgumentException($"Plot type '{plotType}' is not supported by this factory", nameof(plotType));
            this.plotType = plotType;
        }
        #endregion

        #region ontverp

        /// <summary>
        /// Always passes true for useSyncWaveform to the base, whatever the caller passes. Every
        /// rod position trace is given a percent sub-unit.
        /// </summary>
        public override Trace Create(PlotTypes plotTypes, Location asset, Location point1, Location point2, Func<IEnumerable<Relationship>> getUserEventRelationships = null,
            TimeSources source = TimeSources.None, bool useSyncWaveform = true, ScaleType scaleType = null)
        {
            var trace = base.Create(plotTypes, asset, point1, point2, getUserEventRelationships, source, true);

            trace.SubUnit = SubUnits.Percent;
            return trace;
        }

        #endregion

        #region OrbitTraceFactory

        protected override ScaleType GetScaleType(ScaleType scaleType)
        {
            switch (plotType)
            {
                // Scalar traces use the crank-angle position scale and orbits use the rod-position
                // scale. The scaleType argument is not used.
                case PlotTypes.RodPositionScalar:
                    return ScaleType.Resolve(ScaleType.RecipCrankAnglePositionId);

                case PlotTypes.RodPositionOrbit:
                    return ScaleType.Resolve(ScaleType.RecipRodPosPositionId);

                default:
                    throw new NotSupportedException();

            }
        }

        /// <summary>
        /// When the first sensor's Orientation attribute, read at server time, equals 90, the pair
        /// is swapped so that the second sensor comes first. Any other value keeps the given order.
        /// </summary>
        protected override Tuple<Location, Location> GetYX(Location point1, Location point2)
        {
            var orientation = (float)AssetProvider.GetAttributeValue(point1.AssetId, "Orientation", AssetProvider.GetServerTime());
            if (orientation == 90.0)
            {
                return Tuple.Create(point2, point1);
            }
            return Tuple.Create(point1, point2);
        }

        /// <summary>
        /// Each relationship gets a new id, so calling this twice for the same asset yields two
        /// distinct relationships.
        /// </summary>
        Relationship CreateAssetRelationship(Guid assetId, string relationshipName)
        {
            return new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = assetId,
                TypeId = DataReference.HasAsset,
                Order = 0,
                RelationshipType = RelationshipTypes.Asset,
                Name = relationshipName,
                ChildSource = ""
            };
        }

        /// <summary>
        /// The throw is taken as the cylinder's parent. Throw and Cylinder are always added. Sensor
        /// relationships then follow the trace type: both axes for Orbit, Horizontal for X,
        /// Vertical for Y.
        /// </summary>
        protected override List<Relationship> ExtendRelationships(in Guid<IAsset> asset, Guid x, Guid y)
        {
            var res = new List<Relationship>();

            var parent = AssetProvider.GetParent(asset);
            res.Add(CreateAssetRelationship(parent, "Throw"));
            res.Add(CreateAssetRelationship(asset, "Cylinder"));

            switch (TraceType)
            {
                case OrbitTraceTypes.Orbit:
                    res.Add(CreateAssetRelationship(x, "Horizontal"));
                    res.Add(CreateAssetRelationship(y, "Vertical"));
                    break;

                case OrbitTraceTypes.X:
                    res.Add(CreateAssetRelationship(x, "Horizontal"));
                    break;

                case OrbitTraceTypes.Y:
                    res.Add(CreateAssetRelationship(y, "Vertical"));

                    break;

                // An unknown trace type is logged, and the throw and cylinder relationships are
                // still returned.
                default:
                    Core.Log.AtError("Unknown OrbitTraceType {0}; ignoring", TraceType.ToString());
                    break;
            }

            return res;
        }


        #endregion

        #region Fields

        /// <summary>
        /// Shared by all instances and checked by the constructor.
        /// </summary>
        private static readonly PlotTypes[] SupportedPlotTypes = { PlotTypes.RodPositionScalar, PlotTypes.RodPositionOrbit };

        // ReSharper disable once InconsistentNaming
        private readonly PlotTypes plotType;
        #endregion
    }
}

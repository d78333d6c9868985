/*
 * Defines trace factories for reciprocating-compressor rod position, rod load and orbit timebase
 * plots. The abstract rod position factory fills in the hooks of OrbitTraceFactory: it picks the
 * scale type from the plot type, orders the axes by cylinder orientation, and links each trace to
 * its throw, cylinder and channel assets. The concrete subclasses fix the path names, converters
 * and x scale. RodPositionScalarTracesFactory holds an X and a Y scalar factory and walks a
 * throw's cylinders to build traces for the channels that are selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Model;
using StringExtensions = Normevex.Core.Extensions.StringExtensions;

namespace Normevex.CoreDisplay.Factory.Traces {
    public abstract class RodPositionTraceFactory : OrbitTraceFactory {
        /// <summary>
        /// The constructor checks against this list, so GetScaleType only ever sees these two plot
        /// types.
        /// </summary>
        private static readonly PlotTypes[] SupportedPlotTypes = new[] {
            PlotTypes.PosRodCrank,
            PlotTypes.PosRodXhd
        };

        /// <summary>
        /// Fixed at construction; it, not the plotTypes argument of Create, decides the scale type.
        /// </summary>
        private readonly PlotTypes plotType;

        protected RodPositionTraceFactory(IProvider provider,
            OrbitTraceTypes traceType,
            string xPath,
            string yPath,
            bool supportsNoData,
            string nameId,
            PlotTypes plotType)
            : base(provider, traceType, xPath, yPath, supportsNoData, nameId) {
            // This check runs after the base constructor, so an unsupported plot type fails only
            // once the base class has been built.
            if (!SupportedPlotTypes.Contains(plotType)) {
                throw new ArgumentException(String.Format("Plot type '{0}' is not supported by this factory", plotType), "plotType");
            }

            this.plotType = plotType;
        }

        public override Trace Create(PlotTypes plotTypes,
            Location asset,
            Location point1,
            Location point2,
            Func<IEnumerable<Relationship>> getUserEventRelationships = null,
            TimeSources source = TimeSources.Oem) {
            // The base class builds the trace, and only SubUnit is overridden afterwards.
            var trace = base.Create(plotTypes, asset, point1, point2, getUserEventRelationships, source);
            trace.SubUnit = SubUnits.Dynamic;
            return trace;
        }

        protected override ScaleType GetScaleType(Relationship rel) {
            // The relationship argument is ignored, so every trace from one factory gets the same
            // scale. The default branch is unreachable while the constructor check holds.
            switch (plotType) {
                case PlotTypes.PosRodCrank:
                    return ScaleType.Resolve(ScaleType.RecipCrankAnglePositionId);
                case PlotTypes.PosRodXhd:
                    return ScaleType.Resolve(ScaleType.RecipRodPosPositionId);
                default:
                    throw new NotSupportedException();
            }
        }

        protected override Tuple<Location, Location> GetYX(Location point1, Location point2) {
            // The cast unboxes the attribute value, so it must be stored as a float or this
            // throws. The orientation is read at the current server time.
            var orientation = (float) AssetProvider.GetAttributeValue(point1.AssetId, "Orientation", AssetProvider.GetServerTime());
            // Only an exact 90 swaps the points: orientation 90 returns (point2, point1), and any
            // other value, such as 0 or 89.9, keeps (point1, point2).
            if (orientation != 90.0f)
                return Tuple.Create(point1, point2);
            return Tuple.Create(point2, point1);
        }

        private Relationship CreateAssetRelationship(Guid assetId, string relationshipName) {
            // Each call creates a new Id, so adding the same asset twice gives two separate
            // relationships.
            var relationship = new Relationship {
                Id = Guid.NewGuid(),
                ChildId = assetId,
                TypeId = DataReference.HasAsset,
                Order = 0,
                RelationshipType = RelationshipTypes.AfChild,
                Name = relationshipName,
                ChildSource = ""
            };
            return relationship;

        }

        protected override List<Relationship> ExtendRelationships(Guid asset, Guid x, Guid y, TimeSources source) {
            var relationships = new List<Relationship>();
            // The asset is treated as a cylinder, and its parent is taken as the throw.
            var throwId = AssetProvider.GetParent(asset);

            // Throw and Cylinder always come first. Then come zero, one or two channel
            // relationships, depending on the trace type.
            relationships.Add(CreateAssetRelationship(throwId, "Throw"));
            relationships.Add(CreateAssetRelationship(asset, "Cylinder"));
            switch (TraceType) {
                case OrbitTraceTypes.Orbit:
                    relationships.Add(CreateAssetRelationship(x, "Horizontal"));
                    relationships.Add(CreateAssetRelationship(y, "Vertical"));
                    break;
                case OrbitTraceTypes.X:
                    relationships.Add(CreateAssetRelationship(x, "Horizontal"));
                    break;
                case OrbitTraceTypes.Y:
                    relationships.Add(CreateAssetRelationship(y, "Vertical"));
                    break;
                default:
                    // An unknown trace type is logged and not thrown, so the list still holds the
                    // throw and cylinder entries.
                    Log.AtError("Unknown OrbitTraceType {0}; ignoring", TraceType.ToString());
                    break;
            }

            return relationships;
        }
    }

    public class RodPositionScalarTraceFactory : RodPositionTraceFactory {
        public RodPositionScalarTraceFactory(IProvider provider, PlotTypes plotType, OrbitTraceTypes traceType, string nameId) :
            base(provider, traceType, "TimeOffset", "Double", false, nameId, plotType) {
            // A scalar trace shows a single channel, so an orbit, which needs both channels, is
            // rejected.
            if (traceType == OrbitTraceTypes.Orbit)
                throw new ArgumentException("RodPositionScalarTraceFactory can only produce OrbitTraceTypes.X and OrbitTraceTypes.Y plots", "traceType");

            NormalConverter = DataConverterReference.RecipOffsetTimeType;
            XScaleTypeId = ScaleType.RecipCrankAngleId;
        }
    }

    public class RodLoadTraceFactory : RecipTraceFactory {
        protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType) {
            // The relationships are built in order: the throw, then its cylinders, then their
            // waveforms.
            var rels = new List<Relationship>().AppendThrow(recipThrow)
                .AppendCylinders(recipThrow)
                .AppendWaveforms(recipThrow);

            // The trace is created against the throw itself, with an empty second id.
            var trace = CreateTrace(recipThrow.AssetId, Guid.Empty, recipThrow, "RodLoad", rels, Force.UnitId,
                xScaleType);
            trace.SubUnit = SubUnits.Dynamic;
            // The scale, unit and converter are set here, after CreateTrace, to force values.
            var scale = Scale.CreateFromScaleType(Force);
            trace.Scale = scale;
            trace.UnitId = Force.UnitId;
            trace.ConverterTypeId = DataConverterReference.RodloadCrankType;
            trace.TraceTitle = trace.NameId.Translate();
            // This is set to crank angle whatever xScaleType was passed into CreateTrace above.
            trace.XScaleTypeId = ScaleType.RecipCrankAngleId;

            // Because this is an iterator, nothing is built until the caller enumerates it, and it
            // yields exactly one trace.
            yield return trace;
        }

        public RodLoadTraceFactory()
            : base(false) {
        }
    }

    /// <summary>
    /// Always an orbit with the PosRodXhd plot type, so its scale is the rod-position scale.
    /// </summary>
    public class RodPositionOrbitTraceFactory : RodPositionTraceFactory {
        public RodPositionOrbitTraceFactory(IProvider provider, string nameId) :
            base(provider, OrbitTraceTypes.Orbit, "Double", "Y", true, nameId, PlotTypes.PosRodXhd) {
            NormalConverter = DataConverterReference.RodPositionType;
            XScaleTypeId = ScaleType.RecipCrankAngleId;
        }
    }

    public class RodPositionScalarTracesFactory : ITraceFactory {
        private readonly RodPositionScalarTraceFactory xTrace;
        private readonly RodPositionScalarTraceFactory yTrace;

        public RodPositionScalarTracesFactory(IProvider provider) {
            // Both factories use PosRodCrank, so their traces resolve the crank-angle position
            // scale.
            xTrace = new RodPositionScalarTraceFactory(provider, PlotTypes.PosRodCrank, OrbitTraceTypes.X, "X");
            yTrace = new RodPositionScalarTraceFactory(provider, PlotTypes.PosRodCrank, OrbitTraceTypes.Y, "Y");
        }

        public IEnumerable<Trace> CreateTraces(Location location, ScaleType xScaleType) {
            var traces = new List<Trace>();
            // Any location other than a recip compressor throw gives an empty list.
            if (location.AssetType != NormevexAFElementType.ThrowOfRecipCompressor)
                return traces;

            // Each child of the throw is treated as a cylinder. Its channels are the first
            // children whose template contains the given marker text, so if several match, the
            // later ones are ignored.
            foreach (var cylinder in location.ChildLocations) {
                var horizontal = cylinder.ChildLocations.FirstOrDefault(c => c.Template.Contains("HorizontalChannelIdProperty"));
                var vertical = cylinder.ChildLocations.FirstOrDefault(c => c.Template.Contains("VerticalChannelIdProperty"));

                if (horizontal != null && horizontal.IsSelected)
                    traces.Append(xTrace.Create(PlotTypes.PosRodXhd, cylinder, horizontal, vertical));
                if (vertical != null && vertical.IsSelected)
                    traces.Append(yTrace.Create(PlotTypes.PosRodXhd, cylinder, horizontal, vertical));
            }

            return traces;
        }
    }

    /// <summary>
    /// Sets all four converters, normal, filter, filter-compensate and compensate, to the waveform
    /// variants, with time offset as x and double as y.
    /// </summary>
    public class OrbitTimebaseTraceFactory : OrbitTraceFactory {
        public OrbitTimebaseTraceFactory(IProvider provider, OrbitTraceTypes traceType, string nameId) :
            base(provider, traceType, "TimeOffset", "Double", false, nameId) {
            NormalConverter = DataConverterReference.WaveformType;
            FilterConverter = DataConverterReference.WaveformFilterType;
            FilterCompensateConverter = DataConverterReference.WaveformFilterCompType;
            CompensateConverter = DataConverterReference.WaveformCompType;
        }
    }
}

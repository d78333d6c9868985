/*
 * Builds orbit display traces. Create orders two measurement points into Y and X by their
 * Orientation and Direction attributes, gathers the data relationships the trace needs, and fills
 * a Trace with scale, converter, paths and colour. The trace type given at construction decides
 * whether the trace stands for the whole orbit or for one channel, and so which point and which
 * channel relationships it uses. The static RelationshipBuilder and GetSyncWaveform pick filtered
 * nX amplitude and phase elements or a synchronous waveform. Subclasses can override point
 * ordering, scale type and extra relationships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Model;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.CoreDisplay.Factory.Traces
{
    public class OrbitTraceFactory
    {
        #region Fields
        protected IProvider AssetProvider;
        /// <summary>
        /// Decides the trace's point in GetAssetId and which channels GetRelationships draws on;
        /// only Orbit, X and Y are handled.
        /// </summary>
        protected OrbitTraceTypes TraceType;
        private readonly string xPath;
        private readonly string yPath;
        private readonly bool supportsNoData;
        private readonly string nameId;
        #endregion

        #region Properties

        /// <summary>
        /// Copied onto every trace as is; this class never sets it, so it stays Guid.Empty unless a
        /// subclass does.
        /// </summary>
        protected Guid XScaleTypeId { get; set; }
        protected Guid NormalConverter { get; set; }
        protected Guid FilterConverter { get; set; }
        protected Guid CompensateConverter { get; set; }
        protected Guid FilterCompensateConverter { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The defaults describe an orbit trace; the converter ids set here are those
        /// SetupConverters chooses among.
        /// </summary>
        public OrbitTraceFactory(IProvider provider, OrbitTraceTypes traceType = OrbitTraceTypes.Orbit, string xPath = "Double", string yPath = "Y", bool supportsNoData = true, string nameId = "")
        {
            this.xPath = xPath;
            this.yPath = yPath;
            this.nameId = nameId;
            this.supportsNoData = supportsNoData;
            TraceType = traceType;
            AssetProvider = provider;
            NormalConverter = DataConverterReference.OrbitType;
            FilterConverter = DataConverterReference.WaveformType;
            FilterConverter = DataConverterReference.OrbitFitlerType;
            FilterCompensateConverter = DataConverterReference.OrbitFitlerCompType;
            CompensateConverter = DataConverterReference.OrbitCompType;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Each call makes a new trace id, which becomes the ParentId of every relationship. GetYX
        /// returns (Y, X), so Item2 is passed on as X and Item1 as Y. The nX filter comes from the
        /// global preference, the scale type from the first relationship (null if none), and the
        /// colour from a new Palette.
        /// </summary>
        public virtual Trace Create(PlotTypes plotTypes, Location asset,
                                    Location point1, Location point2,
                                    Func<IEnumerable<Relationship>> getUserEventRelationships = null, TimeSources source = TimeSources.None)
        {
            var id = Guid.NewGuid();

            var points = GetYX(point1, point2);
            var relationships = GetRelationships(id, plotTypes, asset.AssetId, points.Item2.AssetId, points.Item1.AssetId, GeneralPreference.GetGlobalPreference().NX, source, getUserEventRelationships);
            var tracePoint = GetAssetId(asset, points.Item2, points.Item1);
            var scaleType = GetScaleType(relationships.FirstOrDefault());
            var scale = Scale.CreateFromScaleType(scaleType);
            var converter = SetupConverters(plotTypes);

            var trace = new Trace
            {
                Id = id,
                Scale = scale,
                UnitId = scaleType.UnitId,
                TraceTitle = nameId,
                XPath = xPath,
                YPath = yPath,
                PointId = tracePoint.AssetId,
                ConverterTypeId = converter,
                Active = true,
                Relationships = relationships,
                NameId = nameId,
                SubUnitId = OrbitTimebaseFactory.GetFillHeaderSubunit(scaleType),
                SupportsNoData = supportsNoData,
                XScaleTypeId = XScaleTypeId,
                LineColor = new Palette().Get(),
                AssetPath = tracePoint.NameAndPath
            };
            return trace;
        }

        /// <summary>
        /// The whole asset for Orbit, otherwise the X or Y point; its id and path become PointId
        /// and AssetPath. Any other trace type throws NotImplementedException.
        /// </summary>
        private Location GetAssetId(Location asset, Location x, Location y)
        {
            Location assetId = null;
            switch (TraceType)
            {
                case OrbitTraceTypes.Orbit:
                    assetId = asset;
                    break;
                case OrbitTraceTypes.X:
                    assetId = x;
                    break;
                case OrbitTraceTypes.Y:
                    assetId = y;
                    break;
                default:
                    throw new NotImplementedException();
            }
            return assetId;
        }

        /// <summary>
        /// Starts from the ExtendRelationships hook, then uses channel data: Orbit takes both the X
        /// (A) and Y (B) channels plus optional speed references for the X point, Y only the Y
        /// channel, and any other type only the X channel. User event relationships follow when the
        /// callback is given, and all get the trace id as ParentId last.
        /// </summary>
        private List<Relationship> GetRelationships(Guid parentId, PlotTypes plotFlags, Guid assetId, Guid x, Guid y, NXFilters nxFilter, TimeSources source, Func<IEnumerable<Relationship>> getUserEventRelationships)
        {
            var relationships = new List<Relationship>(ExtendRelationships(assetId, x, y, source));
            if (TraceType == OrbitTraceTypes.Orbit)
            {
                relationships.Append(RelationshipBuilder(AssetProvider, plotFlags, x, nxFilter, true).Item2)
                    .Append(RelationshipBuilder(AssetProvider, plotFlags, y, nxFilter, false).Item2);
                relationships.Append(AddSpeedReferenceForDynamicPlots(x, plotFlags.HasFlag(PlotTypes.Filtered), source));
            }
            else if (TraceType == OrbitTraceTypes.Y)
                relationships.Append(RelationshipBuilder(AssetProvider, plotFlags, y, nxFilter, false).Item2);
            else
                relationships.Append(RelationshipBuilder(AssetProvider, plotFlags, x, nxFilter, true).Item2);

            if (getUserEventRelationships.IsNotNull())
                relationships.Append(getUserEventRelationships());

            relationships.Each(r => r.ParentId = parentId);

            return relationships;
        }

        /// <summary>
        /// The base ignores rel, which may be null, and resolves the orbit displacement scale type;
        /// its UnitId and fill-header subunit go onto the trace.
        /// </summary>
        protected virtual ScaleType GetScaleType(Relationship rel)
        {
            return ScaleType.Resolve(ScaleType.OrbitDisplacementId);
        }

        /// <summary>
        /// Only Filtered and Compensated matter, not RawData: Filtered|Compensated gives
        /// FilterCompensateConverter, Filtered alone FilterConverter, Compensated alone
        /// CompensateConverter, neither NormalConverter.
        /// </summary>
        private Guid SetupConverters(PlotTypes plotFlags)
        {
            var converter = NormalConverter;
            if (plotFlags.HasFlag(PlotTypes.Filtered))
            {
                converter = FilterConverter;
                if (plotFlags.HasFlag(PlotTypes.Compensated))
                {
                    converter = FilterCompensateConverter;
                }
            }
            else if (plotFlags.HasFlag(PlotTypes.Compensated)) converter = CompensateConverter;
            return converter;
        }

        /// <summary>
        /// Reads both points' attributes at the current server time; Orientation is cast to float,
        /// so it must be a boxed float. When IsYChannel is true point1 is Y and point2 X, otherwise
        /// they swap.
        /// </summary>
        protected virtual Tuple<Location, Location> GetYX(Location point1, Location point2)
        {
            var or1 = (float) AssetProvider.GetAttributeValue(point1.AssetId, "Orientation", AssetProvider.GetServerTime());
            var dir1 = AssetProvider.GetAttributeValue(point1.AssetId, "Direction", AssetProvider.GetServerTime());
            var or2 = (float) AssetProvider.GetAttributeValue(point2.AssetId, "Orientation", AssetProvider.GetServerTime());
            var dir2 = AssetProvider.GetAttributeValue(point2.AssetId, "Direction", AssetProvider.GetServerTime());
            return !DataConverterHelpers.IsYChannel(or1, (OrientationDirection)dir1, or2, (OrientationDirection)dir2) ? 
                Tuple.Create(point2, point1) : 
                Tuple.Create(point1, point2);
        }

        /// <summary>
        /// Base adds nothing; whatever a subclass returns also gets the trace's ParentId.
        /// </summary>
        protected virtual List<Relationship> ExtendRelationships(Guid asset, Guid x, Guid y, TimeSources source)
        {
            return new List<Relationship>();
        }

        /// <summary>
        /// Speed references for the one measurement, matching source exactly with includeMas off,
        /// each marked Optional.
        /// </summary>
        protected IEnumerable<Relationship> AddSpeedReferenceForDynamicPlots(Guid measId, bool isFiltered = false, TimeSources source = TimeSources.None)
        {
            var relationships = BaseFactory.GetSpeedReferenceRelationships(new List<Guid>{ measId }, includeMas: false, isFiltered: isFiltered, exactSource: true, source: source);
            relationships.Each(s => s.RelationshipType = RelationshipTypes.Optional);
            return relationships;
        }

        /// <summary>
        /// isX picks the A side, false the B side. Filtered plots use the nX amplitude element and,
        /// if found, the phase element; others use the synchronous waveform, raw or not by the
        /// RawData flag. Compensated adds a copy of each with RunOut (nX) or ReferenceData
        /// (waveform). A missing element yields (Guid.Empty, empty list). Example:
        /// Filtered|Compensated, isX, phase found gives ampA/None, ampA/RunOut, phaseA/None,
        /// phaseA/RunOut.
        /// </summary>
        public static Tuple<Guid, List<Relationship>> RelationshipBuilder(IProvider assetProvider, PlotTypes plotTypes, Guid assetId, NXFilters nxFilter, bool isX)
        {
            var relationships = new List<Relationship>();
            
            if (plotTypes.HasFlag(PlotTypes.Filtered))
            {
                var nxFilterId = OrbitTimebaseFactory.GetNxAmplitudeElementId(assetProvider, assetId, nxFilter);
                if (nxFilterId == Guid.Empty) return Tuple.Create(Guid.Empty, relationships);
                
                var ampRef = isX ? DataReference.HasAmplitudeA : DataReference.HasAmplitudeB;
                var ampName = isX ? "ampA" : "ampB";
                var phaseElement = OrbitTimebaseFactory.GetNxPhaseElementId(assetProvider, assetId, nxFilter);
                var phaseRef = isX ? DataReference.HasPhaseA : DataReference.HasPhaseB;
                var phaseName = isX ? "phaseA" : "phaseB";
                relationships.Add(Relationship.Create(nxFilterId, ampRef, TimeSources.None, ampName));
                if (plotTypes.HasFlag(PlotTypes.Compensated)) relationships.Add(Relationship.Create(nxFilterId, ampRef, TimeSources.RunOut, ampName));
                // A missing phase element only drops the phase entries; the amplitude entries
                // stay.
                if (phaseElement != Guid.Empty)
                {
                    relationships.Add(Relationship.Create(phaseElement, phaseRef, TimeSources.None, phaseName));
                    if (plotTypes.HasFlag(PlotTypes.Compensated)) relationships.Add(Relationship.Create(phaseElement, phaseRef, TimeSources.RunOut, phaseName));
                }

                return Tuple.Create(nxFilterId, relationships);
            }
            else
            {
                var id = GetSyncWaveform(assetProvider, assetId);
                if (id == Guid.Empty) return Tuple.Create(Guid.Empty, relationships);
                 
                var dataType = isX ? "waveformsA" : "waveformsB";
                var refType = plotTypes.HasFlag(PlotTypes.RawData) ? isX ? DataReference.HasRawTimebaseWaveformA : DataReference.HasRawTimebaseWaveformB :
                              isX ? DataReference.HasTimebaseWaveformA : DataReference.HasTimebaseWaveformB;
                relationships.Add(Relationship.Create(id, refType, TimeSources.None, dataType));
                if (plotTypes.HasFlag(PlotTypes.Compensated)) relationships.Add(Relationship.Create(id, refType, TimeSources.ReferenceData, dataType));
                return Tuple.Create(id, relationships);
            }
        }

        /// <summary>
        /// First Waveform element under the asset whose "Is Synchronous" attribute converts to
        /// true, or Guid.Empty when none does.
        /// </summary>
        public static Guid GetSyncWaveform(IProvider assetProvider, Guid assetId)
        {
            var ids = assetProvider.GetGuids(assetId, NormevexAFElementType.Waveform);
            return ids.FirstOrDefault(wf => Convert.ToBoolean(assetProvider.GetAttributeValue(wf, "Is Synchronous", assetProvider.GetServerTime())));
        }
        #endregion
    }

}

/*
 * Builds orbit plot traces from two measurement points. Create picks which point is the Y channel
 * from their orientation and direction attributes, resolves an orbit scale from the requested unit
 * set, chooses one of four data converters from the NX and Compensate plot flags, and builds data
 * relationships that all carry the new trace's id as parent. RelationshipBuilder, which is public
 * and static, supplies the per-channel relationships: NX amplitude and phase elements, or a
 * synchronous or asynchronous wide waveform. Subclasses can override the scale choice, the Y/X
 * ordering and an extra relationship set that seeds the list.
 */
using System;
using System.Collections.Generic;
using static System.Convert;
using System.Linq;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Factory;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.PlotFactory.Traces {
  public class OrbitTraceFactory {
    private readonly string xPath;
    private readonly string yPath;
    private readonly bool supportsNoData;
    private readonly string nameId;
    protected readonly IProvider AssetProvider;
    /// <summary>
    /// Decides which location the trace points at and which channels get relationships: both for
    /// Orbit, one for X or Y.
    /// </summary>
    protected readonly OrbitTraceTypes TraceType;

    protected Guid XScaleTypeId { get; set; }
    protected Guid<IDataConverter> NormalConverter { get; set; }
    protected Guid<IDataConverter> FilterConverter { get; set; }
    protected Guid<IDataConverter> CompensateConverter { get; set; }
    protected Guid<IDataConverter> FilterCompensateConverter { get; set; }

    public OrbitTraceFactory(IProvider provider, OrbitTraceTypes traceType = OrbitTraceTypes.Orbit, string xPath = "Double", string yPath = "Y", bool supportsNoData = true, string nameId = "") {
      this.xPath = xPath;
      this.yPath = yPath;
      this.nameId = nameId;
      this.supportsNoData = supportsNoData;
      TraceType = traceType;
      AssetProvider = provider;
                
      // Defaults only; the setters are protected, so a subclass can swap any converter after this
      // constructor runs.
      NormalConverter = DataConverterReference.OrbitType;
      FilterConverter = DataConverterReference.OrbitFilterType;
      FilterCompensateConverter = DataConverterReference.OrbitFilterCompType;
      CompensateConverter = DataConverterReference.OrbitCompType;
    }

    public virtual Trace Create(PlotTypes plotTypes, Location asset, Location point1, Location point2, Func<IEnumerable<Relationship>> getUserEventRelationships = null, TimeSources source = TimeSources.None, bool useSyncWaveform = true, ScaleType scaleType = null) {
      // The same id becomes the trace Id and the ParentId of every relationship in the list, which
      // is how they are tied together.
      var newGuid = System.Guid.NewGuid();

      // GetYX returns the Y point first, so the deconstruction order y, x must match it.
      var (y, x) = GetYX(point1, point2);
      // The NX filter is read from the global preference on each call, not cached in the factory.
      var relationships = GetRelationships(newGuid, plotTypes, asset.AssetId, x.AssetId, y.AssetId, GeneralPreference.GetGlobalPreference().NX, source, 
getUserEventRelationships, useSyncWaveform);
      // The chosen location feeds both PointId and AssetPath, so the two always describe the same
      // asset.
      var id = GetAssetId(asset,x,y);
      var st = GetScaleType(scaleType);
      var scale = Scale.CreateFromScaleType(st);
      var conv = SetupConverters(plotTypes);
      // The machine is looked up from point1, not from asset; when none is found the name falls
      // back to an empty string.
      var m = AssetProvider.FindMachine(point1.AssetId);
      return new Trace {
        Id = newGuid,
        Scale = scale,
        UnitId = st.UnitId,
        TraceTitle = nameId,
        XPath = xPath,
        YPath = yPath,
        PointId = id.AssetId,
        ConverterTypeId = conv,
        Active = true,
        Relationships = relationships,
        NameId = nameId,
        SubUnitId = OrbitTimebaseFactory.GetFillHeaderSubunit(st),
        SupportsNoData = supportsNoData,
        XScaleTypeId = XScaleTypeId,
        LineColor = new Palette().Get(),
        AssetPath = id.NameAndPath,
        MachineName = m?.Name ?? string.Empty
      };
    }

    /// <summary>
    /// Orbit traces point at the parent asset, X and Y traces at the resolved channel; any other
    /// enum value throws.
    /// </summary>
    private Location GetAssetId(Location asset, Location x, Location y) {
      switch (TraceType) {
        case OrbitTraceTypes.Orbit:
          return asset;
        case OrbitTraceTypes.X:
          return x;
        case OrbitTraceTypes.Y:
          return y;
        default:
          throw new NotImplementedException();
      }
    }

    private List<Relationship> GetRelationships(Guid parentId, PlotTypes plotFlags, in Guid<IAsset> assetId, in Guid<IAsset> x, in Guid<IAsset> y, NXFilters nxFilter, TimeSources source, Func<IEnumerable<Relationship>> getUserEventRelationships, bool useSyncWaveform) {
      // Seeded with the subclass hook, which yields an empty list unless overridden.
      var relationships = new List<Relationship>(ExtendRelationships(assetId, x, y));
      // Orbit builds relationships for both channels plus speed references for the X channel; Y
      // builds only the Y channel; X and any other type build only the X channel.
      if (TraceType == OrbitTraceTypes.Orbit) {
        relationships.Append(RelationshipBuilder(AssetProvider, plotFlags, x, nxFilter, true, useSyncWaveform).Item2).Append(RelationshipBuilder(AssetProvider, plotFlags, y, nxFilter, false, useSyncWaveform).Item2);
        relationships.Append(AddSpeedReferenceForDynamicPlots(x, plotFlags.HasFlag(PlotTypes.NXProcessedData), source));
      } else if (TraceType == OrbitTraceTypes.Y) {
        relationships.Append(RelationshipBuilder(AssetProvider, plotFlags, y, nxFilter, false, useSyncWaveform).Item2);
      } else {
        relationships.Append(RelationshipBuilder(AssetProvider, plotFlags, x, nxFilter, true, useSyncWaveform).Item2);
      }

      // The callback is optional and is invoked once per call when supplied.
      if (getUserEventRelationships != null) {
        relationships.Append(getUserEventRelationships());
      }

      // Runs last so that every relationship in the list is stamped with the trace id.
      relationships.Each(r => r.ParentId = parentId);

      return relationships;
    }

    /// <summary>
    /// A velocity unit set yields the orbit velocity scale and an acceleration set the orbit
    /// acceleration scale; null or any other set falls back to orbit displacement.
    /// </summary>
    protected virtual ScaleType GetScaleType(ScaleType scaleType) {
      if (scaleType != null) {
        if (scaleType.UnitSetId == UnitSet.VelocitySetId) {
          return ScaleType.Resolve(ScaleType.OrbitVelocityId);
        }
        if (scaleType.UnitSetId == UnitSet.AccelerationSetId) {
          return ScaleType.Resolve(ScaleType.OrbitAccelerationId);
        }
      }
      return ScaleType.Resolve(ScaleType.OrbitDisplacementId);
    }

    /// <summary>
    /// Example: NXProcessedData with Compensate gives FilterCompensateConverter, NXProcessedData
    /// alone FilterConverter, Compensate alone CompensateConverter, neither NormalConverter.
    /// </summary>
    private Guid<IDataConverter> SetupConverters(PlotTypes plotFlags) {
      var conv = NormalConverter;
      if (plotFlags.HasFlag(PlotTypes.NXProcessedData)) {
        conv = FilterConverter;
        if (plotFlags.HasFlag(PlotTypes.Compensate)) {
          conv = FilterCompensateConverter;
        }
      } else if (plotFlags.HasFlag(PlotTypes.Compensate)) {
        conv = CompensateConverter;
      }
      return conv;
    }

    protected virtual Tuple<Location, Location> GetYX(Location point1, Location point2) {
      // Orientation is cast to float and Direction to OrientationDirection, each read at the
      // provider's current server time.
      var o1 = (float)AssetProvider.GetAttributeValue(point1.AssetId, "Orientation", AssetProvider.GetServerTime());
      var d1 = AssetProvider.GetAttributeValue(point1.AssetId, "Direction", AssetProvider.GetServerTime());
      var o2 = (float)AssetProvider.GetAttributeValue(point2.AssetId, "Orientation", AssetProvider.GetServerTime());
      var d2 = AssetProvider.GetAttributeValue(point2.AssetId, "Direction", AssetProvider.GetServerTime());

      // When point1 is not judged the Y channel, the points are swapped so that point2 is returned
      // as Y and point1 as X.
      if (!DataConverterHelpers.IsYChannel(o1, (OrientationDirection)d1, o2, (OrientationDirection)d2)) {
        return Tuple.Create(point2, point1);
      }
      return Tuple.Create(point1, point2);
    }

    protected virtual List<Relationship> ExtendRelationships(in Guid<IAsset> asset, Guid x, Guid y) {
      return new List<Relationship>();
    }

    private IEnumerable<Relationship> AddSpeedReferenceForDynamicPlots(in Guid<IAsset> measId, bool isFiltered = false, TimeSources source = TimeSources.None) {
      // Called with the X channel's id only, so speed references come from that one channel.
      var collection = BaseFactory.GetSpeedReferenceRelationships(new List<Guid<IAsset>> {measId}, false, isFiltered, true, source);
      // Speed relationships are forced to Speed regardless of what the lookup returned.
      collection.Each(s => s.RelationshipType = RelationshipTypes.Speed);
      return collection;
    }

    /// <summary>
    /// Returns the primary element id (NX amplitude or waveform) with its relationships, or an
    /// empty id and an empty list when that element is not found. isX picks the A references and
    /// names, otherwise B.
    /// </summary>
    public static Tuple<Guid<IAsset>, List<Relationship>> RelationshipBuilder(IProvider assetProvider, PlotTypes plotTypes, in Guid<IAsset> assetId, NXFilters nxFilter, bool isX, bool useSyncWaveform = true) {
      var relationships = new List<Relationship>();
      if (plotTypes.HasFlag(PlotTypes.NXProcessedData)) {
        var nxAmplId = BaseFactory.GetNxAmplitudeElementId(assetProvider, assetId, nxFilter);
        if (nxAmplId == Guid<IAsset>.Empty) {
          return Tuple.Create(Guid<IAsset>.Empty, relationships);
        }
        var nxAmplReference = isX ? DataReference.HasAmplitudeA : DataReference.HasAmplitudeB;
        var nxAmplName = isX ? "ampA" : "ampB";
        // The phase element is optional; a missing phase still returns the amplitude
        // relationships.
        var nxPhasId = BaseFactory.GetNxPhaseElementId(assetProvider, assetId, nxFilter);
        var nxPhasReference = isX ? DataReference.HasPhaseA : DataReference.HasPhaseB;
        var nxPhasName = isX ? "phaseA" : "phaseB";
        relationships.Add(Relationship.Create(nxAmplId, nxAmplReference, TimeSources.None, nxAmplName));
        // Compensate adds a second copy of the same reference on the ReferenceData source, alongside
        // the current one.
        if (plotTypes.HasFlag(PlotTypes.Compensate)) {
          relationships.Add(Relationship.Create(nxAmplId, nxAmplReference, TimeSources.ReferenceData, nxAmplName));
        }
        if (nxPhasId != Guid<IAsset>.Empty) {
          relationships.Add(Relationship.Create(nxPhasId, nxPhasReference, TimeSources.None, nxPhasName));
          if (plotTypes.HasFlag(PlotTypes.Compensate)) {
            relationships.Add(Relationship.Create(nxPhasId, nxPhasReference, TimeSources.ReferenceData, nxPhasName));
          }
        }
        return Tuple.Create(nxAmplId, relationships);
      } else {
        // Sync and async pick from the same wide waveform children, split by their Is Synchronous
        // attribute.
        var wfId = useSyncWaveform ? GetSyncWaveform(assetProvider, assetId) : GetAsyncWaveform(assetProvider, assetId);

        if (wfId == Guid<IAsset>.Empty) {
          return Tuple.Create(Guid<IAsset>.Empty, relationships);
        }
        var name = isX ? "waveformsA" : "waveformsB";
        // OrbitPhaseTrigger switches to the raw timebase references; otherwise the plain timebase
        // references are used.
        var twfref = plotTypes.HasFlag(PlotTypes.OrbitPhaseTrigger) ?
          (isX ? DataReference.HasRawTimebaseWaveformA : DataReference.HasRawTimebaseWaveformB) :
          (isX ? DataReference.HasTimebaseWaveformA : DataReference.HasTimebaseWaveformB);
        relationships.Add(Relationship.Create(wfId, twfref, TimeSources.None, name));
        // As in the NX branch, Compensate adds a ReferenceData copy of the same waveform
        // relationship.
        if (plotTypes.HasFlag(PlotTypes.Compensate)) {
          relationships.Add(Relationship.Create(wfId, twfref, TimeSources.ReferenceData, name));
        }

        return Tuple.Create(wfId, relationships);
      }
    }

    /// <summary>
    /// Takes the first wide waveform whose Is Synchronous attribute converts to true; when none
    /// does, FirstOrDefault yields the type's default value.
    /// </summary>
    private static Guid<IAsset> GetSyncWaveform(IProvider assetProvider, in Guid<IAsset> assetId) {
      var list = assetProvider.GetGuids(assetId, NormevexAFElementType.WideWaveform);
      return list.FirstOrDefault(wf => ToBoolean(assetProvider.GetAttributeValue(wf, "Is Synchronous", assetProvider.GetServerTime())));
    }

    /// <summary>
    /// Mirror of GetSyncWaveform: takes the first wide waveform whose Is Synchronous attribute
    /// converts to false.
    /// </summary>
    private static Guid<IAsset> GetAsyncWaveform(IProvider assetProvider, in Guid<IAsset> assetId) {
      var list = assetProvider.GetGuids(assetId, NormevexAFElementType.WideWaveform);
      return list.FirstOrDefault(wf => !ToBoolean(assetProvider.GetAttributeValue(wf, "Is Synchronous", assetProvider.GetServerTime())));
    }
  }
}

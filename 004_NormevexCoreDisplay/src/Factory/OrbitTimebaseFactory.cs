/*
 * Builds orbit plots and time-waveform plots for one location context. RetrievePlots masks the
 * requested flags and hands BuildPlots to the base class's GetOrCreateOrUpdate. BuildPlots first
 * turns each bearing whose two child points both have synchronous waveforms into an orbit plot
 * with X, Y and orbit traces, then builds time plots only for points the orbit pass did not use.
 * Plots already in origPlots are looked up with GetPlot and refilled; new plots are created when
 * none match. The Filtered and IsCompensated flags carry through into trace titles, converter
 * types and the plots' own flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Factory.Traces;
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.PlotFactory;

namespace Normevex.CoreDisplay.Factory
{
	public class OrbitTimebaseFactory : BaseFactory
	{
		/// <summary>
		/// The orbit trace comes from a plain OrbitTraceFactory, while the X and Y traces come from
		/// OrbitTimebaseTraceFactory instances stored under the base type.
		/// </summary>
		protected OrbitTraceFactory OrbitTraceFactory { get; set; }
		protected OrbitTraceFactory XTraceFactory { get; set; }
		protected OrbitTraceFactory YTraceFactory { get; set; }

		/// <summary>
		/// Returns false when IgnorePreferenceSetting is set, otherwise the global
		/// IsShowAllWaveforms value. BuildTime reads it to allow time plots for async waveforms
		/// when FullTimeBase is not requested.
		/// </summary>
		public bool PreferAsync
		{
			get
			{
				var sysPref = SpectrumPreference.GetGlobalPreference().IsShowAllWaveforms;
				return IgnorePreferenceSetting ? false : sysPref;
			}
		}

		public OrbitTimebaseFactory(IProvider provider, IStore preferenceStore, IStore locationStore,
			IActiveReferenceData references)
			: base(preferenceStore, provider, locationStore, references)
		{
			// RetrievePlots ANDs the requested flags with this mask, so flags outside it are never
			// seen by the builders.
			RelevantFlags = (uint) (PlotTypes.Orbit | PlotTypes.Time | PlotTypes.OrbitTimebase
			                        | PlotTypes.IsCompensated | PlotTypes.Filtered | PlotTypes.FullTimeBase);

			OrbitTraceFactory = new OrbitTraceFactory(provider, OrbitTraceTypes.Orbit, "Double", "Y", true);
			XTraceFactory = new OrbitTimebaseTraceFactory(provider, OrbitTraceTypes.X, "X");
			YTraceFactory = new OrbitTimebaseTraceFactory(provider, OrbitTraceTypes.Y, "Y");
		}

		protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext,
			FactoryLocations locations, IList<Plot> origPlots)
		{
			// OrbitTimebase implies both passes. For example, OrbitTimebase|Filtered becomes
			// OrbitTimebase|Orbit|Time|Filtered, so BuildPlots runs both the orbit pass and the
			// time pass.
			var types = plotFlags & RelevantFlags;
			if (types.HasFlag(PlotTypes.OrbitTimebase))
			{
				types |= (uint)(PlotTypes.Orbit | PlotTypes.Time);
			}
			// The masked flags serve both as the key for GetOrCreateOrUpdate and as the flags that
			// BuildPlots works from.
			return GetOrCreateOrUpdate(types, c => BuildPlots(currentContext, locations, origPlots, (PlotTypes)types), origPlots);
		}

		private IList<Plot> BuildPlots(Location currentContext, FactoryLocations locations, IList<Plot> origPlots, PlotTypes types)
		{
			var plots = new List<Plot>();
			var orbitLocations = new List<Guid>();
			var points = locations.Points.ToList();
			// The orbit pass runs before the time pass because its returned point ids are what the
			// time pass filters against.
			if (types.HasFlag(PlotTypes.Orbit))
			{
				orbitLocations.Append(AddOrbits(plots, origPlots, locations.Bearings.ToList(), types));				
			}
			if (types.HasFlag(PlotTypes.Time))
			{
				// A point gets a time plot only if no orbit used it and its parent asset is not
				// one of the context's recip assets. The NX filter comes from the global
				// preference, and isRecipTimebase is false on this path.
				BuildTimeContainers(origPlots.ToList(), plots, points.Where(l=>orbitLocations.All(o=>o != l.AssetId) && locations.Recips.All(r=>r.AssetId != AssetProvider.GetParent(l.AssetId))).ToList(), locations.Waveforms.ToList(), types, false, GeneralPreference.GetGlobalPreference().NX);
			}
			// Every returned plot, reused or new, is tied to the current context location.
			plots.ForEach(p => p.LocationId = currentContext.Id);
			return plots;
		}

		private IList<Guid> AddOrbits(IList<Plot> plots, IList<Plot> origPlots, IList<Location> bearingLocations, PlotTypes flags)
		{
			var relevantIds = new List<Guid>();
			foreach (var bLocation in bearingLocations)
			{
				// The first and last child locations are taken as the probe pair. If a bearing has
				// a single child, both variables refer to that same location.
				var leftLocation = bLocation.ChildLocations.FirstOrDefault();
				var rightLocation = bLocation.ChildLocations.LastOrDefault();
				// A bearing is skipped unless both probes have a synchronous waveform.
				if (leftLocation == null || rightLocation == null || !HasSyncWaveform(leftLocation) || !HasSyncWaveform(rightLocation)) continue;
				var order = AssetProvider.GetMachineOrder(bLocation.AssetId);
				var plotFlag = PlotTypes.Orbit;
				// The plot type used to look up an existing plot is OrbitTimebase when time was
				// also requested, and Orbit otherwise.
				if (flags.HasFlag(PlotTypes.Time))
				{
					plotFlag = PlotTypes.OrbitTimebase;
				}
				// GetPlot may return null; BuildOrbits then creates a new plot.
				var plot = GetPlot(origPlots, plotFlag, bLocation.AssetId, order);
				var orbitTimebaseContainers = BuildOrbitTimebaseContainers(plot, bLocation, leftLocation, rightLocation, flags);
				plots.Append(orbitTimebaseContainers);
				// Both probe ids are recorded so that BuildPlots leaves these points out of the
				// time pass.
				relevantIds.Add(leftLocation.AssetId);
				relevantIds.Add(rightLocation.AssetId);
			}
			return relevantIds;
		}

		private List<Plot> BuildOrbitTimebaseContainers(Plot plot, Location bearing, Location point1, Location point2,
			PlotTypes plotTypes)
		{
			var plots = new List<Plot>();
			var isOrbitTimebase = plotTypes.HasFlag(PlotTypes.Time);

			plots.Add(BuildOrbits(plot, bearing, point1, point2, plotTypes, isOrbitTimebase));
			return plots;
		}

		public Plot BuildOrbits(Plot plot, Location bearing, Location point1, Location point2,
			PlotTypes plotFlags, bool isOrbitTimebase)
		{
			//means the bearing location was black box (internal)
			if (point1 == null  || point2 == null) return null;

			var assetId = point1.AssetId;

			// The user-event relationships for point1 are fetched lazily through this delegate,
			// which all three trace factories share.
			Func<IEnumerable<Relationship>> relFunc = () => GetUserEventRelationship(assetId);

			Trace xTrace = XTraceFactory.Create(plotFlags, bearing, point1, point2, relFunc);
			Trace yTrace = YTraceFactory.Create(plotFlags, bearing, point1, point2, relFunc);
			Trace orbitTrace = OrbitTraceFactory.Create(plotFlags, bearing, point1, point2, relFunc);

			var comps = new List<Trace> { orbitTrace, xTrace, yTrace };
			var isFiltered = plotFlags.HasFlag(PlotTypes.Filtered);
			var nXFilter = GeneralPreference.GetGlobalPreference().NX;
			// The orbit trace title is either the NX filter text followed by "X Filtered" or
			// "Direct". Compensation appends " Comp", for example "Direct Comp".
			orbitTrace.TraceTitle = (isFiltered) ? $"{nXFilter.ConvertToString()}X Filtered" : "Direct";

			var isCompensated = plotFlags.HasFlag(PlotTypes.IsCompensated);
			if (isCompensated)
			{
				orbitTrace.TraceTitle += " Comp";
			}

			var plotType = PlotTypes.Orbit;
			var plotDescription = "Orbit";
			var isRecip = false;
			if (plotFlags.HasFlag(PlotTypes.Rod_Reversal))
			{
				isRecip = true;
				plotType = PlotTypes.Rod_Reversal;
				plotDescription = "RecipRodPosition";
			}

			// Time overrides Rod_Reversal for the plot type, but isRecip stays true and still
			// controls X/Y assignment and the half-plot setting.
			if (plotFlags.HasFlag(PlotTypes.Time))
				plotType = PlotTypes.OrbitTimebase;

			var mcOrder = AssetProvider.GetMachineOrder(bearing.AssetId);
			var title = point1.Name + " " + point2.Name;
			// A reused plot keeps its own Id, type and NameId. The title, asset path and flags
			// below are overwritten either way.
			plot = plot ?? new Plot(plotType)
			{
				Id = Guid.NewGuid(),
				AssetId = bearing.AssetId,
				Description = mcOrder,
				AssetPath = bearing.NameAndPath,
				NameId = plotDescription
			};

			plot.IsCompensated = isCompensated;
			plot.IsFiltered = isFiltered;
			plot.Title = title;
			plot.AssetPath = bearing.NameAndPath;

			// The scale derived from the orbit trace's scale type is given to all three
			// containers.
			var scale = Scale.CreateFromScaleType(orbitTrace.ScaleType);
			// The points are passed by ref because BuildXYContainers may swap them.
			BuildXYContainers(ref point1, ref point2, plotType, scale, out var xContainer, out var yContainer, plot.Id,
				isRecip);

			// An OrbitTimebase plot still gets an orbit container of type Orbit.
			var orbitContainer = new Container
			{
				Id = Guid.NewGuid(),
				PlotId = plot.Id,
				NameId = plotDescription,
				ChildId = bearing.AssetId,
				Scale = scale,
				UnitId = scale.ScaleType.UnitId,
				PadAutoScale = true,
				Type =
					plotType == PlotTypes.OrbitTimebase
						? PlotTypes.Orbit
						: plotType,
				NumberOfMajorTicks = 4,
				Name = bearing.Name,
				Title = bearing.Path
			};

			orbitTrace.AssetName = title;
			orbitTrace.NameId = "OrbitTrace";
			orbitContainer.Traces.Add(orbitTrace);
			orbitTrace.ContainerId = orbitContainer.Id;
			xContainer.Traces.Add(xTrace);
			xTrace.ContainerId = xContainer.Id;
			yContainer.Traces.Add(yTrace);
			yTrace.ContainerId = yContainer.Id;

			orbitTrace.ContainerId = orbitContainer.Id;
			// The plot is a half plot when Time is not requested, but a recip plot is always a
			// full plot.
			plot.IsHalfPlot = plot.IsHalfPlot = !plotFlags.HasFlag(PlotTypes.Time);
			if (isRecip)
			{
				plot.IsHalfPlot = false;
			}

			// Plot components are added in this order: traces, their relationships, the X, Y and
			// orbit containers, and then the speed references. Only the orbit container is
			// registered in Containers.
			plot.PlotComponents.Append(comps);
			comps.Each(t => plot.PlotComponents.Append(t.Relationships));
			plot.PlotComponents.Add(xContainer);
			plot.PlotComponents.Add(yContainer);
			plot.PlotComponents.Add(orbitContainer);
			plot.Containers.Add(orbitContainer);
			//adding speed reference to each containers
			if (plot.Type != PlotTypes.Rod_Reversal)
			{
				// This test uses the plot's Type, so a reused plot's original type decides it.
				// Each speed reference is also appended to its trace's Relationships by the
				// helper.
				plot.PlotComponents.Append(AddSpeedReferenceForDynamicPlots(xTrace.PointId, xTrace, isFiltered));
				plot.PlotComponents.Append(AddSpeedReferenceForDynamicPlots(yTrace.PointId, yTrace, isFiltered));
			}
			
			if (IsOverlayOn)
			{
				// The orbit overlay is added while the trace has an empty title and Description
				// "2". The original title is then restored and Description set to "1".
				var origTitle = orbitTrace.TraceTitle;
				orbitTrace.TraceTitle = "";
				orbitTrace.Description = "2";
				AddOverlayTrace(plot, orbitContainer, orbitTrace, orbitTrace.NameId + "Overlay");
				orbitTrace.TraceTitle = origTitle;
				orbitTrace.Description = "1";
				
				AddOverlayTrace(plot,  xContainer, xTrace, xTrace.NameId + "Overlay");
				AddOverlayTrace(plot, yContainer, yTrace, yTrace.NameId + "Overlay");
			}

			return plot;
		}

		

		private void BuildXYContainers(ref Location point1, ref Location point2, PlotTypes containerType, Scale scale, out Container xContainer, out Container yContainer, Guid plotId, bool isRecip)
		{
			// Attribute names that are read for each probe's asset.
			const string channelOrientationAttribute = "Orientation";
			const string channelDirectionAttribute = "Direction";
			var point1First = new Container
			{
				Id = Guid.NewGuid(),
				PlotId = plotId,
				ChildId = point1.AssetId,
				Scale = scale,
				UnitId = scale.ScaleType.UnitId,
				PadAutoScale = true,
				Type = containerType == PlotTypes.Orbit ? PlotTypes.OrbitTimebase : containerType,
				NumberOfMajorTicks = 4,
				ParentId = plotId
			};

			var point2First = new Container
			{
				Id = Guid.NewGuid(),
				PlotId = plotId,
				ChildId = point2.AssetId,
				Scale = scale,
				UnitId = scale.ScaleType.UnitId,
				PadAutoScale = true,
				Type = containerType == PlotTypes.Orbit ? PlotTypes.OrbitTimebase : containerType,
				NumberOfMajorTicks = 4,
				ParentId = plotId
			};

			//var point1First attributes
			var orientation = (float)AssetProvider.GetAttributeValue(point1First.ChildId, channelOrientationAttribute,
				AssetProvider.GetServerTime());
			var channelDirection =
				AssetProvider.GetAttributeValue(point1First.ChildId, channelDirectionAttribute, AssetProvider.GetServerTime());

			//var point2First attributes
			var point2Orientation = (float)AssetProvider.GetAttributeValue(point2First.ChildId, channelOrientationAttribute,
				AssetProvider.GetServerTime());
			var point2Direction = AssetProvider.GetAttributeValue(point2First.ChildId, channelDirectionAttribute,
				AssetProvider.GetServerTime());

			// For recip plots, only point1's orientation matters. Exactly 90 makes point1 the X
			// point. Any other value, such as 45, makes point2 the X point and swaps the two refs.
			if (isRecip)
			{
				if (orientation == 90)
				{
					yContainer = point2First;
					xContainer = point1First;
				}
				else
				{
					yContainer = point1First;
					xContainer = point2First;
					var temp = point1;
					point1 = point2;
					point2 = temp;
				}
			}
			else
			{
				// IsYChannel weighs both probes' orientations and directions. True means point1 is
				// the Y channel, so the containers and refs are swapped.
				if (DataConverterHelpers.IsYChannel(orientation, (OrientationDirection)channelDirection, point2Orientation, (OrientationDirection)point2Direction))
				{
					yContainer = point1First;
					xContainer = point2First;
					var temp = point1;
					point1 = point2;
					point2 = temp;
				}
				else
				{
					yContainer = point2First;
					xContainer = point1First;
				}
			}

			// In every branch the swaps leave point1 as the X container's point and point2 as the
			// Y container's point.
			yContainer.NameId = "Y Point";
			xContainer.NameId = "X Point";
		}

		public void BuildTimeContainers(List<Plot> originalPlots, List<Plot> plots, IList<Location> points,
			IList<Location> waveformList, PlotTypes plotFlags, bool isRecipTimebase, NXFilters nxFilter)
		{
			// Results gather here, and BuildTime's null returns are dropped when they are appended
			// to plots.
			var list = new List<Plot>();
			IList<Guid> relevantIds = new List<Guid>();
			foreach (var point in points)
			{
				var pointMeasurements = AssetProvider.GetGuids(point.AssetId, NormevexAFElementType.Measurement);
				// A point with exactly one measurement passes true as useAnyWaveforms, which lets
				// BuildTime build it even when it is async.
				var singleMeasurement = pointMeasurements.Count == 1;
				var isFullTimebaseIdentified = plotFlags.HasFlag(PlotTypes.FullTimeBase);
				foreach (var measurementId in pointMeasurements)
				{
					var isSync = Convert.ToBoolean(AssetProvider.GetAttributeValue(measurementId,
						"Is Synchronous", AssetProvider.GetServerTime()));
					var plotAdded = false;
					// With FullTimeBase set, the filtered and compensated variants are skipped and
					// each measurement is built with the unmodified flags.
					if (!isFullTimebaseIdentified)
					{
						if (isSync && plotFlags.HasFlag(PlotTypes.Filtered))
						{
							// These variant flags do not contain Time, so BuildTime takes its
							// RelationshipBuilder branch for them.
							var filterFlags = PlotTypes.Filtered;
							if (plotFlags.HasFlag(PlotTypes.IsCompensated))
							{
								filterFlags |= PlotTypes.IsCompensated;
							}
							// A filtered plot is built only if an nX amplitude element for the
							// filter exists. Otherwise the measurement falls through to a build
							// with the full plotFlags.
							if (HasAmplitudeForFilter(point.AssetId, nxFilter))
							{
								list.Add(BuildTime(originalPlots, measurementId, singleMeasurement, point, filterFlags,
									nxFilter, isRecipTimebase));
								plotAdded = true;
							}
						}
						else if (isSync && plotFlags.HasFlag(PlotTypes.IsCompensated))
						{
							list.Add(BuildTime(originalPlots, measurementId, singleMeasurement, point, PlotTypes.IsCompensated,
								nxFilter, isRecipTimebase));
							plotAdded = true;
						}
					}

					if (!plotAdded)
					{
						list.Add(BuildTime(originalPlots, measurementId, singleMeasurement, point, plotFlags, nxFilter,
							isRecipTimebase));
					}
					// Add the point primary measurement to the list of already relevant
					relevantIds.Add(measurementId);
				}
			}
			// Build full timebases for unaccounted for waveforms
			foreach (var wf in waveformList)
			{
				// Waveforms already handled as point measurements are skipped; the rest are built
				// with useAnyWaveforms set to true.
				if (relevantIds.Any(w => w == wf.AssetId)) continue;
				var point = AssetProvider.GetParent(wf.AssetId);
				var location = AssetProvider.GetElement(point);
				
				// The waveform is skipped when its parent's element cannot be resolved.
				if(location.IsNotNull())
					list.Add(BuildTime(originalPlots, wf.AssetId, true, location, plotFlags, nxFilter, isRecipTimebase));
			}

			plots.Append(list.Where(c => c != null));
		}

		public Plot BuildTime(List<Plot> originalPlots, Guid<IAsset> wf, bool useAnyWaveforms, Location point, PlotTypes plotTypes, NXFilters nxFilter,
			bool isRecipTimebase = false)
		{
			var isWfSync = Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime()));
			// The default relationship is a single HasTimebaseWaveform link to the waveform with
			// order 0. The filtered and compensated branch below replaces it.
			var relationships = new Tuple<Guid<IAsset>, List<Relationship>>(wf, new List<Relationship>
			{
				new Relationship
				{
					Id = Guid.NewGuid(),
					ChildId = wf,
					TypeId = DataReference.HasTimebaseWaveform,
					Order = 0
				}
			});
			var isFiltered = false;
			var isCompensated = false;
			if (!isWfSync)
			{
				// Async waveforms cannot be filtered or compensated, so both flags are dropped.
				plotTypes = plotTypes.RemoveFlag(PlotTypes.Filtered).RemoveFlag(PlotTypes.IsCompensated);
			}
			var hasMany = plotTypes.HasFlag(PlotTypes.FullTimeBase);
			// With FullTimeBase, only async waveforms are built. Without it, sync waveforms are
			// built, and async ones only when PreferAsync or useAnyWaveforms is true. For example,
			// a sync waveform under FullTimeBase returns null.
			if (hasMany && !isWfSync || (!hasMany && (PreferAsync || useAnyWaveforms || isWfSync)))
			{
				var timeType = DataConverterReference.TimeType;
				// The converter type follows the flags: Filtered gives TimeFilterType, Filtered
				// with IsCompensated gives TimeFilterCompFilterType, and IsCompensated alone gives
				// TimeCompFilterType. If RelationshipBuilder returns null, the method returns
				// null.
				if (isWfSync && !plotTypes.HasFlag(PlotTypes.Time))
				{
					relationships = OrbitTraceFactory.RelationshipBuilder(AssetProvider, plotTypes, point.AssetId, nxFilter, true);
					if (relationships != null)
					{
						if (plotTypes.HasFlag(PlotTypes.Filtered))
						{
							timeType = DataConverterReference.TimeFilterType;
							if (plotTypes.HasFlag(PlotTypes.IsCompensated))
							{
								timeType = DataConverterReference.TimeFilterCompFilterType;
								isCompensated = true;
							}
							isFiltered = true;
						}
						else if (plotTypes.HasFlag(PlotTypes.IsCompensated))
						{
							timeType = DataConverterReference.TimeCompFilterType;
							isCompensated = true;
						}
					}
				}

				// A recip timebase overrides whichever converter type was chosen above.
				if (isRecipTimebase)
				{
					timeType = DataConverterReference.RecipTimeType;
				}

				if (relationships != null)
				{
					relationships.Item2.Append(GetUserEventRelationship(wf));
					const PlotTypes type = PlotTypes.Time;
					// The description is the machine order followed by " Sync" or " Async". It is
					// part of the lookup key, so sync and async plots for one measurement are kept
					// apart.
					var description = GetDescriptionDiscriminator(isWfSync, wf);
					var measurement = AssetProvider.GetElement(wf);
					var plot = GetPlot(originalPlots, type, measurement.AssetId, description);
					plot = plot ?? new Plot(type)
					{
						Id = Guid.NewGuid(),
						AssetId = measurement.AssetId,
						Description = description,
						AssetPath = measurement.NameAndPath,
						NameId = "Time"
					};
					plot.IsFiltered = isFiltered;
					plot.IsCompensated = isCompensated;
					// The title joins the point name and the measurement name with a backslash.
					plot.Title = point.Name + "\\" + measurement.Name;
					var scaleType = GetScaleType(relationships.Item2, PlotTypes.OrbitTimebase, true, false);
					var container = new Container
					{
						Id = Guid.NewGuid(),
						PlotId = plot.Id,
						NameId = "TimeContainer",
						Name = point.Name,
						Title = point.Path,
						PadAutoScale = true,
						Type = PlotTypes.Time,
						NumberOfMajorTicks = 4,
						ChildId = point.AssetId,
						Scale = Scale.CreateFromScaleType(scaleType),
						UnitId = scaleType.UnitId
					};
					// The trace gets its scale from a second CreateFromScaleType call on the same
					// scale type that the container uses.
					var scale = Scale.CreateFromScaleType(scaleType);
					var trace = CreateTrace(relationships.Item1, container.Id, point, new Palette(),
						"TimeTrace", relationships.Item2, scale,
						false);
					trace.IsHydro = IsHydroChannel(point);
					trace.XPath = "TimeOffset";
					trace.SupportsNoData = false;
					container.Traces.Add(trace);
					// Filtered plots are titled by the NX filter; all others take the measurement
					// name.
					trace.TraceTitle = plot.IsFiltered ? $"{nxFilter.ConvertToString()}X Filtered" : measurement.Name;
					trace.ConverterTypeId = timeType;
					if (isRecipTimebase)
					{
						trace.XScaleTypeId = ScaleType.RecipCrankAngleId;
					}
					trace.SubUnitId = GetFillHeaderSubunit(scaleType);

					plot.PlotComponents.Add(container);
					plot.Containers.Add(container);
					plot.PlotComponents.Add(trace);
					// Speed references are keyed on the parent of the relationships' waveform.
					var parentPointGuid = AssetProvider.GetParent(relationships.Item1);
					AddSpeedReferenceForDynamicPlots(parentPointGuid, trace, isFiltered);
					plot.PlotComponents.Append(trace.Relationships);
					if (IsOverlayOn)
					{
						AddOverlayTrace(plot, container, trace, trace.NameId + "Overlay");
					}

					return plot;
				}
			}

			return null;
		}

		private static bool IsHydroChannel(Location chan)
		{
			// A null channel or null category list counts as not hydro.
			if (chan == null) return false;
			if (chan.CategoryStrings == null) return false;
			string hydroChannel = "Setpoint.Category.Element.HydroChannel";

			return chan.CategoryStrings.Contains(hydroChannel);
		}

		private string GetDescriptionDiscriminator(bool isWfSync, Guid<IAsset> assetId)
		{
			var mcOrder = AssetProvider.GetMachineOrder(assetId);
			return string.Concat(mcOrder, isWfSync ? " Sync" : " Async");
		}

		public static int GetFillHeaderSubunit(ScaleType scaleType)
		{
			// Returns 1 for acceleration or velocity unit sets, and 0 for everything else.
			var isAccOrVelocity = UnitSet.IsAcceleration(Guid<UnitSet>.FromRaw(scaleType.UnitSetId)) || UnitSet.IsVelocity(Guid<UnitSet>.FromRaw(scaleType.UnitSetId));
			return isAccOrVelocity ? 1 : 0;
		}

		private bool HasAmplitudeForFilter(Guid<IAsset> assetId, NXFilters nxFilter)
		{
			// Guid.Empty from the lookup means no matching nX amplitude element exists.
			return GetNxAmplitudeElementId(AssetProvider, assetId, nxFilter) != Guid.Empty;
		}

		public static Guid<IAsset> GetNxAmplitudeElementId(IProvider assetProvider, Guid<IAsset> measurementId, NXFilters nxFilter)
		{
			return GetNxElementId(assetProvider, measurementId, "nXAmplitude", nxFilter);
		}

		public static Guid<IAsset> GetNxPhaseElementId(IProvider assetProvider, Guid<IAsset> measurementId, NXFilters nxFilter)
		{
			return GetNxElementId(assetProvider, measurementId, "nXPhase", nxFilter);
		}

		private static Guid<IAsset> GetNxElementId(IProvider assetProvider, Guid<IAsset> measurementId, string propertyType, NXFilters nxFilter)
		{
			// A single server time is used for every attribute read in this lookup.
			var time = assetProvider.GetServerTime();
			//Get all attributes for point
			var attributes = assetProvider.GetGuids(measurementId, NormevexAFElementType.Attribute)
				.Where(meas => assetProvider.GetAttributeValue(meas, "Measurement Type", time).Coalesce(a => a.ToString(), string.Empty)
					.Equals(propertyType, StringComparison.InvariantCultureIgnoreCase));
			Guid<IAsset> guid;

			switch (nxFilter)
			{
				// For 1X and 2X, the first attribute whose nX value, written in invariant culture,
				// equals the filter's string is chosen.
				case NXFilters.Filter1X:
				case NXFilters.Filter2X:
					guid = attributes.FirstOrDefault(meas => (BaseFactory.GetNx(assetProvider, meas)).ToString(CultureInfo.InvariantCulture).Equals(nxFilter.ConvertToString(), StringComparison.InvariantCultureIgnoreCase));
					break;
				case NXFilters.FilterNX:
					// FilterNX picks the first attribute whose nX is neither 1 nor 2. Any other
					// filter value yields Empty.
					guid = attributes.FirstOrDefault(meas => !BaseFactory.GetNx(assetProvider, meas).Equals(1)
					                                         && !BaseFactory.GetNx(assetProvider, meas).Equals(2));
					break;
				default:
					guid = Guid<IAsset>.Empty;
					break;
			}

			return guid;
		}

		protected IEnumerable<Relationship> AddSpeedReferenceForDynamicPlots(Guid<IAsset> measurementId, Trace trace, bool isFiltered = false, bool hasMany = false)
		{
			// Speed references are requested for the single given measurement id.
			var speedRefs = GetSpeedReferenceRelationships(new List<Guid<IAsset>> { measurementId }, hasMany, isFiltered).ToList();
			speedRefs.Each(s =>
			{
				// Each reference is made constant and parented to the trace. A new relationship
				// list with the references appended replaces the trace's list, and the references
				// are also returned for the caller to add to plot components.
				s.RelationshipType = RelationshipTypes.Const;
				s.ParentId = trace.Id;
			});
			trace.Relationships = new List<Relationship>(trace.Relationships).Append(speedRefs).ToList();
			return speedRefs;
		}
	}
}

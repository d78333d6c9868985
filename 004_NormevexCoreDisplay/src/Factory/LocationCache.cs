/*
 * Builds and caches, for one context element at a time, a tree of Location nodes for the points,
 * bearings, throws and cylinders beneath it, along with lookups from a parent element id to its
 * measurement and waveform ids. GetLocations drives everything: when the requested context differs
 * from the stored one, it clears all caches and loads six id sets from the provider.
 * ProcessElements then builds the node list and BuildCache fills the parent-keyed lookups.
 * GetMeasurements and GetWaveforms only read those lookups, so they return empty lists until
 * GetLocations has loaded a context that contains the requested parent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Factory
{
    public class LocationCache
    {
        /// <summary>
        /// Top-level nodes for the current context. This is null until the first context change in
        /// GetLocations and is then rebuilt by ProcessElements, where each bearing takes its two
        /// referenced nodes out of this list as children.
        /// </summary>
        private List<Record> asset_nodes;
        /// <summary>
        /// Guards the context comparison and the whole reload in GetLocations, so two callers
        /// asking for a new context do not rebuild at the same time.
        /// </summary>
        private object _lock = new object();
        private Guid context = Guid.Empty;
        /// <summary>
        /// Maps a parent element id to the ids of its measurement children, grouped by BuildCache
        /// through provider.GetParent and read by GetMeasurements; the waveform lookup below works
        /// the same way for waveforms.
        /// </summary>
        private Dictionary<Guid, IList<Guid>> measurement_cache = new Dictionary<Guid, IList<Guid>>();
        private Dictionary<Guid, IList<Guid>> waveform_cache = new Dictionary<Guid, IList<Guid>>();
        /// <summary>
        /// These three map each id to itself and act as sets of the point (plus bearing), throw and
        /// cylinder ids of the current context; a repeated id just overwrites its entry.
        /// </summary>
        private Dictionary<Guid, Guid> point_cache = new Dictionary<Guid, Guid>();
        private Dictionary<Guid, Guid> throw_cache = new Dictionary<Guid, Guid>();
        private Dictionary<Guid, Guid> cylinder_cache = new Dictionary<Guid, Guid>();
        private IProvider provider;

        public LocationCache(IProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Empties every lookup, replaces the node list with a new empty one and resets the stored
        /// context, so the next GetLocations call for a different context reloads from the
        /// provider.
        /// </summary>
        public void ClearCache()
        {
            measurement_cache.Clear();
            waveform_cache.Clear();
            point_cache.Clear();
            throw_cache.Clear();
            cylinder_cache.Clear();
            asset_nodes = new List<Record>();
            context = Guid.Empty;
        }

        /// <summary>
        /// Gets the locations of AF elements beneath the context element.
        /// </summary>
        /// <returns>The locations of the AF points, bearings, throws and cylinders beneath the context.</returns>
        public IEnumerable<Location> GetLocations(Guid contextId)
        {
            lock(_lock)
            {
                // A repeated call with the same context skips all provider calls and returns the
                // nodes built earlier.
                if (this.context != contextId)
                {
                    Log.AtInfo("LocationCache::Changing Location from {0} to {1}".FormatWith(this.context, contextId));

                    ClearCache();
                    this.context = contextId;

                    IList<Guid> pointElements = null;
                    IEnumerable<Guid> bearingElements = null;
                    IEnumerable<Guid> measurements = null;
                    IEnumerable<Guid> waveforms = null;
                    IEnumerable<Guid> throws = null;
                    IEnumerable<Guid> cylinders = null;

                    // Each loader fills one of the locals above with the ids of one element type
                    // under the context. Only the points are materialised with ToList, because
                    // ProcessElements needs an IList; the other Select projections stay deferred
                    // and run again on every enumeration.
                    var tasks = new List<Action>()
                        {
                            () =>
                                {
                                    Log.Start("Points");
                                    pointElements = provider.GetGuids((Guid<IAsset>)this.context, NormevexAFElementType.Point).Select(g => (Guid)g).ToList();
                                    Log.Lap("Points", "AF Point Load time", true);
                                },
                            () =>
                                {
                                    Log.Start("Bearing");
                                    bearingElements = provider.GetGuids((Guid<IAsset>)this.context, NormevexAFElementType.Bearing).Select(g => (Guid)g);
                                    Log.Lap("Bearing", "AF Bearing Load Time", true);
                                },
                            () =>
                                {
                                    Log.Start("AF Measurement");
                                    measurements = provider.GetGuids((Guid<IAsset>)this.context, NormevexAFElementType.Measurement).Select(g => (Guid)g);
                                    Log.Lap("AF Measurement", "AF Measurement Load Time", true);
                                },
                            () =>
                                {
                                    Log.Start("AF Waveform");
                                    waveforms = provider.GetGuids((Guid<IAsset>)this.context, NormevexAFElementType.Waveform).Select(g => (Guid)g);
                                    Log.Lap("AF Waveform", "AF Waveform Load Time", true);
                                },
                            () =>
                                {
                                    Log.Start("AF Throw");
                                    throws = provider.GetGuids((Guid<IAsset>)this.context, NormevexAFElementType.Throws).Select(g => (Guid)g);
                                    Log.Lap("AF Throw", "AF Throw Load Time", true);
                                },
                            () =>
                                {
                                    Log.Start("AF Cylinder");
                                    cylinders = provider.GetGuids((Guid<IAsset>)this.context, NormevexAFElementType.Cylinders).Select(g => (Guid)g);
                                    Log.Lap("AF Cylinder", "AF Cylinder Load Time", true);
                                }
                        };

                    // The loaders run one after another (parallel: false), and all of them must
                    // finish before ProcessElements reads the locals they assign.
                    tasks.RunForEach(a => a(), parallel: false);
                    // ProcessElements fills asset_nodes and returns its list of additional
                    // measurement ids, which BuildCache receives ahead of the context's own
                    // measurements.
                    var additional_measurements = ProcessElements(this.context, pointElements, bearingElements, throws, cylinders);
                    BuildCache(pointElements.Append(bearingElements), additional_measurements.Append(measurements), waveforms, throws, cylinders);

                }
            }

            // Reached on both the reload path and the cached path; the nodes are handed out as
            // Location values.
            return asset_nodes.Clone().Cast<Location>();
        }

        /// <summary>
        /// Pre-populate the location cache with asset nodes.
        /// </summary>
        /// <returns>Measurements associated with Bearings.</returns>
        private IList<Guid> ProcessElements(Guid contextElement, IList<Guid> pointElements, IEnumerable<Guid> bearingElements, IEnumerable<Guid> throwElements, IEnumerable<Guid> cylinderElements)
        {
            // Points, throws and cylinders are added first so that the bearing loop below can find
            // the elements a bearing references among them.
            var additional_measurements = new List<Guid>();
            foreach (var element in pointElements)
            {
                this.asset_nodes.Add(this.GetLocation(contextElement, element, NormevexAFElementType.Point));
            }

            foreach (var etm in throwElements)
            {
                this.asset_nodes.Add(this.GetLocation(contextElement, etm, NormevexAFElementType.Throws));
            }

            foreach (var cem in cylinderElements)
            {
                this.asset_nodes.Add(this.GetLocation(contextElement, cem, NormevexAFElementType.Cylinders));
            }

            // The provider version decides which attribute names hold a bearing's two referenced
            // element ids.
            var version = provider.GetVersion();


            foreach (var bearing in bearingElements) {
                var bng_loc = GetLocation(contextElement, bearing, NormevexAFElementType.Bearing); 

                var firstBearing = Guid.Empty;
                var secondBearing = Guid.Empty;

                // Versions up to 2 read the X and Y attributes, and later versions read
                // BearingSecondId and BearingFirstId. The cast unboxes the value, so a null
                // attribute throws NullReferenceException and a non-Guid value throws
                // InvalidCastException.
                if (version <= 2) {
                    secondBearing = (Guid)provider.GetAttributeValue((Guid<IAsset>)bearing, "Y", provider.GetServerTime());
                    firstBearing = (Guid)provider.GetAttributeValue((Guid<IAsset>)bearing, "X", provider.GetServerTime());
                }
                else {
                    secondBearing = (Guid)provider.GetAttributeValue((Guid<IAsset>)bearing, "BearingFirstId", provider.GetServerTime());
                    firstBearing = (Guid)provider.GetAttributeValue((Guid<IAsset>)bearing, "BearingSecondId", provider.GetServerTime());
                }


                // The search covers every node already in the list, not only points, and takes the
                // first node whose AssetId matches.
                var fb_loc = asset_nodes.FirstOrDefault(r => (r as Location).AssetId == firstBearing) as Location;
                var sb_loc = asset_nodes.FirstOrDefault(r => (r as Location).AssetId == secondBearing) as Location;

                // A found node is moved: it leaves the top level and reappears only as a child of
                // the bearing. A referenced element that was not loaded gets a new Point location,
                // and its measurements are requested from the provider. Example: nodes [A, B, C]
                // plus a bearing referencing A and B end as [C, Bearing{A, B}].
                if(fb_loc != null)
                    asset_nodes.Remove(fb_loc);
                else {
                    additional_measurements.Append(provider.GetGuids((Guid<IAsset>)firstBearing, NormevexAFElementType.Measurement).Select(m => (Guid)m)); 
                    fb_loc = GetLocation(contextElement, firstBearing, NormevexAFElementType.Point);
                }

                if(sb_loc != null)
                    asset_nodes.Remove(sb_loc);
                else {
                    additional_measurements.Append(provider.GetGuids((Guid<IAsset>)secondBearing, NormevexAFElementType.Measurement).Select(m => (Guid)m));
                    sb_loc = GetLocation(contextElement, secondBearing, NormevexAFElementType.Point);
                }

                // The bearing node always gets two children in first-then-second order, whether
                // they were moved from the list or created here.
                bng_loc.ChildLocations = new ObservableCollection<Location>() { fb_loc, sb_loc };
                asset_nodes.Add(bng_loc);
            }

            return additional_measurements;
        }

        
        /// <summary>
        /// Gets the measurements for the specified element.
        /// </summary>
        /// <param name="id">A Guid of the element base for which to obtain associated measurements.</param>
        /// <returns>An enumeration of Locations representing measurements.</returns>
        public virtual IList<Location> GetMeasurements(Guid id)
        {
            // Any id with no cached measurement children, including every id before the first
            // GetLocations load, gives an empty list.
            if(!measurement_cache.ContainsKey(id))
            {
                Log.AtDebug("Measurement Not Found");
                return new List<Location>();
            }

            var measurements = measurement_cache[id];
            IList<Location> locations = new List<Location>();
            // Each measurement is both ancestor and leaf, so its path runs from the element to
            // itself, and every call creates Locations with fresh random Ids.
            measurements.Each(meas => locations.Add(GetLocation(meas, meas, NormevexAFElementType.Measurement)));
            return locations;
        }

        public IList<Location> GetWaveforms(Guid id)
        {
            // Mirrors GetMeasurements over waveform_cache: an unknown parent gives an empty list,
            // and each waveform id becomes a new Location typed Waveform.
            if (!waveform_cache.ContainsKey(id))
            {
                Log.AtDebug("Waveform Not Found");
                return new List<Location>();
            }

            var waveforms = waveform_cache[id];
            IList<Location> locations = new List<Location>();
            waveforms.Each(wf => locations.Add(GetLocation(wf, wf, NormevexAFElementType.Waveform)));
            return locations;
        }

        /// <summary>
        /// Add Guids to the Hash cache keyed on the immediate parent's id
        /// </summary>
        private void BuildCache(IList<Guid> points, IEnumerable<Guid> measurements, IEnumerable<Guid> waveforms, IEnumerable<Guid> throws, IEnumerable<Guid> cylinders)
        {
            // The ids passed as points include the bearing ids joined on in GetLocations.
            foreach (Guid guid in points)
            {
                point_cache[guid] = guid;
            }

            // One provider GetParent call per measurement groups it under its immediate parent.
            // Each parent's list keeps arrival order and keeps an id twice if it arrives twice.
            // Example: m1 and m2 both under point P give measurement_cache[P] = [m1, m2].
            foreach (var elt in measurements)
            {
                var parent = this.provider.GetParent((Guid<IAsset>)elt);

                if (!measurement_cache.ContainsKey(parent))
                {
                    measurement_cache[parent] = new List<Guid>();
                }

                measurement_cache[parent].Add(elt);
            }

            Log.AtDebug("measurement_cache now has: " + measurement_cache.Count);

            foreach (var elt in waveforms)
            {
                var parent = this.provider.GetParent((Guid<IAsset>)elt);

                if (!waveform_cache.ContainsKey(parent))
                {
                    waveform_cache[parent] = new List<Guid>();
                }

                waveform_cache[parent].Add(elt);
            }

            foreach (var etm in throws) 
            {
                throw_cache[etm] = etm;
            }

            foreach (var cem in cylinders)
            {
                cylinder_cache[cem] = cem;
            }
        }

        /// <summary>
        /// Creates a location instance.
        /// </summary>
        /// <param name="ancestor">The leaf region's parent.</param>
        /// <param name="leaf">The element for which to generate a Location object.</param>
        private Location GetLocation(Guid ancestor, Guid leaf, NormevexAFElementType type)
        {
            // Each node costs two provider calls: one for the path from ancestor down to leaf,
            // then one for the leaf's name.
            var path = provider.GetPath((Guid<IAsset>)ancestor, (Guid<IAsset>)leaf);
            var name = provider.GetName((Guid<IAsset>)leaf);

            // Each Location gets a new random Id, so two calls for the same leaf give distinct
            // objects that share AssetId, name and path; nodes start selected.
            return new Location()
            {
                Id = Guid.NewGuid(),
                AssetId = (Guid<IAsset>)leaf,
                Name = name,
                Path = path,
                IsSelected = true,
                AssetType = type
            };
        }
    }
}

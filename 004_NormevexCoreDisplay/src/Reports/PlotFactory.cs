/*
 * Resolves a path to a location and builds that location's plots. Get parses the path relative to
 * the first Location in the edit store and stores the path's filters in the static
 * BaseFactory.TrendFilters. It then passes the location, the location store's plot locations and
 * an empty plot list to every injected plot factory, and returns the first plot produced.
 * GetLocation runs the same parse but returns only the location's asset id.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.PlotFactory;
using Normevex.CoreDisplay.Plots;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.CoreDisplay.Reports
{
    public class PlotFactory : IClientService
    {
        private readonly IList<Tuple<List<Core.Model.Record >, IPlotFactory>> factories;
        private readonly IProvider provider;
        private readonly IStore editStore;
        private readonly IStore locationStore;

        public PlotFactory(IEnumerable<IPlotFactory> factories, IStore editStore, IStore locationStore, IProvider provider)
        {
            // Each injected factory is paired with a new, empty record list of its own.
            this.factories = factories.Select(f => Tuple.Create(new List<Core.Model.Record>(), f)).ToList();
            this.provider = provider;
            this.editStore = editStore;
            this.locationStore = locationStore;
        }

        public Plot Get(string path)
        {
            var currentLocation = editStore.All<Location>(new Location()).FirstOrDefault();
            var parser = new CmsUriParser(this.provider);

            var location = parser.ParseRelative(currentLocation, path);
            // This value is static, so it is set before the factories run and is overwritten by
            // each call to Get.
            BaseFactory.TrendFilters = parser.GetFilters(path);
            var rootPlots = CreatePlots(location, location, new List<Plot>());

            // This is null when the path resolves to nothing, to a bookmark, or to a location with
            // no plot locations, or when no factory returns a plot.
            var root = rootPlots.FirstOrDefault();

            if (root != null)
            {
                root.UseActiveRecord = true;
                foreach (var plotComponent in root.PlotComponents)
                {
                    plotComponent.UseActiveRecord = true;
                }
            }
            return root;
        }

        public Guid GetLocation(string path)
        {
            var currentLocation = editStore.All<Location>(new Location()).FirstOrDefault();
            var parser = new CmsUriParser(this.provider);

            var location = parser.ParseRelative(currentLocation, path);

            // A path that does not resolve gives Guid.Empty instead of an exception.
            if (location != null)
            {
                return location.AssetId;
            }
            return Guid.Empty;
        }

        private List<Plot> CreatePlots(Location root, Location currentContext, IList<Plot> origPlots)
        {
            if (root == null || root.IsBookmarkLocation)
            {
                return new List<Plot>();
            }

            var plotLocations = FactoryLocations.GetLocations(root, locationStore);
            if (!plotLocations.PlotLocations.Any())
            {
                return new List<Plot>();
            }

            return ProcessFactories(factories, root.Types, plotLocations, root, currentContext, origPlots);
        }

        private static List<Plot> ProcessFactories(IEnumerable<Tuple<List<Core.Model.Record >, IPlotFactory>> factories, int types, FactoryLocations plotLocations, Location rootLocation, Location currentContext, IList<Plot> origPlots)
        {
            // Failures are queued so that every factory still runs; if any failed, the plots from
            // the others are discarded and all errors are thrown together.
            var exceptionQueue = new Queue<Exception>();
            var plots = new List<Plot>();

            foreach (var f in factories)
            {
                try
                {
                    var results = f.Item2.CreatePlots((uint)types, rootLocation, currentContext, plotLocations, origPlots);
                    foreach (var r in results)
                    {
                        // Each plot takes the root location's auto-scale setting.
                        r.AutoScale = rootLocation.IsAutoScaled;
                    }
                    plots.AddRange(results);
                }
                catch (Exception e)
                {
                    exceptionQueue.Enqueue(e);
                }
            }

            if (exceptionQueue.Count > 0)
            {
                throw new AggregateException(exceptionQueue);
            }

            return plots;
        }

        /// <summary>
        /// The body is empty, so Get and GetLocation do not depend on it being called.
        /// </summary>
        public void Start()
        {
        }
    }
}

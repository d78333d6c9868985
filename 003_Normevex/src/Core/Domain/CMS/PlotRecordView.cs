/*
 * Builds a read-only view that joins each Plot with its containers, traces and relationships. The
 * query object from GetQuery loads sets of views through All, which pulls whole tables and
 * attaches children in memory. Single records go through ConvertFrom, which relies on the Plot's
 * own AppendComponents. Prepare then wires containers, traces, scales and relationships together,
 * and runs once per instance.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Meta = Normevex.Core.Model.Meta;
using Newtonsoft.Json;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using ProtoBuf;


namespace Normevex.Core.Domain.CMS
{

	[Serializable]
	[Meta.Composite]
	public class PlotRecordView : Record, IViewSelectable, IChild2
	{
		private Plot plot;
		private bool prepared;
        /// <summary>
        /// Bit mask of plot types to include in All; 0 means every plot.
        /// </summary>
        private int relevantPlotTypes;

		[DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public Plot Plot
		{
			get => plot;
			set => Set(ref plot, value);
		}

        [DataMember]
	    public int RelevantPlotTypes
	    {
            get => relevantPlotTypes;
            set => base.Set(ref relevantPlotTypes, value);
        }
        public override IList<Record> GetBranch(IRepository repository) => Plot.GetBranch(repository);

	    public override IList<Record> GetItems()
	    {
		    IList<Record> items = new List<Record> {this};
		    if (plot != null)
		    {
			    items.Append(plot);
			    items.Append(Plot.PlotComponents);
		    }
		    return items;
	    }

		/// <summary>
		/// Pairs this view with Plot records: All loads the full set, the selector lists the
		/// records behind a view, and ConvertFrom wraps a single Record.
		/// </summary>
		protected override IQueryableRecord GetQuery() => new CustomRecordQuery<PlotRecordView>(
            this, typeof(Plot), All, 
            view => view.GetItems(), 
            ConvertFrom);

        /// <summary>
        /// Falls back to an empty Plot, so callers never get null from here.
        /// </summary>
        public override Record GetRoot() => this.Plot ?? new Plot();

		private IEnumerable<PlotRecordView> All(IRepository repo)
		{
			// Loads all four tables once, so the per-plot loops below filter in memory instead of
			// querying per plot.
			var rels = repo.All<Relationship>().ToList();
			var traces = repo.All<Trace>().ToList();
			var containers = repo.All<Container>().ToList();
            var plots = repo.All<Plot>().ToList();

            Log.AtDebug($"PlotRecordView REPO ALL: plots {plots.Count} containers: {containers.Count}");
			var results = new List<PlotRecordView>();
			foreach (var plot in plots)
			{
		        // Example: with RelevantPlotTypes 6, a plot whose Types is 4 gives 4 & 6 = 4 and
		        // is kept, while Types 1 gives 0 and is skipped.
		        if (RelevantPlotTypes == 0 || (plot.Types & RelevantPlotTypes) > 0)
		        {
                    var result = new PlotRecordView { Id = plot.Id, Plot = plot.Clone<Plot>() };
                    IList<Container> relevantContainers = new List<Container>();

                    // Containers belong to a plot through PlotId.
                    foreach (var c in containers.Where(c => c.PlotId == plot.Id))
                        relevantContainers.Add(c.Clone<Container>());

                    result.Plot.PlotComponents.Append(relevantContainers);

                    // Each container gets its parent set and its traces matched on ContainerId.
                    // Each trace gets its parent and the relationships whose ParentId is its Id.
                    // Relationships and traces are then appended to PlotComponents as well, so
                    // that list holds every record of the plot.
                    foreach (var container in result.Plot.ContainerPlotComponents)
                    {
                        container.Parent = result.Plot;
                        container.Traces.Append(traces.Where(t => container.Id == t.ContainerId));

                        foreach (var trace in container.Traces)
                        {
                            trace.Parent = container;
                            trace.Relationships = rels.Where(r => trace.Id == r.ParentId).ToList();
                            result.Plot.PlotComponents.Append(trace.Relationships);
                        }
                        result.Plot.PlotComponents.Append(container.Traces);
                    }
				    results.Add(result);
                }
			}

			return results;
		}

		private static PlotRecordView ConvertFrom(IRepository repo, Record rec)
		{
            try
			{
				// A record that is not a Plot gives null here, so the method returns null.
				var plot = rec as Plot;
				if (plot.IsNull())
					return null;
				var result = new PlotRecordView { Id = plot.Id, Plot = plot.Clone<Plot>() };
				// Replaces PlotComponents with the set AppendComponents builds from the
				// repository.
				result.Plot.PlotComponents = new ObservableCollection<Record>(result.Plot.AppendComponents(repo));
                return result;
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into a null result, so callers must handle
                // null.
                ex.Log( $"yo retrieving plot record view failed");
                return null;
            }
		}

		// IViewSelectable
		[IgnoreDataMember]
		[SubSonicIgnore]
        [ProtoIgnore]
        public string ViewName => string.Empty;

	    /// <summary>
	    /// Maps onto the plot's LocationId; reads give Guid.Empty and writes are ignored while Plot
	    /// is null.
	    /// </summary>
	    [Meta.Parent(type: typeof(Location), Where = ValidationIn.Design)]
        [Meta.DualPurpose("Plot.LocationId")]
		public Guid ParentId
		{
			get => this.Plot?.LocationId ?? Guid.Empty;
			set { if (this.Plot != null) this.Plot.LocationId = value; }
		}

        public void Prepare()
        {
            // The flag stops a second call on the same instance from wiring the plot again.
            if (!prepared)
            {
                Prepare(plot);
                prepared = true;
            }
        }

        public static void Prepare(Plot plot)
        {
            // Sorted once, so each container's Traces end up in SortKey order.
            var traces = plot.Traces.OrderBy(t => t.SortKey).ToList();
            plot.ContainerPlotComponents.ForEach(c =>
            {
                plot.Containers.Add(c);
                // Cleared before refilling, so repeated preparation does not duplicate traces.
                c.Traces.Clear();
                c.Traces.Append(traces.Where(t => t.ContainerId == c.Id));

                var scale = plot.Scales.FirstOrDefault(s => s.Id == c.ScaleId);
                // With no matching ScaleId, the container keeps whatever Scale it had.
                if (scale != null)
                {
                    c.Scale = scale;
                }
            });

            foreach (var trace in traces)
            {
                // Replaces the trace's relationships with those whose ParentId is the trace's Id.
                trace.Relationships = new List<Relationship>(plot.Relationships.Where(r => r.ParentId == trace.Id));
                var scale = plot.Scales.FirstOrDefault(s => s.Id == trace.ScaleId);
                if (scale != null)
                {
                    trace.Scale = scale;
                }
            }

            // Calls the AutoScale setter with its current value, so any logic in that setter runs
            // after scales are attached.
            plot.AutoScale = plot.AutoScale;
        }
	}
}

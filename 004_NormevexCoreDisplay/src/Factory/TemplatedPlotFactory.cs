/*
 * Builds plots from templates: for each asset that carries a template name, it finds the stored
 * templates with that name, loads the plot each template's child relationships point to, and binds
 * that plot's traces and relationships to the asset and its elements. RetrievePlots gives Create
 * to the base GetOrCreateOrUpdate. For each plot, Create then runs GetTemplatedPlot,
 * AssignTraceColors, ReplaceTraceRelationshipsForXYCoordinateTemplates, Record.ReassignIds and
 * UpdatePlotComponentsWithAssetClones in that order. The cloning steps read relationship
 * ChildSource strings of the form Template:Attribute: the prefix chooses which element's AssetId a
 * clone points at, and only the suffix is kept. The PreferenceStore and AssetProvider from the
 * base class are shared by all steps.
 */
namespace Normevex.CoreDisplay.Factory
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.CoreDisplay.Plots;
    using Normevex.CoreDisplay.ViewModels;

    #endregion

    public class TemplatedPlotFactory : BaseFactory
    {
        

        /// <summary>
        /// The base constructor takes the stores in a different order than this one receives them,
        /// and gets null as its fourth argument.
        /// </summary>
        public TemplatedPlotFactory(
            IProvider assetProvider, IStore prefsConfig, IStore locationStore)
            : base(prefsConfig, assetProvider, locationStore, null)
        {
            // The base class reads RelevantFlags, and RetrievePlots passes them to
            // GetOrCreateOrUpdate as the flags this factory answers to.
            this.RelevantFlags = 536870912u;
        }

        #region Methods

        protected override IList<Plot> RetrievePlots(
            uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots)
        {
            // Only the asset list and the root location's Id reach Create. The lambda ignores its
            // own argument, and plotFlags and currentContext are not read here.
            return this.GetOrCreateOrUpdate(
                RelevantFlags, c => Create(locations.Assets.ToList(), rootLocation.Id), origPlots);
        }

        private IList<Location> GetAssetsWithTemplates(IList<Location> assets)
        {
            IList<Location> assetsWithTemplates = new List<Location>();
            // A null asset list yields an empty result instead of an exception.
            if (assets.IsNotNull())
            {
                foreach (var asset in assets)
                {
                    if (asset.Template.IsNotNullOrEmpty())
                    {
                        assetsWithTemplates.Add(asset);
                    }

                    // Recurses into each asset's children from AssetProvider and hands that result
                    // to Append. The asset itself is kept only when its Template is non-empty.
                    assetsWithTemplates.Append(GetAssetsWithTemplates(AssetProvider.GetChildren(asset)));
                }
            }

            return assetsWithTemplates;
        }

        private IList<Plot> Create(IList<Location> assets, Guid locationId)
        {
            var plots = new List<Plot>();

            // All stored templates are loaded once per Create call. They are used both for name
            // matching and by the X/Y coordinate step.
            List<Template> templates = PreferenceStore.All<Template>(new Template()).ToList();

            var assetsWithTemplates = GetAssetsWithTemplates(assets);
            // An asset reachable by more than one path is processed once, keyed by Id.
            var distinctAssets = assetsWithTemplates.DistinctBy(x => x.Id);

            foreach (var asset in distinctAssets)
            {
                foreach (var template in templates)
                {
                    // Matching is by exact name. If two templates share the asset's template name,
                    // the asset gets plots from both.
                    if (template.Name == asset.Template)
                    {
                        // Each child relationship of the template leads to one plot, so a template
                        // with three relationships gives the asset three plots.
                        var relationships = PreferenceStore.GetSome<Relationship>(
                            Descriptor.Children<Relationship>(template));
                        foreach (var rel in relationships)
                        {
                            var plotComponent = this.GetTemplatedPlot(locationId, asset, rel);
                            this.AssignTraceColors(plotComponent);

                            // This runs before ReassignIds and cloning, so the relationships it
                            // adds are included when UpdatePlotComponentsWithAssetClones groups
                            // relationships by ParentId.
                            this.ReplaceTraceRelationshipsForXYCoordinateTemplates(asset, templates, plotComponent);

                            // The plot and its components are passed together so that the plot's
                            // Id is reassigned along with theirs.
                            Record.ReassignIds(plotComponent.PlotComponents.ToList().Append(plotComponent), false);
                            
                            UpdatePlotComponentsWithAssetClones(asset, plotComponent);

                            plots.Add(plotComponent);
                        }
                    }
                }
            }


            return plots;
        }

        // When a Trace is using a Relationship with X & Y-Coordinates both AF Templated the Trace Relationships to both AF Template Ids need to be appended to the single trace relationship.
        private void ReplaceTraceRelationshipsForXYCoordinateTemplates(Location asset, IList<Template> templates, Plot plot)
        {
            // Templates are split by category so that each selected id below is looked up only
            // among templates of the matching coordinate kind.
            var xCoords = templates.Where(temp => temp.Category == TemplateCategory.XCoordinate);
            var yCoords = templates.Where(temp => temp.Category == TemplateCategory.YCoordinate);

            var traceTemplateOptions = PreferenceStore.All<TemplateOption>(new TemplateOption()).ToList();
            var xTemplateOptionForTrace = traceTemplateOptions.FirstOrDefault(tOp => tOp.Category == TemplateCategory.XCoordinate);
            var yTemplateOptionForTrace = traceTemplateOptions.FirstOrDefault(tOp => tOp.Category == TemplateCategory.YCoordinate);

            // Both an X and a Y template option must exist; otherwise the plot's relationships are
            // left as they are.
            if (xTemplateOptionForTrace.IsNull() || yTemplateOptionForTrace.IsNull())
            {
                return;
            }

            var xTemplateOptionSelectedTemplateId = xTemplateOptionForTrace.SelectedTemplateId;
            var yTemplateOptionSelectedTemplateId = yTemplateOptionForTrace.SelectedTemplateId;

            var xTemplate = xCoords.FirstOrDefault(xCordTemplate => xCordTemplate.Id == xTemplateOptionSelectedTemplateId);
            var yTemplate = yCoords.FirstOrDefault(yCordTemplate => yCordTemplate.Id == yTemplateOptionSelectedTemplateId);

            // The selected ids must each match a template of the right category, or nothing
            // changes.
            if (xTemplate.IsNull() || yTemplate.IsNull())
            {
                return;
            }

            var xRelationships = PreferenceStore.GetSome<Relationship>(Descriptor.Children<Relationship>(xTemplate)).ToList();
            var yRelationships = PreferenceStore.GetSome<Relationship>(Descriptor.Children<Relationship>(yTemplate)).ToList();

            // X and Y relationships are grouped by ChildId, so a trace referenced from both
            // templates gets one group holding both relationships. ToList fixes the groups before
            // ChildId is overwritten below.
            var traceToRelationshipsGroups =
                xRelationships.Append(yRelationships).GroupBy(r => r.ChildId).ToList();

            // The plot's existing relationships are removed only when there is at least one
            // replacement group.
            if (traceToRelationshipsGroups.Count == 0)
            {
                return;
            }

            // Iterates over a copied list, so the removals do not alter the sequence being walked.
            new List<Record>(plot.PlotComponents).Where(p => p is Relationship).Each((rel) =>
                {
                    plot.PlotComponents.Remove(rel);
                });

            foreach (var traceToRelationshipsCoordinateGroup in traceToRelationshipsGroups)
            {
                var trace = plot.PlotComponents.FirstOrDefault(t => t.Id == traceToRelationshipsCoordinateGroup.Key) as Trace;
                // Groups whose key matches no trace in this plot are dropped. For example, with
                // groups for T1 and T2 and only trace T1 in the plot, just T1's relationships are
                // re-added.
                if (trace.IsNotNull())
                {
                    var traceRelationships = traceToRelationshipsCoordinateGroup.ToList();
                    var newRelationshipParentId = trace.Id;

                    // Each kept relationship is re-pointed from trace to asset: ParentId becomes
                    // the trace's Id and ChildId the asset's AssetId.
                    traceRelationships.Each(rel => rel.ParentId = newRelationshipParentId);

                    traceRelationships.Each(rel => rel.ChildId = asset.AssetId);

                    traceRelationships.Each(rel => plot.PlotComponents.Add(rel));
                }
            }
        }

        // END: When a Trace is using a Relationship with X & Y-Coordinates both AF Templated the Trace Relationships to both AF Template Ids need to be appended to the single trace relationship.

        private Plot GetTemplatedPlot(Guid locationId, Location asset, Relationship relationship)
        {
            // getting a copy of the plot;
            var plot = PreferenceStore.Single<PlotRecordView>(relationship.ChildId).Plot;

            // The asset path becomes both the stored path and the title, so each plot is labelled
            // by the asset it was built for.
            plot.AssetPath = this.AssetProvider.GetPath(asset.AssetId, true);
            plot.Title = plot.AssetPath;
            plot.AssetId = asset.AssetId;
            plot.LocationId = locationId;

            foreach (var container in plot.ContainerPlotComponents)
            {
                container.AssetId = asset.AssetId;
                // Containers without a scale get one built from the scale type resolved for
                // CompressorMapRcId. ScaleType.Empty is used when that type does not resolve.
                if (container.Scale.IsNull())
                {
                    var type = ScaleType.Resolve(ScaleType.CompressorMapRcId);
                    if (type.IsNull())
                    {
                        type = ScaleType.Empty;
                    }
                    container.Scale = Scale.CreateFromScaleType(type);
                }
            }

            return plot;
        }

        /*fetch trace asset templates and assignt clone of the asset, 
         * so that they will get added made de-duplicated location*/

        private void UpdatePlotComponentsWithAssetClones(Location asset, Plot plot)
        {
            // Relationships are grouped by ParentId, which is the owning trace's Id. ToList fixes
            // the groups before CloneBranch removes and adds components.
            var traceToRelationshipsGroups
                = plot.Relationships.GroupBy(r => r.ParentId).ToList();

            // The template-to-asset map is built once for the whole plot and shared by every
            // CloneBranch call.
            var traceAssetTemplateIds = GetTemplateAssetIds(asset, traceToRelationshipsGroups);

            foreach (var traceToRelationshipsGroup in traceToRelationshipsGroups)
            {
                var traceRelationship =
                    traceToRelationshipsGroup.FirstOrDefault(item => item.RelationshipType == RelationshipTypes.Trace);

                var cloneAssetTemplateName = GetTemplateName(traceRelationship);
                if (cloneAssetTemplateName.IsNotNullOrEmpty())
                {
                    // First needs a component whose Id equals the group key and throws when none
                    // exists.
                    var trace = plot.PlotComponents.First(r => r.Id == traceToRelationshipsGroup.Key) as Trace;
                    var traceRelationships = traceToRelationshipsGroup.ToList();

                    this.CloneBranch(asset, trace, traceRelationships, cloneAssetTemplateName, plot, traceAssetTemplateIds);
                }
            }
        }

        private void CloneBranch(Location asset, Trace trace, List<Relationship> traceRelationships, string cloneTemplateName, Plot plot, Dictionary<string, Guid> templateAssetIdMap)
        {
            // Cloning targets are the asset's elements whose Template equals the name taken from
            // the trace relationship's ChildSource prefix.
            var locationsToClone = GetLocationsToClone(asset, cloneTemplateName);

            // The original trace and its relationships are removed before the loop. With no
            // matching locations, they are gone and nothing replaces them.
            traceRelationships.Each(r => plot.PlotComponents.Remove(r));
            plot.PlotComponents.Remove(trace);

            foreach (var locationToClone in locationsToClone)
            {
                //clone trace and relationship
                var traceRelationshipsClones = traceRelationships.Clone();
                var traceClone = trace.Clone<Trace>();

                foreach (var traceRelationshipsClone in traceRelationshipsClones)
                {
                    // For "Pump:Flow" the prefix is "Pump". A ChildSource without a colon yields
                    // the whole string from both First and Last, so it stays unchanged below.
                    var childSourceTemplateName = traceRelationshipsClone.ChildSource.Split(':').First();

                    if (cloneTemplateName == childSourceTemplateName)
                    {
                        // A relationship on the clone template follows the current clone location.
                        // Other prefixes fall back to the single asset mapped for that template,
                        // and unmapped ones keep their ChildId.
                        traceRelationshipsClone.ChildId = locationToClone.AssetId;
                    }
                    else
                    {
                        if (templateAssetIdMap.ContainsKey(childSourceTemplateName))
                        {
                            var templateAssetId = templateAssetIdMap[childSourceTemplateName];
                            traceRelationshipsClone.ChildId = templateAssetId;
                        }
                    }

                    // Keeps only the attribute part, so "Pump:Flow" becomes "Flow" once the asset
                    // has been bound.
                    traceRelationshipsClone.ChildSource = traceRelationshipsClone.ChildSource.Split(':').Last();
                }

                traceClone.ChildId = locationToClone.AssetId;

                // The clones get ids of their own through ReassignIds with true, unlike the false
                // used in Create. Two matching pump elements therefore give two separate traces,
                // each with its own relationships.
                Record.ReassignIds(new List<Record>(traceRelationshipsClones).Append(traceClone), true);

                plot.PlotComponents.Append(traceRelationshipsClones);
                plot.PlotComponents.Append(traceClone);
            }
        }

        private Dictionary<string, Guid> GetTemplateAssetIds(Location asset, List<IGrouping<Guid, Relationship>> traceToRelationshipsGroupings)
        {

            var templateAssetIdMap = new Dictionary<string, Guid>();
            var childSourceTemplateNames = new List<string>();


            foreach (var traceToRelationshipsGroup in traceToRelationshipsGroupings)
            {
                var traceRelationships = traceToRelationshipsGroup.ToList();
                foreach (var traceRelationship in traceRelationships)
                {
                    var split = traceRelationship.ChildSource.Split(':');
                    // Only ChildSource values with exactly two colon-separated parts add a
                    // template name, so "A:B:C" and "Flow" are ignored.
                    if (split.Count() == 2)
                    {
                        childSourceTemplateNames.Add(split.First());
                    }
                }
            }

            childSourceTemplateNames = childSourceTemplateNames.Distinct().ToList();
            var elements = this.AssetProvider.GetElements(asset.AssetId);
            // When GetElements does not return the asset itself, the asset is passed to Append
            // before the scan.
            if (elements.FirstOrDefault(item => item.AssetId == asset.AssetId).IsNull())
            {
                elements.Append(asset);
            }
            foreach (var location in elements)
            {
                foreach (var templateName in childSourceTemplateNames)
                {
                    if (location.Template == templateName)
                    {
                        // If several elements share a template, the one met last in enumeration
                        // order overwrites earlier entries.
                        templateAssetIdMap[templateName] = location.AssetId;
                    }
                }
            }

            return templateAssetIdMap;
        }

        private string GetTemplateName(Relationship relationship)
        {
            var cloneAssetTemplateName = string.Empty;

            if (relationship.IsNotNull())
            {
                var split = relationship.ChildSource.Split(':');
                // "Pump:Flow" gives "Pump". Any other number of parts is logged as an error and
                // yields an empty name.
                if (split.Count() == 2)
                {
                    cloneAssetTemplateName = split.First();
                }
                else
                {
                    Log.AtError("Using a Relationship defined in model having a ChildSource not formatted correctly. Must format ChildSource with AFTemplate:Attribute to work with TemplatePlotFactory.");
                }
            }
            else
            { 
                Log.AtError("No HasAttribute relationship defined containing a ChildSource with the AFTemplate:Attribute format. Must format ChildSource on a HasAttribute relationship with AFTemplate:Attribute to work with TemplatePlotFactory.");
            }
            

            // An empty result tells UpdatePlotComponentsWithAssetClones to leave that trace group
            // uncloned.
            return cloneAssetTemplateName;
        }

        private List<Location> GetLocationsToClone(Location cloneSubject, string templateName)
        {
            var templateAssets = new List<Location>();

            var assets = AssetProvider.GetElements(cloneSubject.AssetId);
            // Uses the same element lookup as GetTemplateAssetIds, including the step that appends
            // the asset when it is missing.
            if (assets.FirstOrDefault(item => item.AssetId == cloneSubject.AssetId).IsNull())
            {
                assets.Append(cloneSubject);
            }
            foreach (var location in assets)
            {
                if (location.Template == templateName)
                {
                    templateAssets.Add(location);
                }
            }

            // Duplicates by Id are removed so that no location gets two trace clones.
            return templateAssets.DistinctBy(item => item.Id).ToList();
        }

        // overridden
        protected override void AssignTraceColors(Plot plot)
        {
            // A fresh palette is created for each plot, so colour assignment starts over for every
            // plot.
            var palette = new Palette();
            foreach (var trace in plot.Traces)
            {
                // The name checks are independent, not else-if, so a NameId that contains several
                // phrases gets the colour of the last matching check.
                if (trace.NameId.Contains("Operating"))
                {
                    // Only "Operating" traces have their line style changed. The other checks set
                    // colour alone.
                    trace.LineStyle = 7;
                    trace.LineColor = palette.Get();
                }

                if (trace.NameId.Contains("Surge Control Line"))
                {
                    trace.LineColor = palette.GetSCLColor();
                }

                if (trace.NameId.Contains("Surge Limit Line"))
                {
                    trace.LineColor = palette.GetSLLColor();
                }

                if (trace.NameId.Contains("Performance Curve"))
                {
                    trace.LineColor = palette.GetPerformanceCurveColor();
                }

                if (trace.NameId.Contains("Performance Label"))
                {
                    trace.LineColor = palette.GetPerformanceLabel();
                }
            }
        }
    }
}
#endregion

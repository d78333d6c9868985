using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    public class TemplatedPlotFactory : BaseFactory
    {
        public TemplatedPlotFactory(IProvider assetProvider, IStore prefsConfig, IStore locationStore) : base(prefsConfig, assetProvider, locationStore, null)
        {
            RelevantFlags = 536870912u;
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            // Plots are built from all assets of the factory locations, tagged with the root
            // location id.
            return GetOrCreateOrUpdate(RelevantFlags, c => Create(locations.Assets.ToList(), rootLocation.Id), originalPlots);
        }

        private void GetAssetsWithTemplatesRecursive(IList<Location> assets, IList<Location> results)
        {
            // Skips assets with no template and assets already collected, so an asset reached
            // twice across levels appears once in the results.
            var children = assets.Where(asset => asset.Template.IsNotNullOrEmpty() && results.All(item => item.Id != asset.Id)); // excludes assets without templates and duplicates
            results.Append(children);
            var childrenNextLevel = assets.SelectMany(asset => AssetProvider.GetChildren(asset)).ToList();
            // Recursion ends once a level has no children, so depth follows the asset hierarchy.
            if (childrenNextLevel.IsEmptyList()) return;
            GetAssetsWithTemplatesRecursive(childrenNextLevel, results);
        }

        private IList<Location> GetAssetsWithTemplates(IList<Location> assets)
        {
            IList<Location> results = new List<Location>();
            GetAssetsWithTemplatesRecursive(assets, results);
            return results;
        }

        private IList<Plot> Create(IList<Location> assets, Guid locationId)
        {
            var xyPlots = new List<Plot>();
            // Templates are loaded once and reused for every asset and for the X/Y lookup.
            var templates = PreferenceStore.All<Template>(new Template()).ToList();

            //filter out templates
            var assetsWithTemplates = GetAssetsWithTemplates(assets);
            foreach (var asset in assetsWithTemplates)
                foreach (var template in templates)
                    if (template.Name == asset.Template)
                    {
                        IEnumerable<Relationship> relationships = PreferenceStore
                            .GetSome<Relationship>(template.Children<Relationship>());

                        foreach (var rel in relationships)
                        {
                            Plot plot = GetTemplatedPlot(locationId, asset, rel);

                            AssignTraceColors(plot);
                            AssignXScalingFactor(asset.AssetId, plot.Traces);
                            ReplaceTraceRelationshipsForXYCoordinateTemplates(asset, templates, plot);

                            // This runs after the coordinate relationships were re-parented and
                            // before cloning, so clones start from the ids the plot now holds.
                            Record.ReassignIds(plot.PlotComponents.ToList().Append(plot), false);
                            UpdatePlotComponentsWithAssetClones(asset, plot);
                            xyPlots.Add(plot);

                        }
                    }
            return xyPlots;
        }

        //Here: the UserConfig provides Templates with x/y Coordinates assigned 
        //      The User's choice of options is recorded separately (more high level option choice config)
        //      Next, loop through the selected Templates and ...
        //      traces in plot have YCoordinatVar relationships whose ChildIds must be switched for the desired YAttributeVars
        //Here: It's misleading that we're dealing with templates here in replacing relationships with coordinates,
        //      because the CMS relationships from the the Plot's trace is not based on templates any longer.
        private void ReplaceTraceRelationshipsForXYCoordinateTemplates(Location asset, IList<Template> templates, Plot plot)
        {
            IEnumerable<Template> xCoordinateTemplate = templates.Where(temp => temp.Category == TemplateCategory.XCoordinate);
            IEnumerable<Template> yCoordinateTemplate = templates.Where(temp => temp.Category == TemplateCategory.YCoordinate);
            //Get Template Options
            var templateOptions = PreferenceStore.All<TemplateOption>(new TemplateOption()).ToList();
            TemplateOption xTemplateOption =
                templateOptions.FirstOrDefault(tOp => tOp.Category == TemplateCategory.XCoordinate);
            TemplateOption yTemplateOption =
                templateOptions.FirstOrDefault(tOp => tOp.Category == TemplateCategory.YCoordinate);

            //Selected x,y templates
            if (xTemplateOption == null || yTemplateOption == null) return;
            Guid xTemplateOptionSelectedTemplateId = xTemplateOption.SelectedTemplateId;
            Guid yTemplateOptionSelectedTemplateId = yTemplateOption.SelectedTemplateId;
            Template xTemplate = xCoordinateTemplate.FirstOrDefault(xCordTemplate => xCordTemplate.Id == xTemplateOptionSelectedTemplateId);
            Template yTemplate = yCoordinateTemplate.FirstOrDefault(yCordTemplate => yCordTemplate.Id == yTemplateOptionSelectedTemplateId);
            // The selected id must match a template of the right category; otherwise nothing is
            // swapped.
            if (xTemplate == null || yTemplate == null) return;

            //Get Relationships for selected x,y templates
            var xRelationships =
                PreferenceStore
                    .GetSome<Relationship>(xTemplate.Children<Relationship>())
                    .ToList();

            var yRelationships =
                PreferenceStore
                    .GetSome<Relationship>(yTemplate.Children<Relationship>())
                    .ToList();


            // Add Fallback value for Rc_Y_OperatingPoint_output if Rc_Y_OperatingPoint_output is not defined.
            var y_coordinate = yRelationships.FirstOrDefault(x => x.Name == "Rc_Y_OperatingPoint_output");
            if (y_coordinate != null)
            {
                // ChildSource is "Template:Attribute"; the part after the first colon is looked up
                // on the asset. With no colon, IndexOf gives -1, so the whole string is used.
                var trimmedAssetPath = y_coordinate.ChildSource.Substring(y_coordinate.ChildSource.IndexOf(':') + 1);
                if (AssetProvider.GetAttribute(asset.AssetId, trimmedAssetPath) == null)
                {
                    // The Y source falls back to this fixed path only when the asset lacks the
                    // configured attribute. The change is made on the relationship object that is
                    // re-parented below.
                    y_coordinate.ChildSource = "TTA.Compressor Map:Rc";
                }

                Log.AtDebug($"Relationship {y_coordinate.Name} defines Y-coordinate as {y_coordinate.ChildSource}");
            }


            // Replace generic x,y relationship child_id (TT.External:Operation:OperatingPointX->Y/x axis points) with up-stream X/Y point(X=Aerodynamic Speed; Y = Pressure Ratio)
            // NOTE: Data in wide format. The grouping by PlotComponents link traces to x,y values together. Each trace has x,y values
            // Hence, we group TraceToRelationships by Trace.ID, and overwrite the ChildId to get the value straight from the element (close to Device)

            var keyValues =
                xRelationships.Append(yRelationships)
                    .GroupBy(r => r.ChildId).ToList();
            // This return comes before the generic relationships are removed, so a model with no
            // selected X/Y relationships keeps the plot's own relationships untouched.
            if (keyValues.Count == 0) return; // Only enter loop when model has XY Coordinate template definitions


            // For now, we remove the generic relationships
            plot.PlotComponents
                .ToList()
                .Where(p => p is Relationship)
                .Each(rel => plot.PlotComponents.Remove(rel));

            //Get the corresponding attribute value from device
            foreach (var traceToRelationshipsCoordinateGroup in keyValues)
            {
                // Groups whose key is not a trace in this plot are skipped, so their relationships
                // are not re-added after the removal above.
                if (!(plot.PlotComponents.FirstOrDefault(t =>
                    t.Id == traceToRelationshipsCoordinateGroup.Key) is Trace trace)) continue; // We expect my may to not be a trace in the future, like container
                var newRelationshipParentId = trace.Id;

                var traceRelationshipsForCoordinates = traceToRelationshipsCoordinateGroup.ToList();

                traceRelationshipsForCoordinates.Each(rel => rel.ParentId = newRelationshipParentId);
                // Every coordinate relationship now points at the asset itself rather than at a
                // template.
                traceRelationshipsForCoordinates.Each(rel => rel.ChildId = asset.AssetId); //can not do this for traces with templates-- or the reference is not provided to the performance and scale id/paht
                traceRelationshipsForCoordinates.Each(rel => plot.PlotComponents.Add(rel));
            }
        }

        private Plot GetTemplatedPlot(Guid locationId, Location asset, Relationship relationship)
        {
            // The plot comes from the record the relationship's ChildId points to and is then
            // bound to this asset and location.
            Plot plot = PreferenceStore.Single<PlotRecordView>(relationship.ChildId).Plot;
            plot.AssetPath = AssetProvider.GetPath(asset.AssetId);
            plot.Title = plot.AssetPath;
            plot.AssetId = asset.AssetId;
            plot.LocationId = locationId;

            //Setup Containers Scale Normevex
            foreach (var container in plot.ContainerPlotComponents)
            {
                container.AssetId = asset.AssetId;
                // An existing scale is kept. A missing one is built from the compressor-map Rc
                // type, or from Empty when that type cannot be resolved.
                if (container.Scale is null)
                {
                    //Create Scale Type, If Null Set To Empty
                    ScaleType scaleType = ScaleType.Resolve(ScaleType.CompressorMapRcId) ?? ScaleType.Empty;
                    container.Scale = Scale.CreateFromScaleType(scaleType);
                }
            }
            return plot;
        }

        private void UpdatePlotComponentsWithAssetClones(Location asset, Plot plot)
        {
            var traceToRelationshipsGroupings =
                plot.Relationships
                    .GroupBy(r => r.ParentId).ToList(); // becomes trace->relToCoordinates

            var templateAssetIdMap = GetTemplateAssetIds(asset, traceToRelationshipsGroupings);

            foreach (var traceToRelationshipsGroup in traceToRelationshipsGroupings)
            {
                Relationship relationship =
                            traceToRelationshipsGroup.FirstOrDefault(item => item.RelationshipType == RelationshipTypes.TemplatedTraceAllCoordinates);

                string relationshipTemplateName = GetTemplateName(relationship);
                // Groups without a TemplatedTraceAllCoordinates relationship, or whose ChildSource
                // is not exactly "Template:Attribute", get an empty name. They stay uncloned, and
                // GetTemplateName logs the error.
                if (!relationshipTemplateName.IsNotNullOrEmpty()) continue;

                // First throws if no component has the group's ParentId, so every relationship
                // group must belong to a component in the plot.
                var traceToCloneForMultiDevice = plot.PlotComponents.First(r => r.Id == traceToRelationshipsGroup.Key) as Trace;
                var relationshipsByTraceToClone = traceToRelationshipsGroup.ToList();
                CloneBranch(asset, traceToCloneForMultiDevice, relationshipsByTraceToClone, relationshipTemplateName, plot, templateAssetIdMap);
            }
        }

        private void CloneBranch(Location asset, Trace trace, List<Relationship> traceRelationships, string cloneTemplateName, Plot plot, Dictionary<string, Guid> templateAssetIdMap)
        {
            List<Location> locationsToClone = GetLocationsToClone(asset, cloneTemplateName);

            // The original trace and its relationships are removed and replaced by one clone per
            // matching location. If no location carries the template, the trace leaves the plot.
            traceRelationships.Each(r => plot.PlotComponents.Remove(r));
            plot.PlotComponents.Remove(trace);

            foreach (var subject in locationsToClone)
            {
                // Clone the relationships and trace m
                var clonedRelationships = traceRelationships.Clone();
                Trace clonedTrace = trace.Clone<Trace>();

                // each child source relationship is unique to a specific cloned trace, so we only apply some specific updates
                // e.g. parent id and child id
                foreach (var childSource in clonedRelationships)
                {
                    // For "Compressor:Rc" this gives template "Compressor" and, below, source
                    // "Rc".
                    string templateName = childSource.ChildSource.Split(':').First();
                    if (cloneTemplateName == templateName) // template name for clone is the same as the relationship template name. Map to current device. e.g. compressor or driver.
                    {
                        // Relationships for the cloned template follow the current device.
                        childSource.ChildId = subject.AssetId;
                    }
                    else if (templateAssetIdMap.TryGetValue(templateName, out Guid assetId)) // If available, templates that coincide with other templates on page are assigned to those device. e.g. driver map and compressor map.
                    {
                        // Relationships for another template on the page are mapped to that
                        // template's device. With no mapping, ChildId stays as it was cloned.
                        childSource.ChildId = assetId;
                    } // if template asset does not exist, the clone targets the original device

                    // child source formatted with template name, strip it to avoid redundant id:id
                    childSource.ChildSource = childSource.ChildSource.Split(':').Last();
                }
                clonedTrace.ChildId = subject.AssetId;

                // update plot sql references
                Record
                    .ReassignIds(new List<Record>(clonedRelationships).Append(clonedTrace), true);

                plot.PlotComponents.Append(clonedRelationships);
                plot.PlotComponents.Append(clonedTrace);
            }
        }

        private Dictionary<string, Guid> GetTemplateAssetIds(Location asset, List<IGrouping<Guid, Relationship>> traceToRelationshipsGroupings)
        {
            Dictionary<string, Guid> templateAssetIds = new Dictionary<string, Guid>();

            List<string> templates = new List<string>();
            foreach (var grp in traceToRelationshipsGroupings)
            {
                List<Relationship> relationshipsForTraceAndCoordinates = grp.ToList();
                foreach (var rel in relationshipsForTraceAndCoordinates)
                {
                    string[] split = rel.ChildSource.Split(':');
                    // Only sources with exactly one colon count as template references; "A:B:C" or
                    // "A" is ignored.
                    if (split.Count() == 2) // Filter for relationships following the format targeting a template instead of a specific device
                    {
                        templates.Add(split.First());
                    }
                }
            }
            templates = templates.Distinct().ToList();

            IList<Location> locations = AssetProvider.GetElements(asset.AssetId);
            // GetElements may leave out the asset itself, so it is added when missing to let its
            // own template map too.
            if (locations.FirstOrDefault(a => a.AssetId == asset.AssetId) == null) // Add parent because it's not always included in the hierarchy
            {
                locations.Append(asset);
            }

            foreach (var location in locations)
            {
                foreach (var template in templates)
                {
                    if (location.Template == template)
                    {
                        // If several locations share a template, the last one in enumeration order
                        // wins.
                        templateAssetIds[template] = location.AssetId;
                    }
                }
            }
            return templateAssetIds;
        }

        private string GetTemplateName(Relationship relationship)
        {
            string templateName = string.Empty;
            if (relationship is object)
            {
                string[] childSource = relationship.ChildSource.Split(':');
                if (childSource.Count() == 2)
                {
                    templateName = childSource.First();
                }
                else
                {
                    Log.AtError($"Using a Relationship defined in model having a ChildSource not formatted correctly. Must format ChildSource with AFTemplate:Attribute to work with TemplatePlotFactory.");
                }
            }
            else
            {
                Log.AtError($"No HasAttribute relationship defined containing a ChildSource with the AFTemplate:Attribute format. Must format ChildSource on a HasAttribute relationship with AFTemplate:Attribute to work with TemplatePlotFactory.");
            }
            return templateName;
        }

        private List<Location> GetLocationsToClone(Location cloneSubject, string templateName)
        {
            List<Location> locationsToClone = new List<Location>();
            IList<Location> locations = AssetProvider.GetElements(cloneSubject.AssetId);
            Location locationWithTemplate = locations.FirstOrDefault(a => a.AssetId == cloneSubject.AssetId);
            // The clone subject itself is added when GetElements does not return it, so it can be
            // cloned too.
            if (locationWithTemplate == null) // Add the original (first, parent, etc.) that clone is based on
            {
                locations.Append(cloneSubject);
            }

            foreach (var location in locations)
            {
                if (location.Template == templateName)
                {
                    locationsToClone.Add(location);
                }
            }
            // Distinct by Id keeps one clone per location if it appears twice.
            return locationsToClone.DistinctBy(item => item.Id).ToList();
        }

        private double GetXScalingFactor(Guid<IAsset> assetId)
        {

            object scalingFactor = AssetProvider.GetAttributeValue(assetId, "Scaling Factor", AssetProvider.GetServerTime());
            // A missing attribute or any non-double value, such as an int or a float, falls back
            // to 1000.
            if (scalingFactor == null)
            {
                Log.AtInfo("Scaling Factor was not found.");
                return 1000;
            }
            if (scalingFactor.GetType() != typeof(double))
            {
                Log.AtWarning($"Scaling Factor has type {scalingFactor.GetType().Name}. Expected type is double.");
                return 1000;
            }
            return (double)scalingFactor;
        }

        private void AssignXScalingFactor(Guid<IAsset> assetId, IEnumerable<Trace> plotTraces)
        {
            var scalingFactor = GetXScalingFactor(assetId);
            string[] candidates = new string[] { "Performance Curve", "Performance Label" };
            // This matches NameId exactly, while colour assignment uses Contains, so "Performance
            // Curve 2" gets a colour but no scaling.
            var tracesWithScaling = plotTraces.Where(x => candidates.Contains(x.NameId));

            foreach (var trace in tracesWithScaling)
            {
                trace.XScalingFactor = scalingFactor;
            }
        }

        // Order is important when using Contains
        protected override void AssignTraceColors(Plot plot)
        {
            var palette = new Palette();
            // The checks are not exclusive, so a NameId matching several phrases takes the colour
            // of the last check that matches. Each "Operating" trace takes the next palette colour
            // and line style 7.
            foreach (var trace in plot.Traces)
            {
                if (trace.NameId.Contains("Operating"))
                {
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

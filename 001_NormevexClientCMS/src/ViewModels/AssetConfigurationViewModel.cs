/*
 * Backs the dialog that configures a plot. LoadData binds the Configure application command to
 * ExecuteConfigureCommand. That handler receives the Plot and sets Plot and the template-options
 * visibility. It then picks the scan-time index, reloads Attributes and opens the dialog.
 * Attributes are fetched through AssetAttributesViewModel and kept only when plotSettingsMap lists
 * the plot's type for that attribute key. Each kept attribute is hooked for change notification,
 * so edits flow back through that view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.Windows;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.ViewModels
{
    public partial class AssetConfigurationViewModel : ViewModel
    {
        #region Properties

        #region Fields
        public const string VmName = "AssetConfiguration";

        private readonly AssetAttributesViewModel attributesViewModel;
        private readonly TemplateOptionsViewModel templateOptionsVm;

        /// <summary>
        /// Maps an attribute key to the plot types it affects; IsPlotSetting reads it to filter the
        /// attribute list.
        /// </summary>
        private readonly IDictionary<string, PlotTypes[]> plotSettingsMap;

        private Visibility templateOptionsVisibility;
        private ManualObservableCollection<Record> attributes = new ManualObservableCollection<Record>();

        private Plot plot;
        
        #endregion

        public AssetConfigurationViewModel(AssetAttributesViewModel attributesVm, TemplateOptionsViewModel templateOptionsVm)
        {
            NameId = VmName;
            attributesViewModel = attributesVm;
            this.templateOptionsVm = templateOptionsVm;

            // Built once per instance; the map's contents never change afterwards.
            plotSettingsMap = GetPlotSettingsAsDefinedInUserManual();

            // The remove command is enabled only for a scale that has a MaximumOverride value.
            RemoveCustomScaleCommand = new DelegateCommand<Scale>(HasCustomScale, ExecuteRemoveCustomScale);
            CloseCommand = new ParameterlessDelegateCommand(ExecuteCancel);
        }

        private static bool HasCustomScale(Scale sender)
        {
            if (sender == null)
                return false;

            return sender.MaximumOverride.HasValue;
        }

        private static void ExecuteRemoveCustomScale(Scale sender)
        {
            if (sender == null)
                return;

            sender.MaximumOverride = null;
            // After the override is cleared, raising "Maximum" makes bindings read the scale's
            // maximum again.
            sender.Notify("Maximum");
        }
        #endregion

        #region Commands

        public ICommand CloseCommand { get; }
        public void ExecuteCancel()
        {
            UI.CloseDialog<IAssetConfigWindow>(false);
        }

        public ICommand RemoveCustomScaleCommand { get; }

        #endregion

        #region Methods

        protected override void LoadData()
        {
            // The Configure command reaches this view model only after LoadData has registered the
            // binding.
            UI.AddApplicationCommandBinding(CmsCommands.Configure, ExecuteConfigureCommand);
        }

        protected override void ClearData() {/*no-op*/}

        /// <summary>
        /// The writable asset attributes that are plot settings, with the plot types each one
        /// changes.
        /// </summary>
        private static IDictionary<string, PlotTypes[]> GetPlotSettingsAsDefinedInUserManual()
        {
            var probe = new[] { PlotTypes.Orbit, PlotTypes.OrbitTimeBase, PlotTypes.ShaftCenterline, PlotTypes.Spectrum };
            var rotation = new[] { PlotTypes.Orbit, PlotTypes.OrbitTimeBase, PlotTypes.Polar, PlotTypes.Spectrum, PlotTypes.AirGap, PlotTypes.RotorProfile, PlotTypes.StatorProfile };
            var cylinder = new[] { PlotTypes.RecipCrankAngle, PlotTypes.RecipDisplacedVolume };
            var cylinderAlarm = new[] { PlotTypes.RecipCrankAngle, PlotTypes.RecipRodPosition };
            var bearing = new[] { PlotTypes.ShaftCenterline };
            // For example, "Direction" on a Spectrum plot is shown because probe contains
            // Spectrum, but on a Polar plot it is hidden. "Direction Of Rotation" is shown on
            // Polar.
            return new Dictionary<string, PlotTypes[]>
            {
                { "Direction", probe },
                { "Orientation", probe },
                { "Direction Of Rotation", rotation },
                { "ClearanceProperty", cylinder },
                { "CrankIsentropicExponentProperty", cylinder },
                { "HeadIsentropicExponentProperty", cylinder },
                { "CylinderAlertProperty", cylinderAlarm },
                { "CylinderDangerProperty", cylinderAlarm },
                { "Horizontal Bearing Clearance", bearing },
                { "Vertical Bearing Clearance", bearing },
                { "Shaft Reference Location", bearing },
                { "Machine Orientation", bearing }
            };
        }

        #endregion

        #region Properties

        /// <summary>
        /// The `as` cast turns any item that is not a TemplateOption into a null entry instead of
        /// throwing.
        /// </summary>
        [UsedImplicitly]
        public List<TemplateOption> TemplateOptions => templateOptionsVm.Items.ToList().ConvertAll(item => item as TemplateOption);


        public Visibility TemplateOptionsVisibility
        {
            get => templateOptionsVisibility;
            set => Set(ref templateOptionsVisibility, value);
        }
        
        public ManualObservableCollection<Record> Attributes
        {
            get => attributes;
            set => Set(ref attributes, value);
        }

        /// <summary>
        /// Computed on each read and never raises its own change notification.
        /// </summary>
        public bool ShowAttributesHeader => Attributes.Any();

        public Plot Plot
        {
            get => plot;
            set => Set(ref plot, value);
        }

        private void ExecuteConfigureCommand(Guid id, object parameter)
        {
            // A parameter that is not a Plot, or a plot with an empty asset id, ends the command
            // without opening the dialog.
            if (!(parameter is Plot configuredPlot) || configuredPlot.AssetId == Guid<IAsset>.Empty)
                return;

            SetPlotSpecificVisuals(configuredPlot);
            // Plot must be set before LoadAttributes, because IsPlotSetting filters by Plot.Type
            // and rejects every attribute while Plot is null.
            Plot = configuredPlot;
            // If the plot's scan time is unmatched, SelectedIndex keeps its previous value.
            var index = Array.IndexOf(ScanTimeValues, Plot.CompressorMapScanTime);
            if (index >= 0)
                SelectedIndex = index;

            // Attributes of a previously configured asset are cleared before loading.
            Attributes.Clear();
            LoadAttributes(configuredPlot.AssetId);
            UI.ShowDialog<IAssetConfigWindow>(this, true);
        }

        private void SetPlotSpecificVisuals(Plot currentPlotContext)
        {
            // Template options are shown only for CompressorMap plots.
            TemplateOptionsVisibility = currentPlotContext.Type == PlotTypes.CompressorMap ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LoadAttributes(Guid<IAsset> assetId)
        {
            var attributes = attributesViewModel.GetAssetAttributes(assetId);
            // The filter keeps the DisplayName order given by GetAssetAttributes.
            var attributesToShow = attributes.Where(IsPlotSetting).ToArray();
            attributesToShow.Each(att => attributesViewModel.AttachAttributeChangeNotification(att));
            // Change notifications are attached before the attributes are added for display.
            UI.Update(() => Attributes.AddRange(attributesToShow));
        }

        private bool IsPlotSetting(AssetAttribute x)
        {
            // An attribute passes only if its key is in the map, a plot is set, and that plot's
            // type is in the key's list.
            return plotSettingsMap.ContainsKey(x.Key) && Plot != null && plotSettingsMap[x.Key].Contains(Plot.Type);
        }

        [UsedImplicitly]
        public CompressorMapScanTime SelectedScanTime
        {
            get => compressorMapScanTime;
            set
            {
                Set(ref compressorMapScanTime, value);

                if (Plot == null)
                    return;

                // The chosen scan time is stored even with no plot and is written through to the
                // plot when one is set.
                Plot.CompressorMapScanTime = compressorMapScanTime;
            }

        }
        /// <summary>
        /// Builds a new array on each read, in the enum's underlying-value order; the index chosen
        /// in ExecuteConfigureCommand is a position in this array.
        /// </summary>
        public CompressorMapScanTime[] ScanTimeValues => Enum.GetValues(typeof(CompressorMapScanTime)).Cast<CompressorMapScanTime>().ToArray();

        private CompressorMapScanTime compressorMapScanTime;

        /// <summary>
        /// A plain auto-property that raises no change notification when it is set.
        /// </summary>
        public int SelectedIndex { get; set; }
        #endregion
    }
}

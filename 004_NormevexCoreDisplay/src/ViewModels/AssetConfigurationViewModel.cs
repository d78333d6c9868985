/*
 * Drives the asset configuration dialog for a plot. LoadData binds the application's Configure
 * command to ExecuteConfigureCommand. For a Plot with a non-empty AssetId, that handler sets the
 * template-options visibility from the plot type, stores the plot as Plot, picks the scan-time
 * index, reloads Attributes with change notification attached and then shows the dialog.
 * SelectedScanTime pushes its value into the current Plot, and the remove-custom-scale command
 * clears a scale's maximum override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Normevex.Core.Client;
using Normevex.Core.Client.SPC;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels
{
    using Core.Client.Extensions;
    using Core.Common;
    using Core.Domain.CMS;
    using Core.Extensions;

    public class AssetConfigurationViewModel : ViewModel
    {
        public const string VmName = "AssetConfiguration";
        private readonly AssetAttributesViewModel attributesViewModel;
        private readonly TemplateOptionsViewModel templateOptionsVM;

        private ManualObservableCollection<Record> attributes = new ManualObservableCollection<Record>();
        private Visibility templateOptionsVisibility;

        public AssetConfigurationViewModel(AssetAttributesViewModel attributesVM, TemplateOptionsViewModel templateOptionsVM)
        {
            NameId = VmName;

            attributesViewModel = attributesVM;
            this.templateOptionsVM = templateOptionsVM;

            // HasCustomScale is the can-execute check, so the command is enabled only for a
            // non-null scale whose MaximumOverride is set.
            RemoveCustomScaleCommand = new DelegateCommand<Scale>(HasCustomScale, ExecuteRemoveCustomScale);
            CloseCommand = new DelegateCommand<string>(s => true, ExecuteCancel);
        }

        private bool HasCustomScale(Scale sender)
        {
            if (sender == null) 
                return false;
            return sender.MaximumOverride != null;
        }

        private void ExecuteRemoveCustomScale(Scale sender)
        {
            if (sender == null) 
                return;
            sender.MaximumOverride = null;
            // The notification is raised for Maximum rather than MaximumOverride, so bindings to
            // Maximum re-read it after the override is cleared.
            sender.Notify(nameof(sender.Maximum));
        }

        public System.Windows.Input.ICommand CloseCommand { get; private set; }

        public void ExecuteCancel(string s)
        {
            UI.CloseDialog<IAssetConfig>();
        }

        public System.Windows.Input.ICommand RemoveCustomScaleCommand { get; private set; }

        protected override void LoadData()
        {
            UI.AddApplicationCommandBinding(NormevexCommands.Configure, ExecuteConfigureCommand);
        }

        protected override void ClearData()
        {
        }

        public List<TemplateOption> TemplateOptions
        {
            // Builds a new list on every get. Items that are not a TemplateOption become null
            // entries rather than being dropped.
            get { return templateOptionsVM.Items.ToList().ConvertAll(item => item as TemplateOption); }
        }

        public Visibility TemplateOptionsVisibility
        {
            get { return templateOptionsVisibility; }
            set { Set(ref templateOptionsVisibility, value, () => TemplateOptionsVisibility); }
        }

        public ManualObservableCollection<Record> Attributes
        {
            get { return attributes; }
            set { Set(ref attributes, value, () => Attributes); }
        }

        public Plot Plot
        {
            get { return current_plot; }
            set { Set(ref current_plot, value, () => Plot); }
        }

        CompressorMapScanTime selectedScanTime;
        public CompressorMapScanTime SelectedScanTime
        {
            get
            {
                return selectedScanTime;
            }
            set
            {
                Set(ref selectedScanTime, value, () => SelectedScanTime);
                // The value is stored even when no plot is set yet, but it is only copied into a
                // plot that exists.
                if (this.Plot == null)
                    return;
                this.Plot.CompressorMapScanTime = selectedScanTime;
            }
        }

        public CompressorMapScanTime[] ScanTimeValues
        {
            // Recomputed on every access. None is removed so it is never offered as a choice, and
            // the order follows Enum.GetValues, which sorts by underlying value.
            get
            {
                var vals = Enum.GetValues(typeof(CompressorMapScanTime)).Cast<CompressorMapScanTime>().ToList();
                vals.Remove(CompressorMapScanTime.None);
                return vals.ToArray();
            }
        }

        public int SelectedIndex { get; set; }

        private void ExecuteConfigureCommand(Guid id, object parameter)
        {
            var plot = parameter as Plot;
            // Any other parameter, or a plot without an asset, is ignored and no dialog opens.
            if (plot.IsNotNull() && plot.AssetId != Guid.Empty)
            {
                SetPlotSpecificVisuals(plot);
                // Plot must be set before the loop below, because the loop reads this.Plot.
                Plot = plot;
                // Finds the plot's scan time among the offered values. With None excluded, a plot
                // using the second non-None value gets index 1. If the plot's value is None or is
                // not found, SelectedIndex keeps its previous value.
                for (int i = 0; i < ScanTimeValues.Count(); i++)
                {
                    if (this.Plot.CompressorMapScanTime == this.ScanTimeValues[i])
                    {
                        this.SelectedIndex = i;
                        break;
                    }
                }
                // Cleared before loading so the dialog shows only the attributes of this plot's
                // asset.
                Attributes.Clear();
                LoadAttributes(plot.AssetId);
                UI.ShowDialog<IAssetConfig>(this, true);
            }
        }

        private void SetPlotSpecificVisuals(Plot currentPlotContext)
        {
            // Template options are shown only for offsets bar charts, and every other plot type
            // collapses them.
            if (currentPlotContext.Type == PlotType.OffsetsBarChart)
            {
                TemplateOptionsVisibility = Visibility.Visible;
                return;
            }

            TemplateOptionsVisibility = Visibility.Collapsed;
        }

        private void LoadAttributes(Guid asset_id)
        {
            var attributes = attributesViewModel.GetAssetAttributes(asset_id);
            // Handlers are attached before the attributes reach the collection, so edits made in
            // the dialog trigger write-back and location updates.
            attributes.Each(att => attributesViewModel.AttachAttributeChangeNotification(att));
            UI.Update(() => Attributes.AddRange(attributes));
        }

        Plot current_plot;
    }
}

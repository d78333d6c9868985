/*
 * Drives the dialog that adds a bandpass to the asset behind a spectrum plot. A NewSpectralBand
 * command carrying a Plot opens the dialog. The plot's first trace and the asset's data-rate
 * attribute seed a set of editable attributes, built by the attributes view model and listed in
 * Attributes. Each property change on that view model re-checks whether Apply is allowed. Apply
 * reads the edited low and high frequencies back, writes a bandpass attribute with its
 * sub-attributes onto the parent asset and checks it in; the dialog closes only if that write
 * succeeds. Both steps share the plot kept from the command and the property map built when the
 * dialog opens, so opening must come before applying.
 */
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.Windows;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.Time;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;

namespace Normevex.Client.CMS.ViewModels
{
    public class BandpassConfigurationViewModel : ViewModel
    {
        #region Constants

        public const string VmName = "BandpassConfiguration";

        public const string BandpassDuplicateSettingsError = "BandpassDuplicateSettingsError";

        #endregion

        #region Fields

        /// <summary>
        /// Supplies the provider, builds the editable bandpass attributes and raises the
        /// PropertyChanged events that drive ApplyEnabled.
        /// </summary>
        private readonly BandpassAttributesViewModel bpViewModel;

        private ManualObservableCollection<Record> attributes = new ManualObservableCollection<Record>();
        private bool applyEnabled;
        /// <summary>
        /// Plot taken from the last NewSpectralBand command; ExecuteApply writes against it, so the
        /// dialog must have been opened first.
        /// </summary>
        private Plot currentPlotContext;
        private Plot plot;
        private Visibility templateOptionsVisibility = default(Visibility);

        /// <summary>
        /// Maps logical attribute names to paths; it is replaced with a map for the provider's
        /// culture each time the dialog opens, and CreateBpAfAttributes and FindWaveformType use
        /// that same map.
        /// </summary>
        private PropertyMap propertyMap = new PropertyMap(CultureInfo.CurrentCulture);

        #endregion

        public BandpassConfigurationViewModel(BandpassAttributesViewModel attributesViewModel)
        {
            NameId = VmName;
            bpViewModel = attributesViewModel;

            ApplyCommand = new ParameterlessDelegateCommand(ExecuteApply);
            CancelCommand = new ParameterlessDelegateCommand(ExecuteCancel);
            // Stays subscribed for the object's lifetime, so every property change of the
            // attributes view model reruns the Apply check.
            bpViewModel.PropertyChanged += UpdateUI;
        }

        /// <summary>
        /// Apply is enabled only when no attribute reports IsInvalid; an empty attribute list
        /// leaves Apply enabled.
        /// </summary>
        private void UpdateUI(object sender, PropertyChangedEventArgs args)
        {
            var attributes = bpViewModel.GetBpAssetAttributes();
            ApplyEnabled = !attributes.Any(x => x.IsInvalid);
        }

        #region Properties

        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }

        public bool ApplyEnabled
        {
            get{ return applyEnabled; }
            set{ Set(ref applyEnabled, value); }
        }

        #endregion

        public void ExecuteApply()
        {
            // On failure CreateBpAfAttributes has already reported the error, and the dialog stays
            // open so the values can be corrected.
            if (CreateBpAfAttributes(currentPlotContext))
                UI.CloseDialog<IBandpassConfigWindow>(false);
        }
        public void ExecuteCancel()
        {
            UI.CloseDialog<IBandpassConfigWindow>(false);
            // The listed attributes are dropped after closing; the next opening loads a fresh set.
            Attributes.Clear();
        }

        protected override void LoadData()
        {
            // Registers the handler for the application-wide NewSpectralBand command when data
            // loads.
            UI.AddApplicationCommandBinding(CmsCommands.NewSpectralBand, ExecuteNewSpectralBandCommand);
        }

        private void ExecuteNewSpectralBandCommand(Guid id,  object parameter)
        {
            // A parameter that is not a Plot, or a plot with an empty AssetId, is ignored without
            // any message.
            currentPlotContext = parameter as Plot;
            if (currentPlotContext != null && currentPlotContext.AssetId != Guid.Empty)
                ShowBandpassDialog(currentPlotContext);
        }

        private void ShowBandpassDialog(Plot plot)
        {
            IProvider provider = GetBpSupportedProvider();
            if (provider == null)
                return;

            try
            {
                // Only the first label of the first container is used; a plot without labels
                // returns without opening the dialog, and a plot with no containers throws into
                // the catch below.
                if (plot.Containers[0].Label == null || plot.Containers[0].Label.Count == 0)
                    return;

                var afProvider = (AFProvider) provider;

                // Rebuilt here so the mapped paths match the provider's culture, both in this
                // method and in the later apply.
                propertyMap = new PropertyMap(afProvider.GetCulture());

                var trace = plot.Containers[0].Label[0];         
                var units = trace.Trace.XScaleUnit;
                double minFrequency = trace.XDouble;
               
                var assetId = plot.AssetId;
                // Each ref call may overwrite assetId, so it is reset to the plot's asset before
                // the next one.
                var afElement = afProvider.GetAFElement(ref assetId);
                assetId = plot.AssetId;
                var measurementRate = afProvider.GetAttribute(ref assetId, propertyMap.GetMappedPath("Data Rate", 0));
                assetId = plot.AssetId;
                var parentSpectrumId = afProvider.GetParent(ref assetId);
                // The maximum frequency is the data-rate integer divided by 2.56 and rounded to
                // two places, or 0 when the attribute is missing; a rate of 2560 gives 1000, and
                // with 400 spectrum lines the increment below is 2.5.
                double maxFrequency = Math.Round(((measurementRate?.IntValue / 2.56) ?? 0.0),2);
                double frequencyIncrement = measurementRate != null && trace.Trace != null ? maxFrequency / trace.Trace.NumberOfSpectrumLines : 0.0;
                var bandpassParentsName = propertyMap.GetMappedPath(BandpassAttributesViewModel.BandpassParentsName, 0);
                // The first trace's X value becomes the starting low frequency; the element name,
                // maximum, increment and units travel together as one tuple.
                var newBpAttribute = bpViewModel.CreateAssetAttributes(parentSpectrumId, bandpassParentsName, (afElement.Name, maxFrequency, frequencyIncrement, units), minFrequency,
                    plot.IsIntegrated, SubUnits.DynamicCPM, propertyMap);

                LoadBpAttributes(newBpAttribute);

                // Show the dialog box.
                UI.ShowDialog<IBandpassConfigWindow>(this);
            }
            catch(Exception e)
            {
                // Any failure while preparing the dialog is only logged, and the dialog is not
                // shown.
                CoreExtensions.Log(e, @"Failed to show bandpass dialog");
            }
        }

        /// <summary>
        /// Returns true only when the attribute and every sub-attribute were created and checked
        /// in; any exception is shown to the user, logged, and turned into false.
        /// </summary>
        private bool CreateBpAfAttributes(Plot plot)
        {
            var provider = GetBpSupportedProvider();
          
            if (plot == null || provider == null)
                return false;

            try
            {
                var afProvider = (AFProvider) provider;

                var plotAssetId = plot.AssetId;
                // The bandpass is written on the parent of the plot's asset, and that id is passed
                // by ref to every later create call and to the check-in.
                var assetId = afProvider.GetParent(ref plotAssetId);
                var trace = plot.Containers[0].Label[0];
                var units = trace.Trace.XScaleUnit;
                var bpAttributes = bpViewModel.GetBpAssetAttributes();

                // Existing attributes from NormevexPi
                const string bpAttributeName = "BpConfiguration";
                // First throws when a required attribute is missing; the catch then reports it and
                // Apply returns false.
                string bandpassName = bpAttributes.First(x => x.CategoryStrings == "Setpoint.Category.Attribute.Bandpass").StringValue;

                // Both edges are rounded to two decimals before writing, so 12.3456 is stored as
                // 12.35.
                double bpHighValue = Math.Round(bpAttributes.First(x=>x.Name == propertyMap.GetMappedPath("BpHighFrequencyProperty", 0)).DoubleValue,2);
                double bpLowValue = Math.Round(bpAttributes.First(x => x.Name == propertyMap.GetMappedPath("BpLowFrequencyProperty", 0)).DoubleValue,2);

                plotAssetId = plot.AssetId;
                var afElement = afProvider.GetAFElement(ref plotAssetId);
                var isSyncPropertyName = propertyMap.GetMappedPath("Is Synchronous", 0);
                // A waveform element without the synchronous attribute counts as asynchronous.
                bool isSync = afElement.Attributes.Contains(isSyncPropertyName) ? (bool) afElement.Attributes[isSyncPropertyName].GetValue().Value : false;
                var waveformType = FindWaveformType(afElement, isSync);
                var pi_WaveformType = AFHelper.GetAFWaveformType(afElement.Database, waveformType, propertyMap.CultureInfo);

                // Stays Guid.Empty when the scale id does not resolve to a ScaleType.
                var bpAttributeUnitId =  Guid.Empty;
                var scaleId = (Guid) afElement.Attributes[propertyMap.GetMappedPath("Scale Id", 0)].GetValue().Value;
                var repository = All.AllStores[Stores.ScaleType];
                var scale = repository.Single<ScaleType>(scaleId);
                if (scale != null)
                {
                    bpAttributeUnitId = scale.UnitId;
                    // Integrated plots store the unit of the integrated counterpart of the scale
                    // instead of the scale's own unit.
                    if (plot.IsIntegrated)
                    {
                        var integratedScale = PlotFactory.SpectrumFactory.ConvertToIntegratedUnit(repository, scale);
                        bpAttributeUnitId = integratedScale.UnitId;
                    }
                }

                // Get reference of bandpass parent's subUnit
                var pi_SubUnit = AFHelper.GetAFSubUnit(afElement.Database, SubUnits.DynamicCPM, afProvider.GetCulture());

                // Get reference of bandpass parent's subUnitEnumSet
                var pi_SubUnitEnumSet = AFHelper.GetAFSubUnitEnumSet(afElement.Database, afProvider.GetCulture());

                // The same provider object is used through its attribute interface for all writes.
                var attributeProvider = (IAttributeProvider) provider;

                // Create attribute in waveform's asset
                var afSubBandpassAttribute = attributeProvider.CreateAttribute(ref assetId, bpAttributeName, bpAttributeUnitId, "Setpoint.Category.Attribute.Bandpass");

                // Create attribute in bandpass attribute's asset
                attributeProvider.CreateSubAttribute(ref assetId, afSubBandpassAttribute, propertyMap.GetMappedPath("BpLowFrequencyProperty", 0), bpLowValue);

                // The remaining sub-attributes record the high edge, integration flag, sync flag,
                // unit name, subunit and waveform type under mapped names, all on the parent asset
                // found above.
                attributeProvider.CreateSubAttribute(ref assetId, afSubBandpassAttribute, propertyMap.GetMappedPath("BpHighFrequencyProperty", 0), bpHighValue);

                attributeProvider.CreateSubAttribute(ref assetId, afSubBandpassAttribute, propertyMap.GetMappedPath("BpIsIntegratedProperty", 0), plot.IsIntegrated);

                attributeProvider.CreateSubAttribute(ref assetId, afSubBandpassAttribute, propertyMap.GetMappedPath("Is Synchronous", 0), isSync);

                attributeProvider.CreateSubAttribute(ref assetId, afSubBandpassAttribute, propertyMap.GetMappedPath("BpFrequencyUnitProperty", 0), units.Name);

                attributeProvider.CreateSubAttribute(ref assetId, afSubBandpassAttribute, propertyMap.GetMappedPath("BpSubunitProperty", 0), pi_SubUnit, pi_SubUnitEnumSet);

                attributeProvider.CreateSubAttribute(ref assetId, afSubBandpassAttribute, propertyMap.GetMappedPath("BpWaveformTypeProperty", 0), pi_WaveformType);

                // Checkin all changes in NormevexPi.
                attributeProvider.CheckIn(ref assetId);

                // Reached only after the check-in completed without throwing.
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                Log.It(LogAt.Error, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefers the measurement type id stored on the waveform element: listed async ids map to
        /// AsyncWaveform, sync ids to SyncWaveform, and the demod, air-gap and flux ids to their
        /// own types. A missing attribute or an unlisted id falls back to the isSync flag.
        /// </summary>
        private WaveformTypes FindWaveformType(AFElement waveform, bool isSync)
        {
            // Default to 0 = async bandpass, 1 = sync
            WaveformTypes waveformSyncType = isSync ? WaveformTypes.SyncWaveform : WaveformTypes.AsyncWaveform;
            string measurementTypePropertyName = propertyMap.GetMappedPath("Measurement Type Id", 0);
            if (!waveform.Attributes.Contains(measurementTypePropertyName))
                return waveformSyncType;

            // The cast requires the attribute value to hold a Guid; any other type throws to the
            // caller's catch.
            Guid measurementTypeId = (Guid)waveform.Attributes[measurementTypePropertyName].GetValue().Value;

            // Async
            if (measurementTypeId == Measurement.AccelAsyncWaveformTypeId
            ||  measurementTypeId == Measurement.DisplacementAsyncWaveformTypeId
            ||  measurementTypeId == Measurement.PositionAsyncWaveformTypeId
            ||  measurementTypeId == Measurement.VelocityAsyncWaveformTypeId
            ||  measurementTypeId == Measurement.CylinderPressureAsyncWaveformTypeId
            ||  measurementTypeId == Measurement.PressureAsyncWaveformTypeId
            ||  measurementTypeId == Measurement.VoltsAsyncWaveformTypeId)
            {
                return WaveformTypes.AsyncWaveform;
            }
     
            // Sync
            if (measurementTypeId == Measurement.AccelSyncWaveformTypeId
            ||  measurementTypeId == Measurement.DisplacementSyncWaveformTypeId
            ||  measurementTypeId == Measurement.PositionSyncWaveformTypeId
            ||  measurementTypeId == Measurement.VelocitySyncWaveformTypeId
            ||  measurementTypeId == Measurement.CylinderPressureSyncWaveformTypeId
            ||  measurementTypeId == Measurement.PressureSyncWaveformTypeId
            ||  measurementTypeId == Measurement.VoltsSyncWaveformTypeId)
            {
                return WaveformTypes.SyncWaveform;
            }


            if (measurementTypeId == Measurement.DemodWaveformTypeId)
            {
                return WaveformTypes.DemodWaveform;
            }

            if (measurementTypeId == Measurement.SyncAirGapWaveformTypeId)
            {
                return WaveformTypes.SyncAirGapWaveform;
            }

            if (measurementTypeId == Measurement.SyncMagFluxWaveformTypeId)
            {
                return WaveformTypes.SyncMagFluxWaveform;
            }

            return waveformSyncType;
        }

        /// <summary>
        /// Returns null unless the attributes view model's provider is a ConnectionService;
        /// otherwise it returns the first of its providers that supports bandpass, or null if none
        /// does. Callers cast the result to AFProvider and IAttributeProvider.
        /// </summary>
        private IProvider GetBpSupportedProvider()
        {
            var provider = bpViewModel.GetProvider();
            if (provider is ConnectionService connectionService)
            {
                return connectionService.Providers.FirstOrDefault(x => x.CanSupportBandpass);
            }
            return null;
        }

        protected override void ClearData()
        {
            
        }

       
        #region Properties

        public Visibility TemplateOptionsVisibility
        {
            get { return templateOptionsVisibility; }
            set { Set(ref templateOptionsVisibility, value); }
        }

        public ManualObservableCollection<Record> Attributes
        {
            get { return attributes; }
            set { Set(ref attributes, value); }
        }

        public Plot Plot
        {
            get{ return plot; }
            set{ Set(ref plot, value); }
        }

        /// <summary>
        /// Each attribute is hooked for change notification before it is listed, so edits in the
        /// dialog raise PropertyChanged on the attributes view model and rerun the Apply check.
        /// </summary>
        private void LoadBpAttributes(List<AssetAttribute> bandpassAttributes)
        {
            Attributes.Clear();
            bandpassAttributes.Each(att => bpViewModel.AttachAttributeChangeNotification(att));

            UI.Update(() => Attributes.AddRange(bandpassAttributes));
        }

        #endregion
    }
}

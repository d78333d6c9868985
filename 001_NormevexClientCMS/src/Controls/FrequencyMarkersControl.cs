/*
 * Builds a list of frequency marker view models from a bindable collection of traces and shows
 * that list as the control's items. Whenever the trace collection is replaced or changes, each
 * trace flagged as a frequency marker is matched to a view model by its first relationship's child
 * id, and a view model is created if none matches. The trace is then handed to that view model
 * along with the spectrum and overlay time traces. Markers inside every view model are re-sorted
 * by fault name after each pass.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Trace = Normevex.Core.Domain.CMS.Trace;

namespace Normevex.Client.CMS.Controls
{
    public class FrequencyMarkersControl : ItemsControl
    {
        public FrequencyMarkersControl()
        {
            FrequencyMarkers = new System.Collections.ObjectModel.ObservableCollection<FrequencyMarkerViewModel>();
        }

        /// <summary>
        /// The default collection is one instance shared by every control that never sets this
        /// property. WPF does not run the changed callback for a default value, so no collection
        /// handler is attached until a value is assigned.
        /// </summary>
        public static readonly DependencyProperty ContainerTracesProperty = DependencyProperty.Register(
            "ContainerTraces", typeof(System.Collections.ObjectModel.ObservableCollection<Trace>), typeof(FrequencyMarkersControl),
            new PropertyMetadata(new System.Collections.ObjectModel.ObservableCollection<Trace>(), OnDependencyPropertyChanged));

        public System.Collections.ObjectModel.ObservableCollection<Trace> ContainerTraces
        {
            get => (System.Collections.ObjectModel.ObservableCollection<Trace>)GetValue(ContainerTracesProperty);
            set => SetValue(ContainerTracesProperty, value);
        }

        static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrequencyMarkersControl control)) return;
            // Detaches from the replaced collection; UpdateControl then attaches to the new one.
            if (e.OldValue is System.Collections.ObjectModel.ObservableCollection<Trace> oldTraces)
                oldTraces.CollectionChanged -= control.OnContainerTracesCollectionChanged;
            control.UpdateControl();
        }

        void UpdateControl()
        {
            // Removing before adding keeps a single subscription when UpdateControl runs again on
            // the same collection.
            ContainerTraces.CollectionChanged -= OnContainerTracesCollectionChanged;
            ContainerTraces.CollectionChanged += OnContainerTracesCollectionChanged;

            UpdateItemsSource();
        }

        void OnContainerTracesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateItemsSource();
        }

        void UpdateItemsSource()
        {
            // Every trace is walked on each pass, so an existing view model receives its
            // frequency-marker traces again on each pass.
            foreach (var trace in ContainerTraces)
            {
                UpdateFrequencyMarker(trace);
            }

            foreach (var frequencyMarkerViewModel in FrequencyMarkers)
            {
                // Under string.Compare, a null fault name sorts before any other name.
                frequencyMarkerViewModel.Markers.Sort((x, y) => string.Compare(x.FaultName, y.FaultName));
            }
            ItemsSource = FrequencyMarkers;
        }

        public System.Collections.ObjectModel.ObservableCollection<FrequencyMarkerViewModel> FrequencyMarkers
        {
            get => frequencyMarkers;
            set
            {
                frequencyMarkers = value;
                OnPropertyChanged(nameof(FrequencyMarkers));
            }
        }
        private System.Collections.ObjectModel.ObservableCollection<FrequencyMarkerViewModel> frequencyMarkers;

        public void UpdateFrequencyMarker(Trace trace)
        {
            if (trace == null) return;
            if (!trace.IsFreqMarker)
                return;
            // First() throws if the trace has no relationships.
            var assetId = trace.Relationships.First().ChildId;

            // A view model is created only when no existing one has this asset id, so each asset
            // gets one entry.
            if (!FrequencyMarkers.Any() || FrequencyMarkers.All(x => x.AssetId != assetId))
            {
                // Initial visibility comes from the "ShowRebMarkersToggle" preference; First
                // throws if no preference has that name.
                var rebMarkerSetting = ((IStoreQuery)All.AllStores[Stores.ControlPreferences])
                    .All(new ControlPreference())
                    .First(x => x.Name == "ShowRebMarkersToggle");
                FrequencyMarkerViewModel freqMarker = new FrequencyMarkerViewModel
                {
                    AssetId = assetId,
                    IsPresented = rebMarkerSetting.IsSelected,
                    Name = trace.TraceTitle
                };
                // Lets the new view model react to later changes in the current trace collection.
                ContainerTraces.CollectionChanged += freqMarker.OnTracesCollectionChanged;

                FrequencyMarkers.Add(freqMarker);
                Log.AtDebug($"added bearing: {freqMarker}");
            }

            var dataTraceNames = new[] { "SpectrumTrace", "OverlayTimeTrace" };
            // Sorting by name and then reversing puts "SpectrumTrace" before "OverlayTimeTrace".
            var traces = ContainerTraces.Where(x => dataTraceNames.Contains(x.Name)).OrderBy(x => x.Name).Reverse().ToArray();

            FrequencyMarkerViewModel frequencyMarker = FrequencyMarkers.FirstOrDefault(x => x.AssetId == assetId);

            // Guard for a lookup miss; it logs an error and leaves this trace unassigned.
            if (frequencyMarker == null)
            {
                Log.AtError($"Found no frequency marker view model with id {assetId}");
                return;
            }

            frequencyMarker.AddFaultTrace(trace, traces);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Raised through this control's own event, because FrequencyMarkers is a plain
            // property rather than a dependency property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Keeps a list of frequency-marker view models in step with a bindable collection of traces and
 * shows that list as the control's items. Setting ContainerTraces, or any change to that
 * collection, reruns UpdateItemsSource. That method passes each trace to UpdateFrequencyMarker and
 * then orders every view model's markers by fault name. UpdateFrequencyMarker skips traces that
 * are not frequency markers and creates one view model per asset id the first time that id is
 * seen. It then hands the trace, with the spectrum and overlay data traces, to that view model.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.ViewModels;

namespace Normevex.CoreDisplay.Controls
{
  public class FrequencyMarkersControl : System.Windows.Controls.ItemsControl
  {
    /// <summary>
    /// Changes call OnDependencyPropertyChanged, which moves the change handler from the old
    /// collection to the new one.
    /// </summary>
    public static readonly DependencyProperty ContainerTracesProperty =
      DependencyProperty.Register("ContainerTraces", typeof(ObservableCollection<Trace>),
        typeof(FrequencyMarkersControl),
        new PropertyMetadata(new ObservableCollection<Trace>(), OnDependencyPropertyChanged));

    private ObservableCollection<FrequencyMarkerViewModel> frequencyMarkers;

    public FrequencyMarkersControl()
    {
      FrequencyMarkers = new ObservableCollection<FrequencyMarkerViewModel>();
    }

    public ObservableCollection<Trace> ContainerTraces
    {
      get => (ObservableCollection<Trace>) GetValue(ContainerTracesProperty);
      set => SetValue(ContainerTracesProperty, value);
    }

    private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Detaches from the collection being replaced so its later changes no longer rebuild this
      // control; UpdateControl then attaches to the new one.
      if (e.OldValue is ObservableCollection<Trace> oldTraces) { oldTraces.CollectionChanged -= (d as FrequencyMarkersControl).OnContainerTracesCollectionChanged; }
      (d as FrequencyMarkersControl).UpdateControl();
    }

    private void UpdateControl()
    {
      // Removing before adding keeps a single subscription when UpdateControl runs again for the
      // same collection.
      ContainerTraces.CollectionChanged -= OnContainerTracesCollectionChanged;
      ContainerTraces.CollectionChanged += OnContainerTracesCollectionChanged;
      UpdateItemsSource();
    }

    private void OnContainerTracesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      UpdateItemsSource();
    }

    /// <summary>
    /// Walks every trace on each call; because view models are reused by asset id, repeated calls
    /// add no duplicate view models.
    /// </summary>
    private void UpdateItemsSource()
    {
      foreach (var trace in ContainerTraces)
      {
        UpdateFrequencyMarker(trace);
      }

      foreach (var frequencyMarker in FrequencyMarkers)
      {
        frequencyMarker.Markers.Sort((x, y) => string.Compare(x.FaultName, y.FaultName));
      }

      ItemsSource = FrequencyMarkers;
    }

    public ObservableCollection<FrequencyMarkerViewModel> FrequencyMarkers
    {
      get => frequencyMarkers;
      set
      {
        frequencyMarkers = value;
        OnPropertyChanged();
      }
    }

    public void UpdateFrequencyMarker(Trace trace)
    {
      if (trace == null || !trace.IsFreqMarker) { return; }

      // The first relationship's ChildId identifies the asset; First throws if the trace has no
      // relationships.
      var assetId = trace.Relationships.First().ChildId;
      if (!FrequencyMarkers.Any() || FrequencyMarkers.All(x => x.AssetId != assetId))
      {
        // The new view model's IsPresented starts from the stored "ShowRebMarkersToggle" control
        // preference.
        var faultTracesPreference = All.AllStores[Stores.ControlPreferences]
          .All(new ControlPreference())
          .FirstOrDefault(x => x.Name == "ShowRebMarkersToggle");

        var vm = new FrequencyMarkerViewModel
        {
          AssetId = assetId,
          IsPresented = faultTracesPreference.IsSelected,
          Name = trace.TraceTitle,
        };

        // Each new view model also listens to the trace collection that is current when it is
        // created.
        ContainerTraces.CollectionChanged += vm.OnTracesCollectionChanged;
        FrequencyMarkers.Add(vm);

        Log.AtDebug($"added bearing: {vm}");
      }

      var dataTraceNames = new[] { "SpectrumTrace", "OverlayTimeTrace" };
      // Keeps only traces with the two data names, ordered descending by name, so "SpectrumTrace"
      // comes before "OverlayTimeTrace".
      var dataTraces = ContainerTraces.Where(x => dataTraceNames.Contains(x.Name)).OrderBy(x => x.Name).Reverse().ToArray();
      var frequencyMarker = FrequencyMarkers.FirstOrDefault(x => x.AssetId == assetId);
      if (frequencyMarker == null)
      {
        Log.AtError($"Found no frequency marker view model with id {assetId}");
        return;
      }
      frequencyMarker.AddFaultTrace(trace, dataTraces);
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
  }
}

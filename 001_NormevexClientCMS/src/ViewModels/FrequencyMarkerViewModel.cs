/*
 * Keeps the fault-frequency marker traces for one asset and keeps each marker's list of spectrum
 * traces in step with an external trace collection. AddFaultTrace creates or updates one
 * TraceViewModel per fault name and subscribes to it, so a marker's Speed is copied up to this
 * object. OnTracesCollectionChanged takes collection change events: non-marker traces are removed
 * from or merged into every marker's spectrum list, and added marker traces for this AssetId
 * replace the matching marker's Trace. Setting IsPresented pushes its value to every marker's
 * IsActive.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.ViewModels
{
	public class FrequencyMarkerViewModel : INotifyPropertyChanged
	{
		private bool       isPresented;
		private List<TraceViewModel> markers;
		private string     name;
		private double     speed;

		public FrequencyMarkerViewModel()
		{
			Markers = new List<TraceViewModel>();
		}

		public void OnTracesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			var newItems = e.NewItems;
			var oldItems = e.OldItems;

			// Only pure removals are handled here; an event that carries both old and new items
			// matches neither branch.
			if (newItems == null && oldItems != null)
			{
				foreach (var item in oldItems)
				{
					var trace = (Trace) item;
					if (!trace.IsFreqMarker)
					{
						Markers.Each(x => x.SpectrumTrace = x.SpectrumTrace.Where(t => t.Name != trace.Name).ToArray());
					}
				}
			}

			if (oldItems == null && newItems != null)
			{
				foreach (var item in newItems)
				{
					var trace = (Trace) item;

					if (trace.IsFreqMarker)
					{
						// Only the first relationship's ChildId is compared, and First throws if
						// Relationships is empty.
						if (trace.Relationships.First().ChildId == AssetId)
						{
							var faultTraceViewModel = Markers.FirstOrDefault(x => x.FaultName == trace.Name);
						if (faultTraceViewModel != null)
						{
							// The incoming trace takes the current IsPresented state before it
							// replaces the marker's trace.
							trace.Active                  = IsPresented;
							faultTraceViewModel.Trace = trace;
						}
					}
					}
					else
					{
						Markers.Each(x =>
						             {
							             var list = new List<Trace> { trace };
							             list.AddRange(x.SpectrumTrace);
							             // Sorting and then reversing gives descending name order,
							             // e.g. existing A and B plus new C become C, B, A.
							             x.SpectrumTrace = list.OrderBy(l => l.Name).Reverse().ToArray();
						             }
							            );
					}
				}
			}
		}

		public void AddFaultTrace(Trace faultTrace, Trace[] spectrumTrace)
		{
			// With an empty list All returns true, so the first trace for a new fault name is
			// always added.
			if (!Markers.Any() || Markers.All(x => x.FaultName != faultTrace.Name))
			{
				Markers.Add(new TraceViewModel { Trace = faultTrace, SpectrumTrace = spectrumTrace });
				var faultMarkerViewModel = Markers.Last();
				// Removing the handler first keeps a single subscription.
				faultMarkerViewModel.PropertyChanged -= TraceViewModelPropertyChanged;
				faultMarkerViewModel.PropertyChanged += TraceViewModelPropertyChanged;
				Log.AtDebug(string.Format("added trace: {0}", Markers.Last()));
			}

			// An existing marker keeps its spectrum list and only has its Trace replaced.
			var traceViewModel = Markers.First(x => x.FaultName == faultTrace.Name);
			traceViewModel.Trace = faultTrace;
		}

		private void TraceViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var viewModel = sender as TraceViewModel;
			if (viewModel != null && e.PropertyName == nameof(TraceViewModel.Speed))
			{
				Speed = viewModel.Speed;
			}
		}

		public override string ToString()
		{
			var result = $"Name: {Name}; Speed: {Speed}; IsPresented: {IsPresented}; AssetId: {AssetId}";
			Markers.Each(x => result += $"{x}{Environment.NewLine}");
			return result;
		}

		// properties
		public Guid AssetId { get; set; }

		public bool IsPresented
		{
			get => isPresented;
			set
			{
				isPresented = value;
				Markers.ForEach(x => x.IsActive = isPresented);
				OnPropertyChanged();
				// Markers is raised too because each item's IsActive changed without the list
				// itself being reassigned.
				OnPropertyChanged(nameof(Markers));
			}
		}

		public List<TraceViewModel> Markers
		{
			get => markers;
			set
			{
				markers = value;
				OnPropertyChanged();
			}
		}

		public string Name
		{
			get => name;
			set
			{
				name = value;
				OnPropertyChanged();
			}
		}

		public double Speed
		{
			get => speed;
			set
			{
				speed = value;
				OnPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

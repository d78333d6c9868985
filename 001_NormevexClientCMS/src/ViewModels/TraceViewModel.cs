using System.ComponentModel;
using System.Runtime.CompilerServices;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels
{
	/// <summary>
	/// One fault frequency marker of a FrequencyMarkerViewModel: the fault trace, named by its
	/// fault, and the spectrum traces it is drawn over. Speed is the speed of the fault trace's
	/// latest sample.
	/// </summary>
	public class TraceViewModel : INotifyPropertyChanged
	{
		private Trace   trace;
		private Trace[] spectrumTrace;
		private double  speed;

		public Trace Trace
		{
			get => trace;
			set
			{
				trace = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(FaultName));
				Speed = trace?.CurrentValue?.Speed ?? 0;
			}
		}

		public Trace[] SpectrumTrace
		{
			get => spectrumTrace;
			set
			{
				spectrumTrace = value;
				OnPropertyChanged();
			}
		}

		public string FaultName => Trace?.Name;

		public bool IsActive
		{
			get => Trace != null && Trace.Active;
			set
			{
				if (Trace != null)
				{
					Trace.Active = value;
				}
				OnPropertyChanged();
			}
		}

		public double Speed
		{
			get => speed;
			set
			{
				if (speed == value) return;
				speed = value;
				OnPropertyChanged();
			}
		}

		public override string ToString()
		{
			return $"Fault: {FaultName}; Speed: {Speed}; IsActive: {IsActive}";
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

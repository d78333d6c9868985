namespace Normevex.PlotPlugin
{
	#region

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Threading;
	using Core;
	using Core.Client;
	using Core.Client.Display;
	using Core.Client.Helpers;
	using Core.Extensions;
	using Core.Domain.CMS;
	using CoreDisplay.Interfaces;
	using CoreDisplay.ViewModels;

	#endregion

	/// <summary>
	/// Respond to time range changes.
	/// </summary>
	public class TimeRangeViewModel : ViewModel, IPlotContext
	{
		/// <summary>
		/// The endRange currently selected
		/// </summary>
		private DateTime internalEndRange;

		/// <summary>
		/// The ending time of the selection by the user
		/// </summary>
		private DateTime endRange;

		/// <summary>
		///     The last range change, used to reduce the number of repetitive calls to the host.
		/// </summary>
		private DateTime lastRangeChange;

		/// <summary>
		/// The startRange currently selected. 
		/// </summary>
		private DateTime internalStartRange;

		/// <summary>
		/// The starting time of the selection by the user
		/// </summary>
		private DateTime startRange;

		/// <summary>
		/// The trend that the time range view model is effective over.
		/// </summary>
		private Container trend;

		/// <summary>
		/// Gets the end range.
		/// </summary>
		/// <value>
		/// The range.
		/// </value>
		public DateTime EndRange
		{
			get
			{
				if (endRange.Kind != DateTimeKind.Local)
				{
					Log.AtError(
						"NON LOCAL END RANGE DETECTED FOR SLIDER!: " +
						endRange.Kind + " Time: " + endRange);
				}

				return endRange;
			}

			set
			{
				// Values are stamped Local without conversion, so the getter's check only fails if
				// the field is written directly.
				value = DateTime.SpecifyKind(value, DateTimeKind.Local);
				Set(ref endRange, value, () => EndRange);
				NotifyHostOfRangeChange();
			}
		}

		/// <summary>
		/// Notifies the host of range change.
		/// </summary>
		private void NotifyHostOfRangeChange()
		{
			// Nothing is sent until a start has been set.
			if (startRange == DateTime.MinValue)
			{
				return;
			}

			var current = DateTime.Now;
			// The host is told only when two setter calls land within 2 seconds, such as start
			// then end; resetting the timestamp means a third call starts a new pair.
			if (current - lastRangeChange < TimeSpan.FromSeconds(2))
			{
				lastRangeChange = default(DateTime);
				UI.RaiseCommandHandlers(
					DisplayCommands.SetRange,
					new Range<DateTime>(startRange, endRange));
			}
			else
			{
				lastRangeChange = current;
			}
		}

		/// <summary>
		/// Gets the start range.
		/// </summary>
		/// <value>
		/// The start range.
		/// </value>
		public DateTime StartRange
		{
			get
			{
				if (startRange.Kind != DateTimeKind.Local)
				{
					Log.AtError(
						"NON LOCAL START RANGE DETECTED FOR SLIDER!: " +
						startRange.Kind + " Time: " + startRange);
				}

				return startRange;
			}

			set
			{
				value = DateTime.SpecifyKind(value, DateTimeKind.Local);
				Set(ref startRange, value, () => StartRange);
				NotifyHostOfRangeChange();
			}
		}

		/// <summary>
		/// Gets or sets the trend.
		/// </summary>
		/// <value>
		/// The trend.
		/// </value>
		public Container Trend
		{
			get { return trend; }
			set { Set(ref trend, value, () => Trend); }
		}

		/// <summary>
		/// Keeps a reference to the currently selected plots
		/// </summary>
		private List<Plot> currentContexts = new List<Plot>();

		/// <summary>
		/// Initializes a new instance of the <see cref="TimeRangeViewModel" /> class.
		/// </summary>
		public TimeRangeViewModel()
		{
			NameId = "Time";
		}

		/// <summary>
		/// Datas the update starting.
		/// </summary>
		public void DataUpdateStarting()
		{
			// No op method...method is required to be implemented by IPlotContext interface
		}

		/// <summary>
		/// Datas the update complete.
		/// </summary>
		public void DataUpdateComplete()
		{
			UpdateTimeRange();
		}

		/// <summary>
		/// Loads the data.
		/// </summary>
		protected override void LoadData()
		{
		}

		/// <summary>
		/// Clears the data.
		/// </summary>
		protected override void ClearData()
		{
		}

		/// <summary>
		/// Sets the context (plot) id
		/// </summary>
		/// <param name="adds">The adds.</param>
		public void SetContextIds(List<Plot> adds)
		{
			try
			{
				currentContexts = adds;
				foreach (var pc in currentContexts)
				{
					if (pc.IsNotNull())
					{
						if (pc.ContainerPlotComponents.Count > 0)
						{
							// When several plots have components, the last one in the list decides
							// the trend.
							Trend = pc.ContainerPlotComponents.FirstOrDefault();

							if (Trend == null)
							{
								Log.AtWarning("plugin time vm did not find trend");
							}
							else
							{
								Log.AtDebug("Timeline Trend Set");
								UpdateTimeRange();
							}
						}
						else
						{
							Trend = null;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ex.Log("Plugin Time view model failed to set context");
			}
		}

		/// <summary>
		/// Determines whether the selection lies within the data range of every trace.
		/// </summary>
		/// <returns><c>true</c> if there is no trend or the selection is within all trace ranges.</returns>
		private bool SelectionRangeIsInDataRange()
		{
			var isNull = Trend.IsNull();
			try
			{
				if (Trend.IsNotNull())
				{
					// Every trace must be non-null, have a range and contain both ends of the
					// selection; with no trend the check passes.
					isNull = Trend.Traces
						.All(rng => rng != null && rng.TimeSeriesRange.IsNotNull()
							&& internalStartRange.IsInRange(rng.TimeSeriesRange.Start, rng.TimeSeriesRange.End)
							&& internalEndRange.IsInRange(rng.TimeSeriesRange.Start, rng.TimeSeriesRange.End));
				}
			}
			catch (Exception ex)
			{
				ex.Log("Failed to find selection region");
			}

			// If the check throws, the result stays as it was before the check, which is false
			// when a trend exists.
			return isNull;
		}

		/// <summary>
		/// Starts the specified commands.
		/// </summary>
		/// <param name="commands">The commands.</param>
		public void Start(Plugin commands)
		{
			UI.AddApplicationCommandBinding(
				DisplayCommands.SetTimelineInfo,
				(ownerId, data) => UpdateTime(data as TimeInfo)
				);
		}

		/// <summary>
		/// Updates the time.
		/// </summary>
		/// <param name="timeinfo">The timeinfo.</param>
		private void UpdateTime(TimeInfo timeinfo)
		{
			internalStartRange = timeinfo.StartRange;
			internalEndRange = timeinfo.EndRange;
			UpdateTimeRange();
		}

		/// <summary>
		/// Updates the time range.
		/// </summary>
		private void UpdateTimeRange()
		{
			if (SelectionRangeIsInDataRange())
			{
				var oldStart = startRange;
				var oldEnd = endRange;

				startRange = internalStartRange;
				endRange = internalEndRange;
				UI.BeginUpdate(() =>
					{
						// The check is repeated on the UI thread because the trend or selection
						// may have changed before this runs.
						if (SelectionRangeIsInDataRange())
						{
							// The order in which the bound ends are raised depends on the
							// direction of the move; one end is raised twice so each end is raised
							// again after the other has been applied.
							if (oldEnd < endRange || oldStart < startRange)
							{
								Notify("EndRange");
								Notify("StartRange");
								Notify("EndRange");
							}
							else
							{
								Notify("StartRange");
								Notify("EndRange");
								Notify("StartRange");
							}

							Notify("StartRangeUI");
							Notify("EndRangeUI");
						}
					}, DispatcherPriority.ContextIdle);
			}
		}

		string IPlotContext.NameId
		{
			get { return NameId; }
			set { NameId = value; }
		}
	}
}

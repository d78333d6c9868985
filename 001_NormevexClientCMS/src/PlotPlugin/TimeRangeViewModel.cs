/*
 * Keeps the timeline slider's start and end in step with the plotted data. A TimeInfo from the
 * SetTimelineInfo command, or the end of a data update, drives UpdateTimeRange. UpdateTimeRange
 * copies the internal range into the bound range only when some trace of the current trend covers
 * both ends. It then notifies the bindings later, at ContextIdle. Edits made through the bound
 * properties go the other way and are sent out as a SetRange command.
 */
using Normevex.Client.CMS.Commands;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Threading;
using Normevex.Core.Interfaces;
namespace Normevex.Client.CMS.PlotPlugin
{
	public class TimeRangeViewModel : ViewModel, IPlotContext, INameId
	{
		/// <summary>
		/// Range last received from the host; it becomes the displayed range only after it passes
		/// the data-range check.
		/// </summary>
		private DateTime internalEndRange;

		private DateTime internalStartRange;

		private DateTime startRange;

		private DateTime endRange;

		private List<Plot> currentContexts = new List<Plot>();

		private Container trend;

		private DateTime lastRangeChange;

		public TimeRangeViewModel()
		{
			base.NameId = "Time";
		}

		public DateTime StartRange
		{
			get
			{
				if (startRange.Kind != DateTimeKind.Local)
				{
					Log.AtError("NON LOCAL START RANGE DETECTED FOR SLIDER!: " + startRange.Kind.ToString() + " Time: " + startRange.ToString());
				}

				return startRange;
			}
			set
			{
				SetRangeValue(ref startRange, value);
			}
		}

		public DateTime EndRange
		{
			get
			{
				if (endRange.Kind != DateTimeKind.Local)
				{
					Log.AtError("NON LOCAL END RANGE DETECTED FOR SLIDER!: " + endRange.Kind.ToString() + " Time: " + endRange.ToString());
				}

				return endRange;
			}
			set
			{
				SetRangeValue(ref endRange, value);
			}
		}

		private void SetRangeValue(ref DateTime rangeVariable, DateTime newValue)
		{
			// SpecifyKind relabels the value as local without shifting the clock time, so the
			// getters' Kind check does not log.
			Set(ref rangeVariable, DateTime.SpecifyKind(newValue, DateTimeKind.Local));
			NotifyHostOfRangeChange();
		}

		private void NotifyHostOfRangeChange()
		{
			// Nothing is sent until a start has been set. SetRange goes out only when two changes
			// land within one second of each other: setting the start at 0 s and the end at 0.3 s
			// sends one command with both values. The timestamp then resets, so a third change
			// starts a new pair, and a lone change sends nothing.
			if (!(startRange == DateTime.MinValue))
			{
				DateTime now = DateTime.UtcNow;

				if (now - lastRangeChange < TimeSpan.FromSeconds(1))
				{
					lastRangeChange = default;
					UI.RaiseCommandHandlers(CmsCommands.SetRange, new Range<DateTime>(startRange, endRange));
					return;
				}

				lastRangeChange = now;
			}
		}

		public Container Trend
		{
			get
			{
				return trend;
			}
			set
			{
				Set(ref trend, value, "Trend");
			}
		}

		public void DataUpdateStarting()
		{
		}

		public void DataUpdateComplete()
		{
			UpdateTimeRange();
		}

		protected override void LoadData()
		{
		}

		protected override void ClearData()
		{
		}

		public void SetContextIds(List<Plot> adds)
		{
			try
			{
				currentContexts = adds;
				// Each plot overwrites Trend, so the last non-null plot decides it, and the range
				// is checked again for each plot that has a trend.
				foreach (Plot plot in currentContexts.Where((Plot p) => p != null))
				{
					if (plot.ContainerPlotComponents.Count <= 0)
					{
						Trend = null;
						continue;
					}

					Trend = plot.ContainerPlotComponents.FirstOrDefault();

					if (Trend == null)
					{
						Log.AtWarning("plugin time vm did not find trend");
						continue;
					}

					Log.AtDebug("Timeline Trend Set");
					UpdateTimeRange();
				}
			}
			catch (Exception exception)
			{
				exception.Log("Plugin Time view model failed to set context");
			}
		}

		private bool SelectionRangeIsInDataRange()
		{
			// With no trend any range is accepted; with a trend the result stays false if the
			// check throws.
			bool hasValues = Trend == null;

			try
			{
				if (Trend != null)
				{
					hasValues = Trend.Traces.Any(t => t?.TimeSeriesRange != null && internalStartRange.IsInRange(t.TimeSeriesRange.Start, t.TimeSeriesRange.End, true) && internalEndRange.IsInRange(t.TimeSeriesRange.Start, t.TimeSeriesRange.End, true));
				}
			}
			catch (Exception exception)
			{
				exception.Log("Failed to find selection region");
			}

			return hasValues;
		}

		public void Start(Plugin plugin)
		{
			UI.AddApplicationCommandBinding(CmsCommands.SetTimelineInfo, delegate(Guid ownerId, object data)
			{
				UpdateTime(data as TimeInfo);
			});
		}

		private void UpdateTime(TimeInfo timeInfo)
		{
			internalStartRange = timeInfo.StartRange;
			internalEndRange = timeInfo.EndRange;
			UpdateTimeRange();
		}

		private void UpdateTimeRange()
		{
			if (SelectionRangeIsInDataRange())
			{
				DateTime oldStart = startRange;
				DateTime oldEnd = endRange;
				// The backing fields are written directly so the setters do not send the range
				// back out as a SetRange command.
				startRange = internalStartRange;
				endRange = internalEndRange;

				UI.BeginUpdate(delegate
				{
					if (SelectionRangeIsInDataRange())
					{
						// When the range moved later, EndRange is raised first and again last;
						// otherwise StartRange leads and closes. The check is repeated because the
						// trend may have changed before this delegate runs.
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
	}
}

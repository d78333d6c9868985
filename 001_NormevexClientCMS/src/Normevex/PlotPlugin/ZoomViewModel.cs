namespace Normevex.PlotPlugin
{
	#region

	using System;
	using System.Collections.Generic;
	using Core;
	using Core.Client;
	using Core.Client.Display;
	using Core.Client.Helpers;
	using Core.Domain.CMS;
	using CoreDisplay.Interfaces;
	using CoreDisplay.ViewModels;

	#endregion

	/// <summary>
	/// Plugin to notify the host of zooming or time mode changes.
	/// </summary>
	public class ZoomViewModel : ViewModel, IPlotContext
	{
		/// <summary>
		/// The updateInProgress.  Volatile so it can be possibly read from multiple threads.
		/// </summary>
		private volatile bool updateInProgress;

		/// <summary>
		/// The hasZoomStarted.  Volatile so it can be possibly read from multiple threads.
		/// </summary>
		private volatile bool hasZoomStarted;

		/// <summary>
		/// Gets or sets the mode.
		/// </summary>
		/// <value>The mode.</value>
		public TimeSeriesMode Mode
		{
			get { return mode; }
			set { Set(ref mode, value, () => Mode); }
		}

		/// <summary>
		/// The mode
		/// </summary>
		private TimeSeriesMode mode;

		/// <summary>
		/// The startZoom
		/// </summary>
		private DateTime startZoom;

		/// <summary>
		/// The endZoom
		/// </summary>
		private DateTime endZoom;

		/// <summary>
		/// Gets or sets the starting range of the zoom
		/// </summary>
		/// <value>
		/// The start.
		/// </value>
		public DateTime StartZoom
		{
			get { return startZoom; }
			set
				{
					// MinValue is ignored so an unset value neither overwrites the zoom nor counts
					// as half of a pair.
					if (DateTime.MinValue != value)
					{
						SetNotifyOnly(ref startZoom, value, "StartZoom");
						NotifyHostOfZoomChange();
					}
				}
		}

		/// <summary>
		/// Gets or sets the ending range of the zoom.
		/// </summary>
		/// <value>
		/// The end range.
		/// </value>
		public DateTime EndZoom
		{
			get { return endZoom; }
			set
				{
					if (DateTime.MinValue != value)
					{
						SetNotifyOnly(ref endZoom, value, "EndZoom");
						NotifyHostOfZoomChange();
					}
				}
		}

		/// <summary>
		/// Notifies the host of a zoom change.
		/// </summary>
		private void NotifyHostOfZoomChange()
		{
			// Zoom start and end arrive as two separate setter calls; the host is notified only on
			// the second of each pair, so one change sends one range.
			if (!updateInProgress && Mode != TimeSeriesMode.Continuous)
			{
				if (hasZoomStarted)
				{
					hasZoomStarted = false;

					UI.RaiseCommandHandlers(
						DisplayCommands.SynchronizeZoomRanges,
						new Range<DateTime>(startZoom, endZoom));
				}
				else
				{
					hasZoomStarted = true;
				}
			}
			else
			{
				// An update in progress or continuous mode resets the pairing so a stale first
				// half is not matched later.
				hasZoomStarted = false;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ZoomViewModel" /> class.
		/// </summary>
		public ZoomViewModel()
			: base()
		{
			NameId = "Zoom";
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
		}

		/// <summary>
		/// Starts the specified commands.
		/// </summary>
		/// <param name="commands">The commands.</param>
		public void Start(Plugin commands)
		{
			UI.AddApplicationCommandBinding(
				DisplayCommands.TimeMode,
				(ownerId, data) => Mode = (TimeSeriesMode)data);
		}

		/// <summary>
		/// Datas the update complete.
		/// </summary>
		public void DataUpdateComplete()
		{
			updateInProgress = false;
		}

		/// <summary>
		/// Datas the update starting.
		/// </summary>
		public void DataUpdateStarting()
		{
			updateInProgress = true;
		}

		string IPlotContext.NameId
		{
			get { return NameId; }
			set { NameId = value; }
		}
	}
}

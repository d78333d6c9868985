/*
 * Tracks the shared zoom window and time mode, and decides when a zoom change is sent to other
 * views as a SynchronizeZoomRanges command. Mode follows the TimeMode command. DataUpdateStarting
 * and DataUpdateComplete mark refreshes so that zoom changes caused by them are not forwarded.
 */
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Windows.Threading;

namespace Normevex.Client.CMS.PlotPlugin
{
	public class ZoomViewModel : ViewModel, IPlotContext, INameId
	{
		private volatile bool updateInProgress;

		private volatile bool isZoomInteractionInProgress;

		private TimeSeriesMode mode;

		private DateTime startZoom;

		private DateTime endZoom;

		private bool stopLive;

		public ZoomViewModel()
		{
			base.NameId = "Zoom";
		}

		public TimeSeriesMode Mode
		{
			get
			{
				return mode;
			}
			set
			{
				Set(ref mode, value);
			}
		}

		public DateTime StartZoom
		{
			get
			{
				return startZoom;
			}
			set
			{
				if (value != DateTime.MinValue)
				{
					SetNotifyOnly(ref startZoom, value);
					NotifyHostOfZoomChange();
				}
			}
		}

		public DateTime EndZoom
		{
			get
			{
				return endZoom;
			}
			set
			{
				if (value != DateTime.MinValue)
				{
					// Moving the end earlier than it was marks the change as leaving live
					// following; StartZoom reuses whatever value this last set.
					stopLive = endZoom > value;
					SetNotifyOnly(ref endZoom, value);
					NotifyHostOfZoomChange();
				}
			}
		}

		private void NotifyHostOfZoomChange()
		{
			// Outside Running mode the flag toggles, so the command fires on every second change:
			// setting StartZoom and then EndZoom sends one range. In Running mode it fires only
			// when the end moved earlier.
			if (updateInProgress && !stopLive)
			{
				isZoomInteractionInProgress = false;
			}
			else
			{
				if (Mode == TimeSeriesMode.Running)
				{
					isZoomInteractionInProgress = stopLive;
				}

				if (isZoomInteractionInProgress)
				{
					isZoomInteractionInProgress = false;
					UI.RaiseCommandHandlers(CmsCommands.SynchronizeZoomRanges, new Range<DateTime>(startZoom, endZoom));
				}
				else
				{
					isZoomInteractionInProgress = true;
				}
			}
		}

		protected override void LoadData()
		{
		}

		protected override void ClearData()
		{
		}

		public void SetContextIds(List<Plot> adds)
		{
		}

		public void Start(Plugin plugin)
		{
			UI.AddApplicationCommandBinding(CmsCommands.TimeMode, OnTimeModeChanged);
		}

		private void OnTimeModeChanged(Guid ownerId, object data)
		{
			if (data is TimeSeriesMode)
			{
				Mode = (TimeSeriesMode)data;
			}
		}

		public void DataUpdateStarting()
		{
			updateInProgress = true;
		}

		public void DataUpdateComplete()
		{
			updateInProgress = false;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.Windows;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.ViewModels
{
	/// <summary>
	/// Plot context holding the custom (user defined) events of the assets shown in the plots,
	/// over the plot time. They are reloaded after each data update and whenever events arrive
	/// in the SignalR store. The add, update and delete commands edit them in the custom event
	/// editor and hand them to the event data service, whose sources keep them.
	/// </summary>
	public class CustomEventDataViewModel : ViewModel<CmsEventRecordView>, IPlotContext
	{
		private readonly IStore signalRStore;
		private readonly IProvider provider;
		private readonly IEventDataService eventDataService;
		private readonly ITimeService plotTime;
		private List<Plot> plots = new List<Plot>();
		private IList<CmsEventRecordView> customEvents = new List<CmsEventRecordView>();

		public CustomEventDataViewModel(IStore store, IStore signalRStore, string nameId, IProvider provider,
			IEventDataService eventDataService, ITimeService plotTime)
			: base(nameId, store, false)
		{
			this.signalRStore = signalRStore;
			this.provider = provider;
			this.eventDataService = eventDataService;
			this.plotTime = plotTime;
		}

		public IList<CmsEventRecordView> CustomEvents
		{
			get { return customEvents; }
			private set
			{
				customEvents = value;
				Notify();
			}
		}

		public void SetContextIds(List<Plot> updatedContextIds)
		{
			plots = updatedContextIds ?? new List<Plot>();
		}

		public void Start(Plugin plugin)
		{
			signalRStore.Updated += records =>
			{
				if (records.OfType<CmsEventRecordView>().Any())
				{
					LoadCustomEvents();
				}
			};
			BindCommands();
			Active = true;
		}

		/// <summary>
		/// Adds <paramref name="customEvent"/> through the event data service.
		/// </summary>
		public void AddCustomEvent(CmsEventRecordView customEvent)
		{
			eventDataService.AddEventData(new List<CmsEventRecordView> { customEvent });
		}

		public void UpdateCustomEvent(CmsEventRecordView customEvent)
		{
			eventDataService.UpdateEventData(new List<CmsEventRecordView> { customEvent });
		}

		public void DeleteCustomEvent(CmsEventRecordView customEvent)
		{
			eventDataService.DeleteEventData(new List<CmsEventRecordView> { customEvent });
		}

		/// <summary>
		/// A user-set state of the plot's asset, at the plot time's cursor.
		/// </summary>
		public CmsEventRecordView NewCustomEvent(Plot plot)
		{
			var time = plotTime.GetTime(CacheId.Empty).Item1;
			var customEvent = DataTranslationHelper.GetCmsEventViewFromMpsEventView(new EventView
			{
				Id = Guid.NewGuid(), Source = plot.AssetId, ChannelType = "User", TimeStamp = time, EndTimeStamp = time,
				Severity = EventSeverity.Information, EventType = Resource.SystemEvents, Event = EventType.UserDefinedState
			}, provider.GetPropertyMap(), provider);
			customEvent.Categories = new List<Category> { new Category { Id = Guid.NewGuid(), ParentId = customEvent.Id, Template = "Setpoint.Category.EventFrame.State" } };
			return customEvent;
		}

		/// <summary>
		/// Add (parameter: the plot) and update (parameter: the event) open the custom event editor
		/// on a copy of the event and keep it when the editor is confirmed; delete removes the
		/// event given.
		/// </summary>
		private void BindCommands()
		{
			UI.AddApplicationCommandBinding(DisplayCommands.AddCustomEvent, (id, plot) => Edit(NewCustomEvent((Plot)plot), AddCustomEvent));
			UI.AddApplicationCommandBinding(DisplayCommands.UpdateCustomEvent, (id, ev) => Edit(((CmsEventRecordView)ev).Clone<CmsEventRecordView>(), UpdateCustomEvent));
			UI.AddApplicationCommandBinding(DisplayCommands.DeleteCustomEvent, (id, ev) => DeleteCustomEvent((CmsEventRecordView)ev));
		}

		private static void Edit(CmsEventRecordView customEvent, Action<CmsEventRecordView> keep)
		{
			if (UI.ShowDialog<ICustomEventEditor>(customEvent).DialogResult == true)
			{
				keep(customEvent);
			}
		}

		public void DataUpdateStarting()
		{
		}

		public void DataUpdateComplete()
		{
			LoadCustomEvents();
		}

		private void LoadCustomEvents()
		{
			var range = plotTime.GetTime(CacheId.Empty).Item2;
			var assetIds = plots.Select(p => p.AssetId).Distinct().ToList();
			var events = eventDataService.GetEventData(assetIds, range.Start, range.End, false, false)
				.Where(e => e.EventType == EventType.UserDefinedState)
				.ToList();
			UI.Update(() => CustomEvents = events);
		}
	}
}

using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.ViewModels
{
	/// <summary>
	/// Plot context holding the custom (user defined) events of the assets shown in the plots,
	/// over the plot time. They are reloaded after each data update and whenever events arrive
	/// in the SignalR store.
	/// </summary>
	public class CustomEventDataViewModel : ViewModel<CmsEventRecordView>, IPlotContext
	{
		private readonly IStore signalRStore;
		private readonly IEventDataService eventDataService;
		private readonly ITimeService plotTime;
		private List<Plot> plots = new List<Plot>();
		private IList<CmsEventRecordView> customEvents = new List<CmsEventRecordView>();

		public CustomEventDataViewModel(IStore store, IStore signalRStore, string nameId, IProvider provider,
			IEventDataService eventDataService, ITimeService plotTime)
			: base(nameId, store, false)
		{
			this.signalRStore = signalRStore;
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
			Active = true;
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

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using Normevex.Collector.Service.Windows;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Wcf;

namespace Normevex.Collector.Service.ViewModels
{
	/// <summary>
	/// Lists the racks the service collects and keeps each rack's component statuses current:
	/// the poller asks the service for them, and the status callbacks push changes in between.
	/// The filter, when given, limits the racks shown (the "Uploads" view shows offline racks).
	/// </summary>
	public class RackConfigurationViewModel : ViewModel<RackCollectionConfigurationView>
	{
		#region Constructors

		public RackConfigurationViewModel(IStore store, ChannelWrapper<IServiceComponentStatusService> statusFactory, ChannelWrapper<IServiceValidationService> validationFactory, IServiceComponentStatusEvents statusEvents, IServiceValidationEvents validationEvents, IValidationEngine engine, IPoller statusPoller, Func<RackCollectionConfigurationView, bool> where)
			: base("Racks", store, false, false, engine, where == null ? null : (r, s) => where(r))
		{
			this.statusFactory = statusFactory;
			this.validationFactory = validationFactory;
			this.statusEvents = statusEvents;
			this.validationEvents = validationEvents;
			this.statusPoller = statusPoller;

			this.statusEvents.ComponentStatusChangedEvent += this.OnComponentStatusChanged;
			this.validationEvents.ValidationCompletedEvent += this.RefreshStatuses;
			this.statusPoller.Loop(this.RefreshStatuses);

			AddRack = new DelegateCommand<object>(_ => EditSettings(NewRack(), true));
			EditRack = new DelegateCommand<RackCollectionConfigurationView>(r => r != null, r => EditSettings(r, false));
			ValidateRack = new DelegateCommand<RackCollectionConfigurationView>(r => r != null, ExecuteValidateRack);
			SyncServerTime = new DelegateCommand<object>(_ => ExecuteSyncServerTime());
		}

		#endregion

		#region Properties

		private readonly ChannelWrapper<IServiceComponentStatusService> statusFactory;
		private readonly ChannelWrapper<IServiceValidationService> validationFactory;
		private readonly IServiceComponentStatusEvents statusEvents;
		private readonly IServiceValidationEvents validationEvents;
		private readonly IPoller statusPoller;
		protected bool isBackfillSupported;

		public bool IsBackfillSupported { get { return isBackfillSupported; } set { Set(ref isBackfillSupported, value, () => IsBackfillSupported); } }

		/// <summary>
		/// Opens the rack editor on a new rack; the rack is added on OK.
		/// </summary>
		public ICommand AddRack { get; }

		/// <summary>
		/// Opens the rack editor on a copy of the given rack; the copy is stored on OK.
		/// </summary>
		public ICommand EditRack { get; }

		/// <summary>
		/// Validates the racks on the service and shows the given rack's component statuses.
		/// </summary>
		public ICommand ValidateRack { get; }

		/// <summary>
		/// Asks the service, through the component status channel, to sync its racks to the
		/// server's time.
		/// </summary>
		public ICommand SyncServerTime { get; }

		#endregion

		#region Methods

		/// <summary>
		/// Validates the racks on the service once they are loaded, so their statuses reflect the
		/// current configuration.
		/// </summary>
		protected override void OnItemsLoaded()
		{
			base.OnItemsLoaded();
			try
			{
				validationFactory.Get().Validate();
			}
			catch (Exception e)
			{
				e.Log("RackConfigurationViewModel: validation failed");
			}

			RefreshStatuses();
		}

		/// <summary>
		/// Asks the service for the statuses of every rack shown.
		/// </summary>
		private void RefreshStatuses()
		{
			foreach (var rack in Items.OfType<RackCollectionConfigurationView>().ToList())
			{
				try
				{
					rack.Update(statusFactory.Get().GetStatuses(rack.Id));
				}
				catch (Exception e)
				{
					e.Log("RackConfigurationViewModel: status of rack " + rack.Id);
				}
			}
		}

		/// <summary>
		/// The rack is edited as a copy, so Cancel leaves it as it was; on OK it is saved.
		/// </summary>
		private void EditSettings(RackCollectionConfigurationView rack, bool isNew)
		{
			var edited = isNew ? rack : new RackCollectionConfigurationView
			{
				Id = rack.Id,
				RackConfiguration = rack.RackConfiguration.Clone<RackCollectionConfiguration>(),
				RackJobConfiguration = rack.RackJobConfiguration.Clone<RackJobConfiguration>()
			};

			if (UI.ShowDialog<IRackEditor>(edited, false).OKed)
			{
				Save(edited, isNew);
			}
		}

		/// <summary>
		/// Stores the rack and its job (added when new, updated otherwise) and reads the list again.
		/// </summary>
		public void Save(RackCollectionConfigurationView rack, bool isNew)
		{
			var records = new List<Record> { rack.RackConfiguration, rack.RackJobConfiguration };
			if (isNew)
			{
				Store.AddMany(records);
			}
			else
			{
				Store.UpdateMany(records);
			}

			Restart();
		}

		private static RackCollectionConfigurationView NewRack()
		{
			Guid id = Guid.NewGuid();
			return new RackCollectionConfigurationView
			{
				Id = id,
				RackConfiguration = new RackCollectionConfiguration
				{
					Id = id,
					RackRootName = string.Empty,
					IPAddress = "DefaultIPAddress".Translate(),
					Port = DeviceFactory.DefaultPort,
					PIServerName = string.Empty,
					DeviceType = "SETPOINT"
				},
				RackJobConfiguration = new RackJobConfiguration
				{
					Id = Guid.NewGuid(),
					RackConfigurationId = id,
					IsSetRackTimeSuppressed = true
				}
			};
		}

		/// <summary>
		/// The statuses arrive when the service reports the validation complete; the window shows
		/// them as they come.
		/// </summary>
		private void ExecuteValidateRack(RackCollectionConfigurationView rack)
		{
			try
			{
				validationFactory.Get().Validate();
			}
			catch (Exception e)
			{
				e.Log("RackConfigurationViewModel: validation failed");
			}

			UI.ShowDialog<IValidationWindow>(rack, false);
		}

		private void ExecuteSyncServerTime()
		{
			try
			{
				statusFactory.Get().SyncServerTime();
			}
			catch (Exception e)
			{
				e.Log("RackConfigurationViewModel: server time sync failed");
			}
		}

		private void OnComponentStatusChanged(IList<RackComponentStatus> statusList)
		{
			foreach (var group in statusList.GroupBy(s => s.AdapterRackRecordId))
			{
				var rack = Items.OfType<RackCollectionConfigurationView>().FirstOrDefault(r => r.Id == group.Key);
				if (rack.IsNotNull())
				{
					rack.Update(group.ToList());
				}
			}
		}

		#endregion
	}
}

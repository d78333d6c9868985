/*
 * Keeps an in-memory map of component statuses for each rack and sends change notifications to the
 * client callbacks added through Register. InitializeStatuses replaces a rack's whole list, and
 * SetStatus merges individual statuses into it. Both raise ComponentStatusChanged on a background
 * task. All access to the map is serialized by _lock. ResetCompressionSettings and SyncServerTime
 * only forward a notification to the registered clients. The status methods log exceptions instead
 * of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Normevex.Core;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;

namespace Normevex.CoreDisplay.Services {
	public class SetpointComponentStatusService : IServiceComponentStatusService {
		/// <summary>
		/// Register calls this to create each callback it adds; when it is null, Register adds
		/// nothing.
		/// </summary>
		private Func<IServiceComponentStatusEvents> clientFactory;

		public SetpointComponentStatusService(Func<IServiceComponentStatusEvents> clientFactory) {
			this.clientFactory = clientFactory;
		}

		private ClientEventsCollection<IServiceComponentStatusEvents> clientEventsCollection = new ClientEventsCollection<IServiceComponentStatusEvents>();

		/// <summary>
		/// Keyed by rack id (AdapterRackRecordId in SetStatus); only read or written while holding
		/// _lock.
		/// </summary>
		private IDictionary<Guid, IList<RackComponentStatus>> rackStatusMap = new Dictionary<Guid, IList<RackComponentStatus>>();

		private object _lock = new object();

		public void InitializeStatuses(Guid rackId, IList<RackComponentStatus> statusList) {
			try {
				lock (_lock) {
					// The map gets its own list instance, so adding or removing items in the
					// caller's list does not change the stored one.
					rackStatusMap[rackId] = statusList.Clone().ToList().ConvertAll(rec => rec);

					// An empty list still replaces the stored one but sends no event, and no task
					// is started when no client is registered.
					if (statusList.Any() && clientEventsCollection.Count() > 0) {
						Task.Factory.StartNew(() => {
							clientEventsCollection.RaiseEvent(c => c.ComponentStatusChanged(statusList));
						}
					);
					}
				}
			} catch (Exception ex) {
				ex.Log("Failed to initialize statuses");
			}
		}

		// rackId = Guid.Empty, means return all racks
		public IList<RackComponentStatus> GetStatuses(Guid rackId) {
			var statusList = new List<RackComponentStatus>();
			try {
				lock (_lock) {
					if (rackId == Guid.Empty) {
						foreach (var pair in rackStatusMap) {
							statusList.Append(pair.Value.Clone().ToList().ConvertAll(rec => rec));
						}
					} else {
						IList<RackComponentStatus> rackStatuses;
						// An unknown rack id leaves the result empty rather than returning null.
						if (rackStatusMap.TryGetValue(rackId, out rackStatuses)) {
							statusList.Append(rackStatuses.Clone().ToList().ConvertAll(rec => rec));
						}
					}
				}
			} catch (Exception ex) {
				ex.Log("Failed to get statuses");
			}
			return statusList;
		}

		public void SetStatus(IList<RackComponentStatus> statusList) {
			try {
				var changedStatusList = new List<RackComponentStatus>();
				lock (_lock) {
				foreach (var status in statusList) {
					IList<RackComponentStatus> rackStatuses = null;
					// The first status seen for a rack creates that rack's list.
					if (!rackStatusMap.TryGetValue(status.AdapterRackRecordId, out rackStatuses)) {
						rackStatuses = new List<RackComponentStatus>();
						rackStatusMap[status.AdapterRackRecordId] = rackStatuses;
					}
					// Ids are matched only within the status's own rack, so the same Id under two
					// racks gives two entries.
					var result = rackStatuses.FirstOrDefault(st => status.Id == st.Id);
					// A new Id is stored as a copy and reported. An existing one is reported only
					// if Status, State or Name differ, or if it is InError and ErrorString
					// differs. For example, a new ErrorString alone, with the state not InError,
					// is neither stored nor reported.
					if (result.IsNull()) {
						rackStatuses.Add(status.Clone<RackComponentStatus>());
						changedStatusList.Add(status);
					} else if (result.Status != status.Status || result.State != status.State || result.Name != status.Name ||
					           ((int)result.State == (int)RackConfigurationState.InError && string.Compare(result.ErrorString, status.ErrorString) != 0)) {
						Log.AtInfo("Updating component: " + status.Name + " from status: " + result.Status + " to status: " + status.Status + " from state: " +
						           result.State + " to state: " +
						           status.State);
						result.Name = status.Name;
						result.Status = status.Status;
						result.State = status.State;
						result.ErrorString = status.ErrorString;
						changedStatusList.Add(status);
					}
				}
				}
				// The notification task is started after the lock is released, so client callbacks
				// never run while _lock is held.
				if (changedStatusList.Any() && clientEventsCollection.Count() > 0) {
					Task.Factory.StartNew(() => {
						clientEventsCollection.RaiseEvent(c => c.ComponentStatusChanged(changedStatusList));
					}
				);
				}
			} catch (Exception ex) {
				ex.Log("Failed to set statuses");
			}
		}

		public void ResetCompressionSettings() {
			if (clientEventsCollection.Count() > 0) {
				Task.Factory.StartNew(() => {
					clientEventsCollection.RaiseEvent(c => c.CompressionSettingsReset());
				}
			);
			}
		}

		public void SyncServerTime() {
			if (clientEventsCollection.Count() > 0) {
				Task.Factory.StartNew(() => {
					clientEventsCollection.RaiseEvent(c => c.SyncServerTime());
				}
			);
			}
		}

		private string name = string.Empty;

		public void Register() {
			if (clientFactory.IsNotNull()) {
				// Each call adds another client from the factory, so calling it twice registers
				// two.
				clientEventsCollection.AddEvent(clientFactory());
			}
		}

		public void HeartBeat() {
		}
	}
}

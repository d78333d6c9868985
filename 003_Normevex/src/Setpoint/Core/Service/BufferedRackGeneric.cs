/*
 * Connects a buffered rack to an adapter through a set of protocol clients, and reads the rack
 * version, configuration and snapshot data from it. The class also reports the rack's component
 * health. Start hooks the device-setup change event and connects the protocols, and stop unhooks
 * the event and disconnects. Snapshot data is pulled in a loop keyed by SnapshotSequenceNumber,
 * and each protobuf record set is split by record type and handed to ProcessSnapshot. The status
 * method shares ComponentStatus.ErrorString and the deviceRecheck timestamp. It clears translated
 * messages and then re-adds them from license tracker, setup and license data, at most about once
 * a minute.
 */
using Autofac;
using BKVibro.Network.MqttApi;
using Normevex.Core;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Newtonsoft.Json;
using ProtoBuf;
using DeviceType = SetpointConnector.Data.DeviceConfig.DeviceType;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorePreconditions = Normevex.Core.Extensions.PreconditionExtensions;

namespace Setpoint.Core.Service
{
    public class BufferedRackGeneric : BufferedRack
    {
        /// <summary>
        /// Sequence number of the last snapshot consumed, passed back to the adapter to ask for the
        /// next one.
        /// </summary>
        protected ulong SnapshotSequenceNumber;
        private readonly Normevex.Core.Interfaces.HalfDomeProtocols protocols;
        private IPiAdapterClient Client => protocols?.PiAdapterClient;
	    private ILicenseClient LicenseClient => protocols?.LicenseClient;
	    private ISetupClient SetupClient => protocols?.SetupClient;

		private TimeSpan timeout = new TimeSpan(1, 0,0);

        /// <summary>
        /// Time of the last adapter check. Starting one minute in the past lets the first status
        /// call run the check at once.
        /// </summary>
        private DateTime deviceRecheck = DateTime.UtcNow.AddMinutes(-1);

		public BufferedRackGeneric(Guid rackId, Normevex.Core.Interfaces.HalfDomeProtocols protocols, ISetpointRackBuffer setpointRackBuffer,
                                    RackConfigurationState initialState, IPoller rackStatePoller)
			: base(rackId, setpointRackBuffer,
                    initialState, rackStatePoller)
        {
            ComponentStatus.ParentId = rackId;
            this.protocols = protocols;
            // A rack is never built without protocols, though the client properties above still
            // use null-conditional access.
            if (this.protocols.IsNull())
            {
                throw new ArgumentException("No Half Dome protocol available");
            }
        }

        protected override void SetAliasInner(AdapterDeviceRecordView aliasRecord)
        {
			Log.AtInfo("Call to Generic SetAliasInner in BufferedRackGeneric");
            RackAlias = aliasRecord["PIAlias"].ToString();
        }

        protected override string GetRackVersion()
        {
            Log.AtInfo("Call to Generic GetRackVersion in BufferedRackGeneric");
            try
            {
                // Blocks on the async call. Any failure, including a missing client, yields an
                // empty version string.
                return Client.GetHalfDomeVersion().Result.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        protected override string GetRackDisplayName()
        {
            var name = RackName;
            // Falls back to the IP address when no rack name is set.
            return !name.IsNullOrEmpty() ? name : IPAddress;
        }

        protected override IList<EventView> GetEventsInner()
        {
            var events = new List<EventView>();
			Log.AtInfo("Call to Generic GetEventsInner in BufferedRackGeneric");
			return events;
        }

		protected override IList<Record> GetConfigInner()
        {
            IList<Record> rackConfig = new List<Record>();
            try
            {
                // The setup arrives as bytes holding a Fixed32 length-prefixed protobuf list. An
                // empty array or any failure leaves an empty list.
                var res = Client.GetSetup().Result;
                if (res.Length != 0)
                {
                    using (var ms = new System.IO.MemoryStream(res))
                    {
                        rackConfig = Serializer.DeserializeWithLengthPrefix<List<Record>>(ms, PrefixStyle.Fixed32);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Could not get configuration.");
            }
            return rackConfig;
        }

        protected override RackComponentStatus GetRackComponent()
        {
            var rackName = GetRackDisplayName();
            ComponentStatus.Name = rackName.IsNotNull() ? rackName : string.Empty;

            // A stopped or configuring rack reports no error and skips all adapter checks.
            if (ComponentStatus.State == RackConfigurationState.Stopped ||
                ComponentStatus.State == RackConfigurationState.Configuring)
            {
                ComponentStatus.ErrorString = string.Empty;
                return ComponentStatus;
            }

            // Checks run only when more than a minute has passed. For example, 90 seconds since
            // deviceRecheck gives 1.5 and rechecks, while 45 seconds gives 0.75 and keeps the
            // previous messages.
            var adapterRecheck = (DateTime.UtcNow - deviceRecheck).TotalMinutes > 1;

			var notConnectedMsg = "MqttAccessNotAvailable".Translate();
			// Old messages are cleared before being re-added, so repeated checks do not stack the
			// same text.
			if (adapterRecheck)
			{
				CleanMessage(notConnectedMsg);
			}
			if (!protocols.IsConnected() && adapterRecheck)
			{
				ComponentStatus.State = RackConfigurationState.InError;
				deviceRecheck = DateTime.UtcNow;

				ComponentStatus.ErrorString += notConnectedMsg;
			}

			try
			{
				if (LicenseClient.IsConnected() && adapterRecheck)
				{
					deviceRecheck = DateTime.UtcNow;
					var adapterConfigMismatch = "ValidationRackConfigDeviceTypeNameSetpointConnectorInstruction".Translate().FormatWith("RackTimeSetpointConnectorText".Translate());
					CleanMessage(adapterConfigMismatch);

					var configuredWireless = new List<string>();
					if (SetupClient.IsConnected() && adapterRecheck)
					{
						var notRegistered = "MqttWirelessNotRegistered".Translate();
						// Collects the serials of wireless setups that have at least one module
						// with channels. An empty serial is shown as the translated not-registered
						// text in angle brackets.
						configuredWireless = SetupClient.GetSetupList().Result.Select(id => SetupClient.GetSetup(id).Result).Where(
								d => (d != null) && (d.DeviceType == DeviceType.Wireless)).Where(d =>
									(d.Modules.Any(m => m.Channels.Any())))
							.Select(x => x.SerialNumber == string.Empty ? "<" + notRegistered + ">" : x.SerialNumber).ToList();
					}

					var trackerTask = LicenseClient.GetLicenseTrackerData();
					trackerTask.Wait();
					var notCommunicating = "MqttDeviceNotcommunicating".Translate();
					CleanMessage(notCommunicating);
					var notConfigured = "MqttWirelessNotConfigured".Translate();
					CleanMessage(notConfigured);
					var notLicensed = "MqttVcmNotLicensed".Translate();
					CleanMessage(notLicensed);

					// Keeps one tracker entry per wireless serial: the one with the latest contact
					// time.
					var wirelessSensorStatus = trackerTask.Result.Where(x => x.DeviceType == DeviceType.Wireless)
						.GroupBy(x => x.SerialNumber)
						.Select(g => g.OrderByDescending(x => x.TimeOfLastContact).First()).ToList();

					var notConfiguredWireless = wirelessSensorStatus.Where(x => configuredWireless.Contains(x.SerialNumber)).ToList();

					// deviceRecheck was just set to now, so this picks entries still expected to
					// report later that are not in the configured list.
					var notCommunicatingWireless = wirelessSensorStatus.Where(x => (deviceRecheck < x.ExpectedTimeOfNextContact) && !configuredWireless.Contains(x.SerialNumber)).ToList();
						
					if (notCommunicatingWireless.Any())
					{
						ComponentStatus.ErrorString += Environment.NewLine + notConfigured;
					}

					// Entries from the configured set whose expected next contact is already past.
					var communicatingWireless = notConfiguredWireless.Where(x => deviceRecheck > x.ExpectedTimeOfNextContact).Select(x => x.SerialNumber)
						.ToList();

					if (communicatingWireless.Any())
					{
						ComponentStatus.ErrorString += Environment.NewLine + notCommunicating;
					}

					var showVirtualWarning = notCommunicatingWireless.Any() || communicatingWireless.Any();

					var vcms = trackerTask.Result.Where(item => item.DeviceType == DeviceType.VCM).ToList();
					// The license payload is JSON read into LicenseDummy. A null result skips all
					// VCM checks.
					var licenseJson = LicenseClient.JsonSerializer.Deserialize<LicenseDummy>(LicenseClient.GetLicense().Result);

					if (licenseJson != null)
					{
						var notCommunicatingVcm = vcms
							.Where(x => (deviceRecheck < x.ExpectedTimeOfNextContact) && !licenseJson.DeviceSerialNumbers.Contains(x.SerialNumber)).ToList();

						if (notCommunicatingVcm.Any())
						{
							ComponentStatus.ErrorString += Environment.NewLine + notLicensed;
						}

						var communicatingVcm = vcms
							.Where(x => deviceRecheck > x.ExpectedTimeOfNextContact && licenseJson.DeviceSerialNumbers.Contains(x.SerialNumber)).ToList();

						// Licensed serials that have no VCM entry in the tracker data.
						var notConfiguredVcm = licenseJson.DeviceSerialNumbers
							.Where(licensedSerial => !vcms.Select(x => x.SerialNumber).Contains(licensedSerial)).ToList();

						var notCommunicatingIds = new List<string>();

						notCommunicatingIds.AddRange(communicatingVcm.Select(x => x.SerialNumber));
						notCommunicatingIds.AddRange(notConfiguredVcm);

						// The not-communicating line is added only once, even if the wireless
						// checks already added it.
						if (!ComponentStatus.ErrorString.Contains(notCommunicating) && notCommunicatingIds.Any())
						{
							ComponentStatus.ErrorString += Environment.NewLine + notCommunicating;
						}

						showVirtualWarning = showVirtualWarning || notCommunicatingVcm.Any() ||
											 notCommunicatingIds.Any();
					}
					


					if (showVirtualWarning)
					{
						ComponentStatus.ErrorString += Environment.NewLine + adapterConfigMismatch;
					}

					// Trimming drops the leading newline that each appended line carries when
					// nothing came before it.
					ComponentStatus.ErrorString = ComponentStatus.ErrorString.Trim();
				}
			}
			catch (Exception ex)
			{
				// Any failure during the checks replaces the whole error string with the exception
				// message.
				ComponentStatus.ErrorString = ex.Message;
			}
			return ComponentStatus;
		}

		/// <summary>
		/// Removes one translated message from the error string, then deletes any doubled newline
		/// pair and trims. The string is left alone when the message is absent.
		/// </summary>
		private void CleanMessage(string messageLine)
	    {
		    if (ComponentStatus.ErrorString.Contains(messageLine))
		    {
			    ComponentStatus.ErrorString = ComponentStatus.ErrorString.Replace(messageLine,string.Empty);
				ComponentStatus.ErrorString = ComponentStatus.ErrorString.Replace(Environment.NewLine+Environment.NewLine, string.Empty);
				ComponentStatus.ErrorString = ComponentStatus.ErrorString.Trim();
		    }
	    }

		protected override void SetStatusInner(IList<Record> statusRecords)
        {
			Log.AtDebug("Call to Generic SetStatusInner in BufferedRackGeneric");
			SetSnapshot(statusRecords);
        }

        /// <summary>
        /// Returns null when the adapter answers with the same sequence number, meaning nothing
        /// newer is available.
        /// </summary>
        protected PiAdapterSnapshot GetDataFromRack(ulong sequenceNumber)
        {
            var res = Client.GetSnapshot(sequenceNumber);
            var val = res.Result;
            if (val.SequenceNumber == sequenceNumber)
            {
                return null;
            }
            return val;
        }

        protected override void ProcessDataInner()
        {
            bool processed = false;
            var val = GetDataFromRack(SnapshotSequenceNumber);
            // Drains all pending snapshots. Each pass stores the new sequence number and asks for
            // the next, stopping on null, empty bytes or an empty record set.
            while ((val.IsNotNull()) && (val.SnapshotRecords.IsNotNull()) && (val.SnapshotRecords.Length != 0) && !processed)
            {
                RecordSet newRecordSet;
                using (var ms = new System.IO.MemoryStream(val.SnapshotRecords))
                {
                    newRecordSet = Serializer.DeserializeWithLengthPrefix<RecordSet>(ms, PrefixStyle.Fixed32);
                }
                SnapshotSequenceNumber = val.SequenceNumber;
                var recordSet = newRecordSet.Records;
                if (recordSet.Count > 0)
                {
                    // Records are handed on in three batches: fast trends, then waveforms, then
                    // events. Other record types are not forwarded.
                    if (recordSet.OfType<IFastTrend>().Any())
                    {
                        ProcessSnapshot(recordSet.OfType<IFastTrend>().Cast<Record>().ToList());
                    }
                    if (recordSet.OfType<WaveformData>().Any())
                    {
                        ProcessSnapshot(recordSet.OfType<WaveformData>().Cast<Record>().ToList());
                    }
                    if (recordSet.OfType<EventView>().Any())
                    {
                        ProcessSnapshot(recordSet.OfType<EventView>().Cast<Record>().ToList());
                    }
                    val = GetDataFromRack(SnapshotSequenceNumber);
                }
                else
                {
                    processed = true;
                }
            }
        }

	    private void SetpointConnectorDeviceChanged(object sender, EventArgs e)
	    {
		    // Marks the rack for reconfiguration and moves it back to Created so setup runs again.
		    NeedsConfiguration = true;
			Log.AtInfo($"{GetRackDisplayName()} New Configuration (new interface)-- restart generic buffered rack");
			SetState(RackConfigurationState.Created, "");
		}

		protected override void StartInner()
        {
			Log.AtInfo(GetRackDisplayName(), $"Adapter Generic Buffered Rack <{IPAddress}> starting");
			if (protocols.IsNotNull() && protocols.PiAdapterClient.IsNotNull())
			{
				protocols.PiAdapterClient.VirtualDeviceSetupChanged += SetpointConnectorDeviceChanged;
			}
			// Puts the last check 30 seconds back, so the first adapter check comes about 30
			// seconds after start.
			deviceRecheck = DateTime.UtcNow.AddSeconds(-30);
			protocols.Connect();
		}

        protected override void StopInner()
        {
            try
            {
	            Log.AtInfo(GetRackDisplayName(), $"Adapter Generic Buffered Rack <{IPAddress}> stopping");
				if (protocols.IsNotNull() && protocols.PiAdapterClient.IsNotNull())
				{
					// Unhooking stops setup changes from moving a stopped rack back to Created.
					protocols.PiAdapterClient.VirtualDeviceSetupChanged -= SetpointConnectorDeviceChanged;
				}

				protocols.Disconnect();
			}
            catch (Exception ex)
            {
                ex.Log(GetRackDisplayName(), "Failed to stop Buffered Generic Rack");
            }
        }

        /// <summary>
        /// Minimal data contract used only to read the licensed device serial list from the license
        /// JSON.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        class LicenseDummy
        {
	        [System.Runtime.Serialization.DataMember]
	        public List<string> DeviceSerialNumbers { get; set; }
        }
    }
}

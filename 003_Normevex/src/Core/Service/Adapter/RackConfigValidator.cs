/*
 * Checks each configured VC8000 rack record by contacting the rack over WCF, then reports address,
 * connection, remote-data and name-uniqueness results as ValidationStatus items through a callback
 * supplied by the caller. GetRackConfig opens a net.tcp duplex channel to the rack and decodes the
 * configuration stream it returns. GetCanConnectResult and GetRackConfigForValidation wrap
 * GetRackConfig so that the newer SetpointRack endpoint is tried first and the older Rack endpoint
 * is used as a fallback. GetSetpointConnectorConfig instead fetches configuration over MQTT
 * through the static piAdapterClient field, which CreatePiAdapterClient replaces before each
 * fetch. GetRackGroupingLabel builds the component name under which each record's results are
 * grouped.
 */
using BKVibro.Common.Interfaces;
using BKVibro.Network.Clients.Mqtt;
using BKVibro.Network.MqttApi;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using ProtoBuf;
using Setpoint.Core.Service.SetpointConnector;
using SetpointConnector.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace Normevex.Core.Service.Adapter
{
	public class RackConfigValidator : IValidate
	{
		public string Id { get; } = StringExtensions.Translate("Gen_Rack");

		/// <summary>
		/// Shared by all callers and reassigned by CreatePiAdapterClient at the start of every
		/// GetSetpointConnectorConfig call.
		/// </summary>
		private static PiAdapterClient piAdapterClient;

		/// <summary>
		/// Only VC8000 device records are checked here; other adapter device types and non-adapter
		/// records are ignored.
		/// </summary>
		private static IList<AdapterDeviceRecordView> GetRecordsToValidate(IList<Record> recordList)
		{
			return recordList.OfType<AdapterDeviceRecordView>().Where(rec => rec.Device.DeviceTypeEnum == DeviceType.Vc8000).ToList();
		}

		public int GetValidationCount(IList<Record> recordList)
		{
			var recordsToValidate = GetRecordsToValidate(recordList);
			if (recordsToValidate.Count <= 0)
			{
				return 0;
			}

			// The count is one more than the number of racks, so 3 VC8000 records report 4; with
			// no racks it is 0, not 1.
			return recordsToValidate.Count + 1;
		}

		public void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken)
		{
			var recordsToValidate = GetRecordsToValidate(recordList);
			// Aliases and database names are collected from all checked records before the loop,
			// so each record's names are compared against the whole set.
			IList<string> currentAfNames = AdapterService.GetAllAttributeNames(recordsToValidate, "PIAlias");
			IList<string> currentXcDatabaseNames = AdapterService.GetAllAttributeNames(recordsToValidate, "XCFileDatabaseName");

			// Each record is reported separately through setValidationFunc; an exception for one
			// record produces a single Fail item for it, and the loop moves on to the next record.
			foreach (var rec in recordsToValidate)
			{
				string componentName = GetRackGroupingLabel(rec);
				try
				{
					// Cancellation is checked once per record; returning here drops the remaining
					// records without reporting anything for them.
					if (cancelToken.IsCancellationRequested) return;

					var validationItems = new List<ValidationStatus>();
					var rackName = string.Empty;
					var canConnect = false;

					var ipAddress = rec["DeviceIPAddress"].ToString();
					var enableRemote = Convert.ToBoolean(rec["IsRemoteDataSupported"]);
					var activeAfSharing = Convert.ToBoolean(rec["AFActive"]);
					var activeXcSharing = Convert.ToBoolean(rec["XCFileActive"]);

					// The connection probe runs only when an address is present and sets
					// canConnect and rackName through ref; with no address, canConnect stays false
					// and every check inside the canConnect block below is skipped.
					if (ipAddress.IsNotNullOrEmpty())
					{
						validationItems.Append(GetCanConnectResult(rec, componentName, ref rackName, ref canConnect));
					}

					// The address format is checked whether or not the connection succeeded.
					if (!ipAddress.IsValidIpAddress())
					{
						validationItems.Append(new ValidationStatus
						{
							Id = Guid.NewGuid(),
							AssociatedRecordId = rec.Id,
							ComponentName = componentName,
							ValidationResult = ValidationResultType.Fail,
							ValidationText = StringExtensions.Translate("InvalidIPAddress")
						});
					}

					// The remote-data check and both name checks run only after the rack has
					// returned a configuration.
					if (canConnect)
					{
						// When IsRemoteDataSupported is false the result is a Warning, not a Fail.
						validationItems.Append(new ValidationStatus
						{
							Id = Guid.NewGuid(),
							AssociatedRecordId = rec.Id,
							ComponentName = componentName,
							ValidationResult = enableRemote ? ValidationResultType.Pass : ValidationResultType.Warning,
							ValidationText = StringExtensions.Translate("HDAccessValidated")
						});

						var afPiaName = rec["PIAlias"].ToString();
						var xcDatabaseName = rec["XCFileDatabaseName"].ToString();

						// A duplicate name is a Fail only while that kind of sharing is active.
						// Otherwise it is reported as a Warning. A unique name passes.
						var continueAfValidation = AdapterService.IsDuplicateName(afPiaName, currentAfNames);
						var continueXcValidation = AdapterService.IsDuplicateName(xcDatabaseName, currentXcDatabaseNames);

						validationItems.Add(new ValidationStatus
						{
							Id = Guid.NewGuid(),
							AssociatedRecordId = rec.Id,
							ComponentName = componentName,
							ValidationResult = !continueAfValidation ? ValidationResultType.Pass : activeAfSharing ? ValidationResultType.Fail : ValidationResultType.Warning,
							ValidationText = string.Format(StringExtensions.Translate("ValidationRackDuplicateNameAf"), afPiaName)
						});
						// An empty XC database name while XC sharing is active is a Fail on its
						// own and takes the place of the duplicate-name check for this record.
						if (String.IsNullOrEmpty(xcDatabaseName) & activeXcSharing)
						{
							validationItems.Add(new ValidationStatus
							{
								Id = Guid.NewGuid(),
								AssociatedRecordId = rec.Id,
								ComponentName = componentName,
								ValidationResult = ValidationResultType.Fail,
								ValidationText = string.Format(StringExtensions.Translate("ValidationRackXcDatabaseSet"))
							});
						}
						else
						{
							validationItems.Add(new ValidationStatus
							{
								Id = Guid.NewGuid(),
								AssociatedRecordId = rec.Id,
								ComponentName = componentName,
								ValidationResult = !continueXcValidation ? ValidationResultType.Pass : activeXcSharing ? ValidationResultType.Fail : ValidationResultType.Warning,
								ValidationText = string.Format(StringExtensions.Translate("ValidationRackDuplicateNameXc"), xcDatabaseName)
							});
						}
					}

					// All items gathered for the record are delivered in a single callback call.
					setValidationFunc(validationItems);
				}
				catch (Exception ex)
				{
					ex.Log($"Failed to validate rack config: {rec.Id}");

					// Any exception for the record replaces its items with one Fail item that
					// carries the exception message.
					setValidationFunc(
						new List<ValidationStatus>
						{
						new ValidationStatus
						{
							Id = Guid.NewGuid(),
							AssociatedRecordId = rec.Id,
							ComponentName = componentName,
							ValidationResult = ValidationResultType.Fail,
							ValidationText = $"Validation Exception: {ex.Message}"
						}
						});
				}
			}
		}

		/// <summary>
		/// Builds the label used as the component name: the translated device type, then in
		/// brackets the IP with all spaces removed, the XCFileDatabaseName value (held in
		/// afPiaName) and the PIAlias value (held in xcName).
		/// </summary>
		public static string GetRackGroupingLabel(AdapterDeviceRecordView recordToValidate)
		{
			string ipAddress = recordToValidate["DeviceIPAddress"].ToString().Replace(" ", "");
			string afPiaName = recordToValidate["XCFileDatabaseName"].ToString();
			string xcName = recordToValidate["PIAlias"].ToString();
			string ipDbNames = $"{ipAddress} {afPiaName} {xcName}";

			string deviceTypeName;
			string setpointConnectorSignalLabelName = string.Empty;
			switch (recordToValidate.Device.DeviceTypeEnum)
			{
				case DeviceType.Vc8000:
					deviceTypeName = StringExtensions.Translate("ValidationRackConfigDeviceTypeNameVc8000");
					break;
				// Only SetpointConnector labels get a trailing instruction text in parentheses.
				case DeviceType.SetpointConnector:
					deviceTypeName = StringExtensions.Translate("ValidationRackConfigDeviceTypeNameSetpointConnector");
					var instruction = StringExtensions.Translate("ValidationRackConfigDeviceTypeNameSetpointConnectorInstruction").FormatWith(StringExtensions.Translate("RackTimeSetpointConnectorText"));
					setpointConnectorSignalLabelName = $" ({instruction})";
					break;
				case DeviceType.DataDiode:
					deviceTypeName = StringExtensions.Translate("ValidationRackConfigDeviceTypeNameDataDiode");
					break;
				// Unlike the other device-type names, this fallback text is not translated.
				default:
					deviceTypeName = "Unknown Device";
					break;
			}

			return $"{deviceTypeName} [{ipDbNames.Trim()}]{setpointConnectorSignalLabelName}";
		}

		/// <summary>
		/// Get validation results for whether the rack can be contacted or not
		/// </summary>
		private static IList<ValidationStatus> GetCanConnectResult(AdapterDeviceRecordView deviceConfig, string componentName, ref string rackName, ref bool connected)
		{
			// Returns one item for reachability and, when the rack is reachable, a second item
			// saying which interface answered; the caller's rackName and connected values are
			// overwritten through ref.
			var validationItems = new List<ValidationStatus>();
			connected = false;
			bool connectedWithNewInterface = false;

			try
			{
				IList<Record> rackConfig;
				// The SetpointRack endpoint is tried first, and any exception from it leads to one
				// attempt on the Rack endpoint; a failure there falls through to the outer catch
				// with connected still false.
				try
				{
					rackConfig = GetRackConfig(deviceConfig, true);
					connectedWithNewInterface = true;
				}
				catch (Exception ex)
				{
					ex.Log("Failed to get validation config with new interface, trying old interface");

					rackConfig = GetRackConfig(deviceConfig, false);
				}

				// rackName keeps its incoming value when the configuration contains no
				// SystemRecord.
				var systemRecord = rackConfig.OfType<SystemRecord>().FirstOrDefault();
				if (systemRecord.IsNotNull())
				{
					rackName = systemRecord.RackName;
				}

				// Reached only when one of the two interfaces returned a configuration.
				connected = true;
			}
			catch (Exception ex)
			{
				ex.Log("Failed to connect to rack");
			}

			var ipAddress = deviceConfig["DeviceIPAddress"].ToString();
			var port = Convert.ToInt32(deviceConfig["DevicePort"]);

			validationItems.Add(new ValidationStatus
			{
				Id = Guid.NewGuid(),
				AssociatedRecordId = deviceConfig.Id,
				ComponentName = componentName,
				ValidationResult = connected ? ValidationResultType.Pass : ValidationResultType.Fail,
				ValidationText = string.Format(StringExtensions.Translate("ValidationRackConnected"), ipAddress.Replace(" ", ""), port, rackName)
			});

			if (connected)
			{
				// A connection made through the older Rack interface is a Warning, not a Fail.
				validationItems.Add(new ValidationStatus
				{
					Id = Guid.NewGuid(),
					AssociatedRecordId = deviceConfig.Id,
					ComponentName = componentName,
					ValidationResult = connectedWithNewInterface ? ValidationResultType.Pass : ValidationResultType.Warning,
					ValidationText = string.Format(StringExtensions.Translate("ValidationRackConnectedWithNewInterface"), ipAddress.Replace(" ", ""), port, rackName)
				});
			}

			return validationItems;
		}

		/// <summary>
		/// Uses the same new-then-old fallback as GetCanConnectResult, but a failure on the old
		/// interface propagates to the caller instead of being logged.
		/// </summary>
		public static IList<Record> GetRackConfigForValidation(AdapterDeviceRecordView deviceConfig)
		{
			try
			{
				//try to connect with the new interface
				return GetRackConfig(deviceConfig, true);
			}
			catch (Exception ex)
			{
				ex.Log("Failed to get validation config with new interface, trying old interface");

				//try the old interface if we fail to connect
				return GetRackConfig(deviceConfig, false);
			}
		}

		public static IList<Record> GetRackConfig(AdapterDeviceRecordView deviceConfig, bool isNewInterface)
		{
			var poller = new Poller(5000, "Heartbeat");

			// The binding settings come from the entry named tcpBinding in the application's
			// configuration file.
			var tcpBinding = new NetTcpBinding("tcpBinding");
			var ipAddress = deviceConfig["DeviceIPAddress"].ToString().Replace(" ", "").Trim();
			var port = Convert.ToInt32(deviceConfig["DevicePort"]);

			Stream rackConfigStream;

			if (isNewInterface)
			{
				// The two interfaces differ in endpoint path, service contract and callback
				// object; both return the configuration as a stream.
				var rackEvent = new SetpointRackEvents();
				var endpointAddress = new EndpointAddress(string.Format("net.tcp://{0}:{1}/SetpointRack", ipAddress, port));

				var rackProxy = new ChannelWrapper<ISetpointRack>(new DuplexChannelFactory<ISetpointRack>(new InstanceContext(rackEvent), tcpBinding, endpointAddress), rackEvent, poller);
				rackConfigStream = rackProxy.Get().GetConfig();
			}
			else
			{
				var rackEvent = new RackServiceEvents(Guid.NewGuid());
				var endpointAddress = new EndpointAddress(string.Format("net.tcp://{0}:{1}/Rack", ipAddress, port));

				var rackProxy = new ChannelWrapper<IRack>(new DuplexChannelFactory<IRack>(new InstanceContext(rackEvent), tcpBinding, endpointAddress), rackEvent, poller);
				rackConfigStream = rackProxy.Get().GetConfig();
			}

			// The decoded record list is passed to BufferedRack.CleanseConfigRecords before it is
			// returned.
			var retVal = rackConfigStream.ToObjects();
			BufferedRack.CleanseConfigRecords(retVal);

			return retVal;
		}
		/// <summary>
		/// Fetches SetpointConnector configuration over MQTT instead of WCF. A fresh client is
		/// built for the device address, and then up to five attempts request the setup bytes; an
		/// attempt that throws or returns an empty array uses up one try. The first non-empty
		/// result is decoded as a protobuf List&lt;Record&gt; with a Fixed32 length prefix. If all
		/// five attempts fail, the method returns an empty list, not null.
		/// </summary>
		public static IList<Record> GetSetpointConnectorConfig(AdapterDeviceRecordView deviceConfig)
		{
			CreatePiAdapterClient(deviceConfig["DeviceIPAddress"].ToString().Replace(" ", "").Trim());

			// Ask the broker to give us the latest config as a byte string:
			List<Record> retVal = new();

			if (piAdapterClient.IsConnected())
			{
				piAdapterClient.NetworkClient.Connect();
			}

			int counter = 0;
			while (counter < 5)
            {
				try
				{
					counter += 1;
					// .Result blocks this thread until the request completes; a failure comes out
					// as an exception, which the catch below logs before the next attempt.
					var configByteArray = piAdapterClient.GetSetup().Result;
					if (configByteArray.Length > 0)
					{
						using (MemoryStream memoryStream = new MemoryStream(configByteArray))
						{
							retVal = Serializer.DeserializeWithLengthPrefix<List<Record>>(memoryStream, PrefixStyle.Fixed32);
							Log.AtInfo($"Getting config via MQTT successfully: {counter}");
							break;
						};
					}
				}
				catch (Exception ex)
				{
					ex.Log("Failed to get config via MQTT");
				}
			}

			return retVal;
		}

		/// <summary>
		/// Replaces the shared piAdapterClient, points its MQTT connection at the given host and
		/// blocks until Start has finished; ConfigurationBuilder must be filled in before Start is
		/// called.
		/// </summary>
		private static void CreatePiAdapterClient(string ipAddress)
		{
			//set up the client and connection to the broker:
			var networkClient = new MqttNetworkClientWrapper();
			var jsonSz = new SetpointConnector.Data.JsonSerializer();
			piAdapterClient = new PiAdapterClient(jsonSz, networkClient);

			var configurationProvider = new ConfigurationProvider
			{
				File = new FileSurrogate(),
				JsonSerializer = jsonSz,
			};
			// Broker settings are read from this provider; keys it does not hold fall back to the
			// defaults passed to GetValue, such as port 8883 and a timeout of 10000 ms.
			configurationProvider.Load("", "");

			var mqttPort = configurationProvider.GetValue("MqttBroker.Port",8883);
			var timeoutMs = configurationProvider.GetValue("MqttBroker.Timeout", 10000);

			var username = configurationProvider.GetValue("MqttBroker.Username", "SetpointConnector");
			var password = configurationProvider.GetValue("MqttBroker.Password", "<mqtt-broker-password>");

			// The connection uses TLS together with username and password credentials.
			piAdapterClient.NetworkClient.ConfigurationBuilder
				.WithHost(ipAddress)
				.WithPort(mqttPort)
				.WithTimeout(timeoutMs)
				.WithCredentials(username, password)
				.WithTls();
			
			// Wait() blocks until the client has started; a failure during startup is rethrown
			// here wrapped in an AggregateException.
			piAdapterClient.Start().Wait();
		}
	}
}

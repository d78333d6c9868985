/*
 * Checks Setpoint Connector device records from an adapter record list and reports a list of
 * ValidationStatus entries for each device through a callback. Validate filters the records,
 * collects the PIAlias values of all of them once, then for each device checks the IP address,
 * creates protocol clients from the first device factory and polls the PI adapter client. Only
 * when that client connects does it query the license client (VCM3 serials against the license)
 * and the setup client (configured wireless box serials against tracker data). A device that
 * passes the IP checks ends with an AF duplicate-name check, and its statuses go to
 * setValidationFunc before the next device starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using BKVibro.Network.Clients.Mqtt;
using BKVibro.Network.MqttApi;
using Normevex.Core;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;

                namespace Setpoint.Core.Service.Adapter
{
                /// <summary>
                /// Validator registered through IValidate; GetValidationCount and Validate share
                /// one record filter, so the count matches the number of devices Validate walks.
                /// </summary>
                public class GenericRackConfigValidator : IValidate
{
                    /// <summary>
                    /// Only the first factory in this sequence is ever used; an empty sequence
                    /// makes First() throw inside Validate's per-device try, which turns into a
                    /// Fail status carrying the exception message.
                    /// </summary>
                    private readonly IEnumerable<IDeviceFactory> deviceFactories;

                    public GenericRackConfigValidator(IEnumerable<IDeviceFactory> deviceFactories)
{
                        this.deviceFactories = deviceFactories;
}

                    /// <summary>
                    /// Deserialization target for the license JSON returned by the license client;
                    /// only the licensed device serial list is read from it.
                    /// </summary>
                    [DataContract]
                    private class LicenseDummy
{
                        [DataMember]
                        public List<string> DeviceSerialNumbers { get; set; } = new List<string>();
}

                    /// <summary>
                    /// Keeps only AdapterDeviceRecordView records whose device type is
                    /// SetpointConnector; any other record types in the list are ignored by both
                    /// the count and the validation.
                    /// </summary>
                    private static IList<AdapterDeviceRecordView> GetRecordsToValidate(IList<Record> recordList)
{
                        return recordList
                            .OfType<AdapterDeviceRecordView>()
                            .Where(rec => rec.Device.DeviceTypeEnum == DeviceType.SetpointConnector)
                            .ToList();
}

                    /// <summary>
                    /// Label under which this validator is identified.
                    /// </summary>
                    public string Id => "Setpoint Connector";

                    /// <summary>
                    /// Uses the same filter as Validate, so a list with no Setpoint Connector
                    /// records gives 0.
                    /// </summary>
                    public int GetValidationCount(IList<Record> recordList)
{
                        return GetRecordsToValidate(recordList).Count;
}

                    /// <summary>
                    /// Works through the devices one after another and blocks on each network wait,
                    /// so the total time grows with the device count. Each device's statuses are
                    /// handed to setValidationFunc as soon as that device is done, so callers see
                    /// progress per device rather than one final batch.
                    /// </summary>
                    public void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, System.Threading.CancellationTokenSource cancelToken)
{
                        IList<AdapterDeviceRecordView> devices = GetRecordsToValidate(recordList);
                        // Gathered across all selected devices before the loop, so each device's
                        // PIAlias is later compared against the whole set and not only against the
                        // devices checked before it.
                        IList<string> allRackNamesAf = AdapterService.GetAllAttributeNames(devices, "PIAlias");
                        IList<string> allRackNamesXc = AdapterService.GetAllAttributeNames(devices, "XCFileDatabaseName");
                        foreach (AdapterDeviceRecordView device in devices)
{
                            List<ValidationStatus> validationStatuses = new List<ValidationStatus>();
                            // The raw IP text doubles as the component name for the early failure
                            // statuses, because the connector description used later is not known
                            // until the PI adapter client has been polled.
                            var ipAddress = device["DeviceIPAddress"].ToString();
                            var componentName = ipAddress;
                            try
{
                                // An empty or malformed address skips all connection work: the
                                // device gets one Fail status, it is reported at once, and the
                                // loop continues with the next device.
                                if (ipAddress.IsNullOrEmpty() || !ipAddress.IsValidIpAddress())
{
                                    validationStatuses.Append(new ValidationStatus
{
                                        Id = Guid.NewGuid(),
                                        AssociatedRecordId = device.Id,
                                        ComponentName = componentName,
                                        ValidationResult = ValidationResultType.Fail,
                                        ValidationText = "MqttIpAvailable".Translate()
                                    });
                                    setValidationFunc.Invoke(validationStatuses);
                                    continue;
}

                                // FormatIpAddress can throw even after the validity check; that
                                // failure is logged and reported with the same Fail status as an
                                // invalid address.
                                try
{
                                    ipAddress = ipAddress.FormatIpAddress();
}
                                catch (Exception ex)
{
                                    validationStatuses.Append(new ValidationStatus
{
                                        Id = Guid.NewGuid(),
                                        AssociatedRecordId = device.Id,
                                        ComponentName = componentName,
                                        ValidationResult = ValidationResultType.Fail,
                                        ValidationText = "MqttIpAvailable".Translate()
                                    });
                                    setValidationFunc.Invoke(validationStatuses);
                                    Log.AtError(ex.Message, ex.StackTrace);
                                    continue;
}

                                // A new protocols instance is created for each device with a fresh
                                // Guid and the formatted address; it is disconnected and disposed
                                // after the device's statuses have been reported.
                                var protocols = deviceFactories.First().CreateHalfDome(Guid.NewGuid(), ipAddress);
                                // Besides the status, this call yields the component name used by
                                // all later statuses of the device and the connection flag that
                                // gates the license and setup checks.
                                var piAdapterClientStatus = GetPiAdapterServiceAvailable(protocols, device.Id, ipAddress, out string connectorVersion, out bool connected);
                                validationStatuses.Append(new ValidationStatus
{
                                    Id = Guid.NewGuid(),
                                    AssociatedRecordId = device.Id,
                                    ComponentName = connectorVersion,
                                    ValidationResult = ValidationResultType.Pass,
                                    ValidationText = "MqttIpAvailable".Translate()
                                });
                                validationStatuses.Append(piAdapterClientStatus);

                                // License and setup queries need the MQTT connection, so a device
                                // whose PI adapter client never connected gets no license or
                                // wireless statuses, only the access failure and the AF check.
                                if (connected)
{
                                    validationStatuses.Append(GetLicenseServiceAvailable(protocols, device.Id, connectorVersion));
}

                                // The AF duplicate check runs whether or not the connection
                                // succeeded, since it reads only record attributes.
                                validationStatuses.Append(GetAFAndXCValidation(device, allRackNamesAf, allRackNamesXc, connectorVersion));

                                setValidationFunc.Invoke(validationStatuses);
                                protocols.Disconnect();
                                protocols.Dispose();

}
                            catch (Exception ex)
{
                                // Any exception from the per-device steps, such as a failing
                                // factory, a network call or an attribute conversion, becomes one
                                // Fail status whose text is the exception message, and the loop
                                // goes on with the next device.
                                validationStatuses.Append(new ValidationStatus
{
                                    Id = Guid.NewGuid(),
                                    AssociatedRecordId = device.Id,
                                    ComponentName = componentName,
                                    ValidationResult = ValidationResultType.Fail,
                                    ValidationText = ex.Message
                                });
                                setValidationFunc.Invoke(validationStatuses);
}
}
}

                    /// <summary>
                    /// Returns a single-entry list. A connected client gives an NA status whose
                    /// component name describes the connector with its IP; a client that is still
                    /// disconnected gives a Fail status whose component name is the translated
                    /// access text.
                    /// </summary>
                    private static IEnumerable<ValidationStatus> GetPiAdapterServiceAvailable(HalfDomeProtocols protocols, Guid deviceId, string ip, out string connectorVersion, out bool connected)
{
                        List<ValidationStatus> statusList = new List<ValidationStatus>();

                        // Polls up to 30 times with a 100 ms wait between polls, so an unreachable
                        // device holds up validation for about 3 seconds before it is reported as
                        // failed.
                        int tries = 30;
                        while (!protocols.PiAdapterClient.IsConnected() && tries-- > 0)
{
                            Task.Delay(100).Wait();
}

                        // Read once more after the loop because the loop can also end by running
                        // out of tries; this final reading decides the result.
                        connected = protocols.PiAdapterClient.IsConnected();
                        if (connected)
{
                            string type = "ValidationRackConfigDeviceTypeNameSetpointConnector".Translate();
                            string typeInstructions = "ValidationRackConfigDeviceTypeNameSetpointConnectorInstruction".Translate().FormatWith("RackTimeSetpointConnectorText".Translate());
                            connectorVersion = type + " [" + ip + "] (" + typeInstructions + ")";
}
                        else
{
                            connectorVersion = "MqttAccessAvailable".Translate();
}

                        statusList.Add(new ValidationStatus
{
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = deviceId,
                            ComponentName = connectorVersion,
                            ValidationResult = connected ? ValidationResultType.NA : ValidationResultType.Fail,
                            ValidationText = "MqttAccessAvailable".Translate()
                        });

                        return statusList;
}

                    /// <summary>
                    /// Compares the serials configured on wireless boxes with the latest tracker
                    /// entry per serial and builds up to four statuses: overdue configured devices
                    /// fail, empty configured serials give NA, configured devices that are on time
                    /// pass, and recently seen devices that are not configured fail.
                    /// </summary>
                    private IEnumerable<ValidationStatus> GetWirelessDevicesStatuses(IList<string> configuredSerials, IList<LicenseTrackerData> wirelessTrackerData, string componentName, Guid deviceId)
{
                        Log.AtInfo("configured serials " + string.Join("; ", configuredSerials));

                        // Formats tracker entries one per line for the info log only; it has no
                        // effect on the statuses.
                        Func<IEnumerable<LicenseTrackerData>, string> trackerInfo = sequence =>
                            string.Join(
                                Environment.NewLine,
                                sequence.Select(x => $"serial number {x.SerialNumber}, IP {x.Ip}, last contact {x.TimeOfLastContact}, expected next contact {x.ExpectedTimeOfNextContact}"));

                        Log.AtInfo("wireless tracker data " + trackerInfo(wirelessTrackerData));

                        var validationStatuses = new List<ValidationStatus>();
                        string deviceType = "MqttLicenseDeviceTypeBkvCollect".Translate();
                        DateTime utcNow = DateTime.UtcNow;

                        Log.AtInfo($"UTC now is {utcNow}");

                        // Tracker entries whose serial appears among the configured serials;
                        // configured serials with no tracker entry at all fall into neither the
                        // overdue nor the connected group.
                        List<LicenseTrackerData> configuredAndSeenDevices = wirelessTrackerData.Where(x => configuredSerials.Contains(x.SerialNumber)).ToList();

                        Log.AtInfo("configured devices " + trackerInfo(configuredAndSeenDevices));

                        // A configured device counts as not seen once the current UTC time is past
                        // its expected next contact; for example, an expected contact at 10:00
                        // checked at 10:01 lands here.
                        List<string> configuredButNotSeenSince = configuredAndSeenDevices
                            .Where(x => utcNow > x.ExpectedTimeOfNextContact && !string.IsNullOrEmpty(x.SerialNumber))
                            .Select(x => x.SerialNumber)
                            .ToList();

                        Log.AtInfo("configured devices not seen recently " + string.Join("; ", configuredButNotSeenSince));

                        if (configuredButNotSeenSince.Any())
{
                            string names = Trim40(string.Join(", ", configuredButNotSeenSince));
                            validationStatuses.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.Fail,
                                ValidationText = "MqttLicenseDeviceSerialNotConnected".Translate().FormatWith(deviceType, names)
                            });
}

                        // An empty or null serial in the configured list stands for a measuring
                        // point without a registered sensor; however many there are, they produce
                        // one NA status.
                        List<string> notConfigured = configuredSerials.Where(string.IsNullOrEmpty).ToList();
                        Log.AtInfo($"measuring points with no registered sensors {notConfigured.Count}");

                        if (notConfigured.Any())
{
                            validationStatuses.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.NA,
                                ValidationText = "MqttWirelessSensorNotRegistered".Translate()
                            });
}

                        // The exact complement of the overdue filter over the same entries, apart
                        // from the empty-serial exclusion, so every configured and seen device
                        // with a serial lands in exactly one of the two groups.
                        List<LicenseTrackerData> configuredAndConnectedDevices = configuredAndSeenDevices.Where(x => utcNow <= x.ExpectedTimeOfNextContact).ToList();
                        Log.AtInfo("configured and connected devices " + trackerInfo(configuredAndConnectedDevices));

                        if (configuredAndConnectedDevices.Any())
{
                            string names = Trim40(string.Join(", ", configuredAndConnectedDevices.Select(x => x.SerialNumber)));
                            validationStatuses.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.Pass,
                                ValidationText = "MqttLicenseDeviceSerialConnected".Translate().FormatWith(deviceType, names)
                            });
}

                        // Unconfigured devices are only reported if their last contact lies within
                        // 30 minutes of now; one last seen 20 minutes ago is listed, one seen 40
                        // minutes ago is not.
                        var gracePeriod = TimeSpan.FromMinutes(30);
                        List<LicenseTrackerData> unknownDevices = wirelessTrackerData.Where(x => (utcNow - x.TimeOfLastContact) <= gracePeriod && !configuredSerials.Contains(x.SerialNumber)).ToList();
                        Log.AtInfo("unknown devices " + trackerInfo(unknownDevices));

                        if (unknownDevices.Any())
{
                            string names = Trim40(string.Join(", ", unknownDevices.Select(x => x.SerialNumber)));
                            validationStatuses.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.Fail,
                                ValidationText = "MqttLicenseDeviceNotConfigured".Translate().FormatWith(deviceType, names)
                            });
}

                        return validationStatuses;
}

                    /// <summary>
                    /// Keeps serial lists short in status texts: text of 40 characters or fewer is
                    /// returned unchanged, longer text is cut to its first 40 characters and passed
                    /// through AppendAfter with "...".
                    /// </summary>
                    private static string Trim40(string text)
{
                        return text.Length > 40 ? text.Substring(0, 40).AppendAfter("...") : text;
}

                    /// <summary>
                    /// Compares VCM3 tracker entries with the license serial list and produces a
                    /// Fail status for licensed serials that are missing or overdue, a Pass status
                    /// for licensed ones that are on time, and an NA status for overdue serials
                    /// that are not in the license.
                    /// </summary>
                    private IEnumerable<ValidationStatus> GetVcm3DevicesStatuses([CanBeNull] LicenseDummy license, IList<LicenseTrackerData> vcm3TrackerData, string componentName, Guid deviceId)
{
                        var ret = new List<ValidationStatus>();
                        var deviceType = "MqttLicenseDeviceTypeVcm3".Translate();
                        var utcNow = DateTime.UtcNow;

                        // When no license object is present, the device gets a single NA status
                        // and no per-serial comparison is done.
                        if (license == null)
{
                            ret.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.NA,
                                ValidationText = "MqttLicenseNotAvailable".Translate()
                            });
                            return ret;
}

                        // Intersect yields each serial only once, even when it occurs several
                        // times in the tracker data or in the license.
                        var connectedAndLicensedSerials = vcm3TrackerData.Select(x => x.SerialNumber).Intersect(license.DeviceSerialNumbers).ToList();
                        var connectedAndLicensedDevices = vcm3TrackerData.Where(x => connectedAndLicensedSerials.Contains(x.SerialNumber)).ToList();

                        // Licensed serials with no tracker entry at all, meaning the device has
                        // never reported.
                        List<string> licensedAndNotConnected = license.DeviceSerialNumbers.Where(x => !connectedAndLicensedSerials.Contains(x)).ToList();
                        List<LicenseTrackerData> licensedAndNotSeenSince = connectedAndLicensedDevices
                            .Where(x => utcNow > x.ExpectedTimeOfNextContact)
                            .ToList();
                        // A serial can be in only one of the two joined groups, because the first
                        // excludes every serial in connectedAndLicensedSerials and the second
                        // holds only such serials.
                        List<string> licensedAndNotConnectedOrNotSeen = licensedAndNotConnected.Append(licensedAndNotSeenSince.Select(x => x.SerialNumber));

                        if (licensedAndNotConnectedOrNotSeen.Any())
{
                            string names = Trim40(string.Join(", ", licensedAndNotConnectedOrNotSeen));
                            ret.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.Fail,
                                ValidationText = "MqttLicenseDeviceSerialNotConnected".Translate().FormatWith(deviceType, names)
                            });
}

                        // Licensed devices that are tracked and not overdue; an entry is dropped
                        // here only when that same entry is in the overdue list.
                        List<LicenseTrackerData> connectedAndLicensedDevicesToShow = connectedAndLicensedDevices.Where(x => !licensedAndNotSeenSince.Contains(x)).ToList();

                        if (connectedAndLicensedDevicesToShow.Any())
{
                            string names = Trim40(string.Join(", ", connectedAndLicensedDevicesToShow.Select(x => x.SerialNumber)));
                            ret.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.Pass,
                                ValidationText = "MqttLicenseDeviceSerialConnected".Translate().FormatWith(deviceType, names)
                            });
}

                        // Selects tracker entries whose serial is not in the license and whose
                        // expected next contact time has passed; they are reported as NA, not as
                        // failures.
                        List<LicenseTrackerData> unlicensedAndConnectedDevices = vcm3TrackerData.Where(x => !license.DeviceSerialNumbers.Contains(x.SerialNumber) && utcNow > x.ExpectedTimeOfNextContact).ToList();

                        if (unlicensedAndConnectedDevices.Any())
{
                            string names = Trim40(string.Join(", ", unlicensedAndConnectedDevices.Select(x => x.SerialNumber)));

                            ret.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.NA,
                                ValidationText = "MqttLicenseDeviceNotLicensed".Translate().FormatWith(deviceType, names)
                            });
}

                        return ret;
}

                    /// <summary>
                    /// Waits for the license client, checks VCM3 devices against the license, then
                    /// waits for the setup client and checks wireless box devices; if either client
                    /// stays disconnected, a Fail status is added and the method returns with
                    /// whatever it has gathered so far.
                    /// </summary>
                    private IEnumerable<ValidationStatus> GetLicenseServiceAvailable(HalfDomeProtocols protocols, Guid deviceId, string componentName)
{
                        List<ValidationStatus> statusList = new List<ValidationStatus>();

                        ISetupClient setupClient = protocols.SetupClient;
                        ILicenseClient licenseClient = protocols.LicenseClient;

                        // Same polling pattern as the PI adapter check: at most 30 polls of 100
                        // ms, about 3 seconds.
                        int tries = 30;
                        while (!licenseClient.IsConnected() && tries-- > 0)
{
                            Task.Delay(100).Wait();
}

                        if (!licenseClient.IsConnected())
{
                            statusList.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.Fail,
                                ValidationText = "MqttLicenseAccessAvailable".Translate()
                            });
                            return statusList;
}

                        // Resets the budget for the setup client wait below, so that wait gets its
                        // own 30 polls instead of whatever the license wait left over.
                        tries = 30;
                        // Blocks on the task result; a failing request surfaces as an exception
                        // that Validate turns into a Fail status for the device.
                        var licenseJson = licenseClient.GetLicense().Result;
                        var license = licenseClient.JsonSerializer.Deserialize<LicenseDummy>(licenseJson);
                        // The tracker data task is started once and its result is reused for both
                        // the VCM3 and the wireless box checks.
                        var licenseTrackerDataTask = licenseClient.GetLicenseTrackerData();

                        // Only VCM3 entries are kept here; wireless box entries are filtered
                        // separately further down.
                        List<LicenseTrackerData> vcm3TrackerData = licenseTrackerDataTask.Result.Where(x => x.DeviceType == global::SetpointConnector.Data.DeviceConfig.DeviceType.VCM3).ToList();
                        var vcm3DevicesStatusesList = GetVcm3DevicesStatuses(license, vcm3TrackerData, componentName, deviceId);
                        statusList.AddRange(vcm3DevicesStatusesList);

                        while (!setupClient.IsConnected() && tries-- > 0)
{
                            Task.Delay(100).Wait();
}

                        if (!setupClient.IsConnected())
{
                            statusList.Add(new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = deviceId,
                                ComponentName = componentName,
                                ValidationResult = ValidationResultType.Fail,
                                ValidationText = "MqttSetupStorageAccessAvailable".Translate()
                            });
                            return statusList;
}

                        // Fetches every setup by id, one blocking call each, and keeps non-null
                        // BKWBox setups that have at least one module with channels; a box with no
                        // channels counts as not configured and is left out of the serial list.
                        var configuredSerials = setupClient.GetSetupList().Result
                            .Select(id => setupClient.GetSetup(id).Result)
                            .Where(d => d != null && d.DeviceType == global::SetpointConnector.Data.DeviceConfig.DeviceType.BKWBox)
                            .Where(d => d.Modules.Any(m => m.Channels.Any()))
                            .Select(x => x.SerialNumber)
                            .ToList();

                        // Keeps one entry per serial, the one with the latest last contact; with
                        // entries at 10:00 and 10:05 for the same serial, only the 10:05 entry is
                        // compared.
                        List<LicenseTrackerData> wirelessTrackerData = licenseTrackerDataTask.Result
                            .Where(x => x.DeviceType == global::SetpointConnector.Data.DeviceConfig.DeviceType.BKWBox)
                            .GroupBy(x => x.SerialNumber)
                            .Select(group => group.OrderByDescending(x => x.TimeOfLastContact).First())
                            .ToList();
                        var wirelessDevicesStatuses = GetWirelessDevicesStatuses(configuredSerials, wirelessTrackerData, componentName, deviceId);
                        statusList.AddRange(wirelessDevicesStatuses);

                        return statusList;
}

                    /// <summary>
                    /// Returns a single status: Fail only when AF is active for the device and its
                    /// PIAlias is reported as a duplicate among the PIAlias values of all selected
                    /// devices, otherwise Pass.
                    /// </summary>
                    private IEnumerable<ValidationStatus> GetAFAndXCValidation(AdapterDeviceRecordView device, IList<string> allRackNamesAf, IList<string> allRackNamesXc, string componentName)
{
                        // A null attribute converts to false, which turns the result into Pass;
                        // text that is not a boolean throws and becomes a Fail status through
                        // Validate's catch.
                        var afActive = Convert.ToBoolean(device["AFActive"]);
                        var pIAlias = device["PIAlias"].ToString();
                        // Compared against the full list collected in Validate, which also holds
                        // this device's own alias.
                        var isDuplicateNameInAs = AdapterService.IsDuplicateName(pIAlias, allRackNamesAf);

                        return new List<ValidationStatus>
                        {
                            new ValidationStatus
{
                                Id = Guid.NewGuid(),
                                AssociatedRecordId = device.Id,
                                ComponentName = componentName,
                                ValidationResult = afActive && isDuplicateNameInAs ?ValidationResultType.Fail : ValidationResultType.Pass,
                                ValidationText = string.Format("ValidationRackDuplicateNameAf".Translate(), pIAlias)
}
                        };
}
}
}

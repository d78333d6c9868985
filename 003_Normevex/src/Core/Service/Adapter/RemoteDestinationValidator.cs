/*
 * Checks remote data sharing for the first VC8000, SetpointConnector or DataDiode device record.
 * It reports whether sharing is enabled and, when it is, whether the "Setpoint Remote Users" group
 * exists in the injected ISecurityPrincipalManager and has members. Results go to the caller's
 * callback as one list per record, and failures become Fail items instead of escaping as
 * exceptions.
 */
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Normevex.Core.Service.Adapter
{
	public class RemoteDestinationValidator : IValidate
	{
		readonly ISecurityPrincipalManager securityPrincipalManager;
		private readonly string xcComponentName = StringExtensions.Translate("XCSharing");

		public string Id { get; } = StringExtensions.Translate("XC");

		public RemoteDestinationValidator(ISecurityPrincipalManager securityPrincipalManager)
		{
			this.securityPrincipalManager = securityPrincipalManager;
		}

		protected IList<AdapterDeviceRecordView> GetRecordsToValidate(IList<Record> recordList)
		{
			// At most one record is ever checked, namely the first adapter device of the three
			// listed types, so the list has zero or one entry and GetValidationCount returns 0 or
			// 1.
			var adapterRecord = recordList.OfType<AdapterDeviceRecordView>().FirstOrDefault(dev =>
                dev.Device.DeviceTypeEnum == DeviceType.Vc8000 || 
                dev.Device.DeviceTypeEnum == DeviceType.SetpointConnector ||
                dev.Device.DeviceTypeEnum == DeviceType.DataDiode);
			if (adapterRecord == null)
			{
				return new List<AdapterDeviceRecordView>();
			}
			return new List<AdapterDeviceRecordView>{ adapterRecord };
		}

		public int GetValidationCount(IList<Record> recordList)
		{
			return GetRecordsToValidate(recordList).Count;
		}

		public void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken)
		{
			var recordsToValidate = GetRecordsToValidate(recordList);

			foreach (var rec in recordsToValidate)
			{
				// Every item uses the validator's Id as its component name, not a label built per
				// record.
				var componentName = Id;
				try
				{
					if (cancelToken.IsCancellationRequested) return;

					var validationItems = new List<ValidationStatus>();

					// When sharing is disabled, a single Warning item is reported and the group
					// checks below are skipped.
					var enableRemote = Convert.ToBoolean(rec["IsRemoteDataSharingEnabled"]);

					validationItems.Add(new ValidationStatus
					{
						Id = Guid.NewGuid(),
						AssociatedRecordId = rec.Id,
						ComponentName = componentName,
						ValidationResult = enableRemote ? ValidationResultType.Pass : ValidationResultType.Warning,
						ValidationText = enableRemote
							? string.Format(StringExtensions.Translate("ValidationXCSharingActivated"))
							: $"{xcComponentName} {StringExtensions.Translate("Disabled")}"
					});

					if (enableRemote)
					{
						// Group lookup failures are caught here, so the item already added for
						// enabled sharing is still reported, together with a Fail item.
						try
						{
							// A missing group gives a Warning and skips the member check; an
							// existing group with zero members also gives a Warning.
							var remoteUserGroup = securityPrincipalManager.GetGroup("Setpoint Remote Users");
							validationItems.Add(new ValidationStatus
							{
								Id = Guid.NewGuid(),
								AssociatedRecordId = rec.Id,
								ComponentName = componentName,
								ValidationResult = remoteUserGroup.IsNotNull() ? ValidationResultType.Pass : ValidationResultType.Warning,
								ValidationText = string.Format(StringExtensions.Translate("ValidationXCSharingRemoteGroupFound"), "Setpoint Remote Users")
							});

							if (remoteUserGroup.IsNotNull())
							{
								var groupMembers = securityPrincipalManager.GetGroupMembers("Setpoint Remote Users");

								validationItems.Add(new ValidationStatus
								{
									Id = Guid.NewGuid(),
									AssociatedRecordId = rec.Id,
									ComponentName = componentName,
									ValidationResult = groupMembers.Any() ? ValidationResultType.Pass : ValidationResultType.Warning,
									ValidationText = string.Format(StringExtensions.Translate("ValidationXCSharingRemoteGroupCount"), groupMembers.Count)
								});
							}
						}
						catch (Exception ex)
						{
							ex.Log("Failed to validate remote user group: Setpoint Remote Users");
							validationItems.Add(new ValidationStatus
							{
								Id = Guid.NewGuid(),
								AssociatedRecordId = rec.Id,
								ComponentName = componentName,
								ValidationResult = ValidationResultType.Fail,
								ValidationText = "Failed to validate remote user group: Setpoint Remote Users"
							});
						}
					}
					setValidationFunc(validationItems);
				}
				catch (Exception ex)
				{
					ex.Log($"Failed to validate remote destination record: {rec.Id}");

					// Any other exception replaces all items for the record with one Fail item
					// that carries the exception message.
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
	}
}

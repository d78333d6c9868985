/*
 * Reports one result for the configured Windows service: a Pass item naming the service and the
 * account it runs under, not tied to any record. The Pass is reported whenever the WMI lookup does
 * not throw, even if no service matched and the account is empty; if the lookup throws, a Fail
 * item is reported instead.
 */
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using CoreExtensions = Normevex.Core.Extensions.CoreExtensions;

namespace Normevex.Core.Service.Adapter
{
	public class ServiceValidator : IValidate
	{
		private readonly string serviceName;
		private readonly string componentName = StringExtensions.Translate("Service");

		public ServiceValidator(string serviceName)
		{
			this.serviceName = serviceName;
		}

		public string Id => componentName;

		/// <summary>
		/// Always one item, whatever records are passed in.
		/// </summary>
		public int GetValidationCount(IList<Record> recordList) => 1;

		public void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken)
		{
			try
			{
				// If cancellation was already requested, nothing is reported at all.
				if (!cancelToken.IsCancellationRequested)
				{
					string account = ServiceHelper.GetServiceAccount(serviceName);

					setValidationFunc(
						new List<ValidationStatus>
						{
						new()
						{
							Id = Guid.NewGuid(),
							AssociatedRecordId = Guid.Empty,
							ComponentName = componentName,
							ValidationResult = ValidationResultType.Pass,
							ValidationText = string.Format(StringExtensions.Translate("ValidationService"), serviceName, account)
						}
						});
				}
			}
			catch (Exception ex)
			{
				ex.Log($"Failed to validate service: {serviceName}");

				setValidationFunc(
					new List<ValidationStatus>
					{
					new()
					{
						Id = Guid.NewGuid(),
						AssociatedRecordId = Guid.Empty,
						ComponentName = componentName,
						ValidationResult = ValidationResultType.Fail,
						ValidationText = $"Validation Exception: {ex.Message}"
					}
					});
			}
		}
	}
}

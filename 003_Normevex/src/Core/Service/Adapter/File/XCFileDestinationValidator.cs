/*
 * Validates XC file destinations on Vc8000 device records. Records are first filtered and
 * de-duplicated by folder, GetValidationCount reports how many remain, and Validate sends one
 * status list per kept record through the callback. An active record passes when its folder exists
 * on disk, an inactive one gets an NA status, and any exception becomes a Fail status carrying the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Service.Adapter.File
{
    public class XCFileDestinationValidator : IValidate
    {
        private readonly string xcComponentName = "XCCollecting".Translate();
        public string Id { get; } = "XC".Translate();
        /// <summary>
        /// Keeps only the first Vc8000 record for each XCFileFolder value, compared
        /// case-insensitively, so records pointing at "C:\Data" and "c:\data" yield one entry; both
        /// Validate and GetValidationCount use this, so the count reflects the same filtering.
        /// </summary>
        private IList<AdapterDeviceRecordView> GetRecordsToValidate(IList<Record> recordList)
        {
            IList<string> maches = new List<string>();
            IList<AdapterDeviceRecordView> records = new List<AdapterDeviceRecordView>();
            foreach (var dev in recordList.OfType<AdapterDeviceRecordView>())
            {
                if (dev.IsNotNull() && dev.Device.DeviceTypeEnum == DeviceType.Vc8000 && 
                    !maches.Any(x => string.Compare(dev["XCFileFolder"].ToString(), x, true) == 0))
                {
                    maches.Add(dev["XCFileFolder"].ToString());
                    records.Add(dev);
                }
            }
            return records;
        }

        public int GetValidationCount(IList<Record> recordList)
        {
            return GetRecordsToValidate(recordList).Count;
        }

        public void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken)
        {
            foreach (var dev in GetRecordsToValidate(recordList))
            {
                var resultText = Id;

                try
                {
                    // Cancellation is checked once per record, before any work, and ends the whole
                    // loop so the remaining records get no status.
                    if (cancelToken.IsCancellationRequested) return;

                    IList<ValidationStatus> statusses = new List<ValidationStatus>();
                    // XCFileActive goes through Convert.ToBoolean, so a value it cannot convert
                    // throws and is reported by the catch block as a Fail for this record.
                    var active = Convert.ToBoolean(dev["XCFileActive"]);
                    var folder = dev["XCFileFolder"].ToString();
                    if (active)
                    {
                        // A missing folder gives a Fail status rather than an exception; the
                        // status text includes the folder path.
                        var exists = System.IO.Directory.Exists(folder);
                        statusses.Append(new ValidationStatus
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = dev.Id,
                            ComponentName = resultText,
                            ValidationResult = exists ? ValidationResultType.Success : ValidationResultType.Fail,
                            ValidationText = string.Format("ValidationXCDirectoryExists".Translate(),folder)
                        });
                    }
                    else 
                    {
                        statusses.Append(new ValidationStatus
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = dev.Id,
                            ComponentName = resultText,
                            ValidationResult = ValidationResultType.NA,
                            ValidationText = xcComponentName + " " + "Disabled".Translate()
                        });
                    }

                    
                    setValidationFunc(statusses);
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to validate file destination record: " + dev.Id);
                    // The failure is reported for this record only, and the loop then carries on
                    // with the next record.
                    setValidationFunc(new List<ValidationStatus> { new ValidationStatus
                    {
                        Id = Guid.NewGuid(),
                        AssociatedRecordId = dev.Id,
                        ComponentName = resultText,
                        ValidationResult = ValidationResultType.Fail,
                        ValidationText = "Validation Exception: " + ex.Message
                    }});
                }
            }
        }
    }
}

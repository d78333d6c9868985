/*
 * Checks that the XC file destination folder configured on SETPOINT adapter device records exists.
 * GetRecordsToValidate narrows the input to one record per distinct folder name.
 * GetValidationCount and Validate both use that same selection, so the count matches the records
 * Validate goes through. Validate reports a status list for each record through the caller's
 * callback, and turns any exception into a Fail status instead of stopping the loop.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using System.Linq;
using System.IO;
using System.Threading;

namespace Normevex.Core.Service.Adapter.File
{
    public class FileDestinationValidator : IValidate
    {
        protected String xcOverallComponent = "XC".Translate();
        protected String xcComponentName = "XCCollecting".Translate();

        /// <summary>
        /// Keeps only records that are AdapterDeviceRecordView with DeviceType SETPOINT, and of
        /// those only the first for each XCFileDatabaseName compared case-insensitively; folders
        /// named Data and DATA, for example, yield one record. Each lookup scans the filenames
        /// list, so the pass grows quadratically with the number of kept records.
        /// </summary>
        protected IList<AdapterDeviceRecordView> GetRecordsToValidate( IList<Record> recordList )
        {
            IList<String> filenames = new List<string>();
            IList<AdapterDeviceRecordView> list = new List<AdapterDeviceRecordView>();
            foreach( var record in recordList )
            {
                AdapterDeviceRecordView dev = record as AdapterDeviceRecordView;
                if( dev.IsNotNull() && dev.Device.DeviceType == "SETPOINT" ) {
                    if( !filenames.Any( x => 0 == string.Compare( dev["XCFileDatabaseName"].ToString(), x, true ) ) ) {
                        filenames.Add( dev["XCFileDatabaseName"].ToString() );
                        list.Add( dev );
                    }
                }
            }
            return list;
        }

        #region IValidate Members

        public string Id { get { return xcOverallComponent; } }

        public int GetValidationCount( IList<Record> recordList )
        {
            IList<AdapterDeviceRecordView> list = GetRecordsToValidate( recordList );
            return list.Count;
        }
        public void Validate( IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken )
        {
            IList<AdapterDeviceRecordView> list = GetRecordsToValidate( recordList );
            foreach( AdapterDeviceRecordView rec in list ) {
                String componentName = xcOverallComponent;
                try {
                    // Cancellation is checked once per record before any work; break ends the
                    // loop, so the records after it get no callback at all.
                    if( cancelToken.IsCancellationRequested ) break;

                    IList<ValidationStatus> statusList = new List<ValidationStatus>();
                    // XCFileActive goes through Convert.ToBoolean, so a value it cannot convert
                    // throws and is reported by the catch below as a Fail.
                    Boolean xcFileEnabled = Convert.ToBoolean( rec["XCFileActive"] );
                    String xcFileDestinationFolder = rec["XCFileDatabaseName"].ToString();
                    if( xcFileEnabled ) {
                        // Directory.Exists also returns false for an empty path or one the process
                        // cannot access, and either case reports as Fail.
                        Boolean result = Directory.Exists( xcFileDestinationFolder );
                        statusList.Append( new ValidationStatus()
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = rec.Id,
                            ComponentName = componentName,
                            ValidationResult = result ? ValidationResultType.Pass : ValidationResultType.Fail,
                            ValidationText = string.Format( "ValidationXCDirectoryExists".Translate(), xcFileDestinationFolder )
                        } );
                    } else {
                        // Disabled destinations are reported as NA under the collecting component
                        // name rather than the overall XC name.
                        statusList.Append( new ValidationStatus()
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = rec.Id,
                            ComponentName = xcComponentName,
                            ValidationResult = ValidationResultType.NA,
                            ValidationText = "Disabled".Translate()
                        } );
                    }
                    setValidationFunc( statusList );
                } catch( Exception exc ) {
                    // Errors are handled per record: the failure is logged and reported as a
                    // single Fail status carrying the exception message, and the loop goes on with
                    // the next record.
                    exc.Log( "Failed to validate file destination record: " + rec.Id );
                    setValidationFunc( new List<ValidationStatus>()
                    {
                        new ValidationStatus()
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = rec.Id,
                            ComponentName = componentName,
                            ValidationResult = ValidationResultType.Fail,
                            ValidationText = "Validation Exception: " + exc.Message
                        }
                    } );
                }
            }
        }

        #endregion
    }
}

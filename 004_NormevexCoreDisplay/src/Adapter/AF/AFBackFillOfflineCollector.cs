/*
 * Runs a backfill collector whose source is a local CMS historical database rather than a remote
 * rack. ConfigureInner reads the configuration records from that database and points both
 * DataRetrieval and FileDataRetrieval at it. It then configures AF with source type "Import",
 * checks that the PI server can replace values, and initializes exception deviation settings and
 * data processors. Next it re-syncs or reinitializes the AF provider, queues the backfill ranges
 * and marks the rack status point just before the first range. StopInner clears both retrieval
 * sources, and DisposeInner closes the database reader before the base class disposes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autofac;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFBackFillOfflineCollector : AFBackFillCollector
    {
// ReSharper disable once InconsistentNaming
        protected CMSHistoricalDatabase CmsHistoricalDatabase;
        /// <summary>
        /// AF server and database passed to AFManager.Configure and used by GetIsInitialized to
        /// decide whether this collector is initialized.
        /// </summary>
        protected AdapterDatabase AFDestination;

        public AFBackFillOfflineCollector(Guid rackConfigId
            , RackConfigurationState initialState
            , SetpointPiAFManager piAfManager
            , int pollRate
            , string name
            , IBufferedDataRetrieval afDataRetrieval
            , IAFPIWrapper piWrapper
            , ICollectionRangeService afCollectionRange
            , CMSHistoricalDatabase cmsDatabase
            , AdapterDatabase afDestination
            , IExceptionDeviationHelper excDevHelper
            , ITransientDetection transientDetector, ITagResolver resolver)
            : base(rackConfigId, initialState, piAfManager, pollRate, name, afDataRetrieval, piWrapper, afCollectionRange, null, null, excDevHelper, transientDetector, resolver)
        {
            CmsHistoricalDatabase = cmsDatabase;
            AFDestination = afDestination;
        }

        protected override void DisposeInner()
        {
            // The CMS database reader is closed before base disposal runs.
            CmsHistoricalDatabase.CloseReader();
            base.DisposeInner();
        }

        protected override void ConfigureInner()
        {
            try
            {                
                //Only configure if this collector is in a state where it makes sense and is not already configured
                if (GetStatus().State != RackConfigurationState.Error &&
                    GetStatus().State != RackConfigurationState.Online &&
                    GetStatus().State != RackConfigurationState.Configuring &&
                    GetStatus().State != RackConfigurationState.NotConfigured)
                {
                    // Setting Configuring first makes a second call made while this one runs fail
                    // the guard above.
                    SetState(RackConfigurationState.Configuring);

                    MyConfigRecords = CmsHistoricalDatabase.GetConfiguration();
                    ExceptionDeviationService.Initialize(MyConfigRecords, IsAdaptiveData);

                    // The range queue and count are emptied, and RangeBeingProcessed is reset to
                    // the full DateTime span with a false flag, before new ranges are computed
                    // below.
                    BackFillRanges.Clear();
                    BackFillRangeCount = 0;
                    RangeBeingProcessed = Tuple.Create<Range<DateTime>, bool>(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);

                    // The categorization is keyed by the rack configuration id and holds the
                    // database's file map; it becomes the file source for the backfill.
                    RemoteAggregateDatabaseFileCategorization fileCategorization = new RemoteAggregateDatabaseFileCategorization();
                    fileCategorization.AddOrUpdateItem(RackConfiguration.Id, CmsHistoricalDatabase.FileMap);

                    DataRetrieval = CmsHistoricalDatabase;
                    FileDataRetrieval = fileCategorization;

                    string sourceType = "Import";
                    // Item1 of the result is the configured rack guid; Guid.Empty signals failure
                    // and leads to the log branch below.
                    var configureResult = AFManager.Configure(AFDestination.ServerName, AFDestination.DatabaseName, RackConfiguration, MyConfigRecords, RackConfiguration.PIServerName, RackConfiguration.RackRootName, InstrumentRootPath, sourceType, RackConfiguration.AFRackAlias);
                    if (Guid.Empty != configureResult.Item1)
                    {
                        RackId = configureResult.Item1;

                        // Throwing here lands in the catch block, which sets Error before any
                        // processor is initialized.
                        if (!AFManager.CanReplaceValues(configureResult.Item1))
                        {
                            throw new NotSupportedException("PIServerNotSupportDeleteRange".Translate());
                        }

                        // Per-measurement exception settings read for the configured rack override
                        // the defaults set by Initialize above.
                        var configuredAesDevs = GetExceptionDeviationSettings(configureResult.Item1, MyConfigRecords);
                        foreach (var aesDev in configuredAesDevs)
                        {
                            ExceptionDeviationService.SetMeasurementException(aesDev.Key, aesDev.Value);
                        }

                        foreach (var dp in DataProcessors)
                        {
                            dp.Initialize(MyConfigRecords, null, ExceptionDeviationService, LastValueTimestamp, AFManager);
                        }

                        // AF may need to be re-synced
                        string currentPIServer = Provider.GetServerName();
                        string currentPIDB = Provider.GetDatabaseName();
                        string newPIServer = Destination.Destination.ServerName;
                        string newPIDB = Destination.Destination.DatabaseName;


                        // Server and database names are compared case-insensitively under the
                        // current culture; for example "PISRV" and "pisrv" match and lead to
                        // ReInitialize, while any difference in either name reconnects the
                        // provider to the destination's server and database.
                        if (string.Compare(currentPIServer, newPIServer, true, CultureInfo.CurrentCulture) != 0 || string.Compare(currentPIDB, newPIDB, true, CultureInfo.CurrentCulture) != 0)
                        {
                            Provider.Connect(new Database { DatabaseName = newPIDB, ServerName = newPIServer } );
                        }
                        else
                        {
                            ((AFProvider)Provider).ReInitialize();
                        }

                        // First throws InvalidOperationException when no SystemRecord has a rack
                        // name, which the catch block turns into the Error state.
                        SystemRecord sysRec = MyConfigRecords.OfType<SystemRecord>().First(rec => rec.RackName.IsNotNullOrEmpty());
                        if (sysRec.IsNotNull())
                        {
                            var rackName = RackConfiguration.AFRackAlias.IsNotNullOrEmpty() ? RackConfiguration.AFRackAlias : sysRec.RackName;
                            // Stored as a delegate so the same ranges can be recomputed later with
                            // the same system record id and rack name; this collector passes true
                            // where the online collector passes false.
                            CheckRackRanges = () =>
                            {
                                GetBackFillRanges(sysRec.Id, rackName, true);
                            };
                            CheckRackRanges();
                            if (BackFillRanges.Any())
                            {
                                // Peek leaves the range queued; only its start time is used, to
                                // mark the rack status.
                                var imrec = BackFillRanges.Peek();
                                UpdateImportRange(rackName, imrec.Item1.Start);
                            }


                            if (RackId != Guid.Empty)
                            {
                                // Online is set only here; any path that skips it leaves
                                // Configuring, and the finally block then calls Start.
                                SetState(RackConfigurationState.Online);
                            }
                        }
                    }
                    else
                    {
                        // The state stays Configuring, so the finally block restarts the
                        // collector.
                        Log.AtError("Failed to configure AF offline backfill collector");
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = "Failed to configure AF Backfiller (Offline): " + ex.Message;
                ex.Log(msg, DisplayName);
                SetState(RackConfigurationState.Error,false, msg);
            }
            finally
            {
                // Any state other than Error, Online or Suspended, including Configuring left by a
                // failed configure or a state skipped by the guard, restarts the collector.
                if (GetStatus().State != RackConfigurationState.Error && GetStatus().State != RackConfigurationState.Online && GetStatus().State != RackConfigurationState.Suspended)
                {
                    Log.AtInfo("Did not configure.  Start collector");
                    Start();
                }
            }
        }

        /// <summary>
        /// Finds the rack element whose configured-name attribute equals rackName, ignoring case
        /// under the provider's culture. It then reads the RackStatus PI point's recorded value
        /// before startTime. If that value is not -1, it writes -1 one millisecond later without
        /// compression. For example, a value of 3 at 10:00:00.000 gets a -1 written at
        /// 10:00:00.001.
        /// </summary>
        protected void UpdateImportRange(string rackName, DateTime startTime)
        {
            //Grab the name of the attribute used to hold the RackName;
            string configuredAttributeName = ((AFProvider)Provider).GetPropertyMap().GetMappedPath("ConfiguredName");

            // Fetches the Rack-type elements under the Guid<IAsset>.Empty root.
            IList<object> racks = ((AFProvider)Provider).GetAFElements(Guid<IAsset>.Empty, NormevexAFElementType.Rack);

            AFElement rackElement =
                (AFElement)racks.FirstOrDefault(rack => string.Compare((string)((AFElement)rack).Attributes[configuredAttributeName]
                                                            .GetValue().Value, rackName, ((AFProvider)Provider).GetCulture(), CompareOptions.IgnoreCase) == 0);
            if (rackElement.IsNotNull())
            {
                string rackStatusAttributeName = ((AFProvider)Provider).GetPropertyMap().GetMappedPath("RackStatus");

                var attrRackStatus = rackElement.Attributes[rackStatusAttributeName];
                if (attrRackStatus.IsNotNull())
                {
                    AFValue afv = attrRackStatus.PIPoint.RecordedValue(new AFTime(startTime), AFRetrievalMode.Before);
                    // A prior value of -1 is left as is, so repeated calls do not stack markers.
                    if (afv.IsNotNull() && afv.ValueAsInt32() != -1)
                    {
                        DateTime adjustBeforeTime = afv.Timestamp.LocalTime;
                        attrRackStatus.PIPoint.UpdateValue(new AFValue(-1, new AFTime(adjustBeforeTime.AddMilliseconds(1))), AFUpdateOption.InsertNoCompression);
                    }
                }
            }
        }

        protected override void StopInner()
        {
            base.StopInner();
            // The sources are cleared after the base stop; ConfigureInner assigns them again.
            FileDataRetrieval = null;
            DataRetrieval = null;

        }

        /// <summary>
        /// Returns true only for an HDFeatureService destination whose ServerName parses to rackId
        /// and whose DatabaseName parses to the id of a destination in matchingDestinations of type
        /// PI. For example, ServerName set to the rack guid and DatabaseName set to a PI
        /// destination's id gives true; a parse failure, an id mismatch or a non-PI match gives
        /// false.
        /// </summary>
        protected override bool IsSupportedInner(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
            var supportsDest = false;

            //The cmd string is the Rack Guid
            Guid candRack;
            if (destination.DatabaseType == DatabaseType.HDFeatureService && Guid.TryParse(destination.ServerName, out candRack) && candRack == rackId)
            {
                //The destination id is the matching pi or cmm destination id
                Guid matchingDestId;
                if (Guid.TryParse(destination.DatabaseName, out matchingDestId))
                {
                    //We have to be able to match our candRack and that id to an existing destination
                    var matchingdestination = matchingDestinations.FirstOrDefault(dest => dest.Id == matchingDestId);
                    if (matchingdestination != null)
                    {
                        supportsDest = matchingdestination.DatabaseType == DatabaseType.PI;
                    }
                }
            }

            return supportsDest;
        }

        protected override bool GetIsInitialized()
        {
            return GetIsAfInitialized(AFDestination.ServerName, AFDestination.DatabaseName);
        }
    }
}

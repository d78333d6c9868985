/*
 * Turns waveform and fast-trend streams from the data service into records and hands the accepted
 * ones to the rack buffer as one snapshot per stream. On every configuration event it rebuilds a
 * table of measurements whose waveforms are longer than 2048 samples. Waveforms for those
 * measurements arrive in sections and are joined into one record before buffering. A per-record-id
 * map of last timestamps drops records that are slightly out of order, while records far older
 * than the last one are logged and still buffered. Until the first configuration event the table
 * is empty, so no waveform is joined.
 */
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Normevex.Core.Client.Helpers;

namespace Normevex.Core.Collection
{
   public class RackBufferService : IClientService
   {

      protected IDataService data;
      IList<IInternalDiagnosticDataProvider> diagnostics;
      ISetpointRackRecord rackBuffer;
      ISetpointRackRecordEvents rackBufferEvents;
      IDataTime dataTime;

      /// <summary>
      /// Keyed by record Id; holds the time of the last buffered record with that id.
      /// </summary>
      protected IDictionary<Guid, DateTime> lastDataTimestampMap = new Dictionary<Guid, DateTime>();
      /// <summary>
      /// Example: last time 12:00:20. A record at 12:00:15 is within 10 seconds and is dropped. A
      /// record at 12:00:05 is logged, buffered, and becomes the new last time.
      /// </summary>
      TimeSpan dataTimeTolerance = new TimeSpan(0, 0, 10);
      /// <summary>
      /// Measurement id to (synchronous flag, expected sample count). The flag is only used in a
      /// log message.
      /// </summary>
      ConcurrentDictionary<Guid, Tuple<bool, int>> longWaveformSizeList = 
         new ConcurrentDictionary<Guid, Tuple<bool, int>>();
      /// <summary>
      /// Measurement id to the first section of a long waveform, into which later sections are
      /// appended until it is complete.
      /// </summary>
      ConcurrentDictionary < Guid, WaveformData > partialLongWaveformMap =
         new ConcurrentDictionary<Guid, WaveformData>();
      object _lock = new object();

      public RackBufferService(IDataService data, IEnumerable<IInternalDiagnosticDataProvider> diagnostics, 
         ISetpointRackRecord rackRecordBuffer, ISetpointRackRecordEvents rackRecordBufferEvents, IDataTime dataTimeService)
      {
         rackBuffer = rackRecordBuffer;
         rackBufferEvents = rackRecordBufferEvents;
         dataTime = dataTimeService;

         this.data = data;
         this.data.SubscribeForWaveformStream(CollectWaveformStream);
         this.data.SubscribeForFastTrendStream(CollectFastTrendStream);
         this.diagnostics = diagnostics.ToList();

         rackBufferEvents.NewConfigurationEvent += RackBufferEvents_NewConfigurationEvent;
      }

      /// <summary>
      /// Test hook that exposes the long waveform table.
      /// </summary>
      public ConcurrentDictionary<Guid, Tuple<bool, int>> TestGetLongWaveformList()
      {
         return longWaveformSizeList;
      }

      /// <summary>
      /// Test hook that drives the private buffering path with an arbitrary stream.
      /// </summary>
      public void TestBufferRackStream( Stream stream, CrashFileTypes dataType)
      {
         BufferRackStream(stream, dataType);
      }

      private void RackBufferEvents_NewConfigurationEvent()
      {
         var config = rackBuffer.GetConfig();
         // Cleared first so that measurements dropped from the configuration stop being joined.
         longWaveformSizeList.Clear();
         var longWaveforms = config.OfType<Waveform>().Where(wf => wf.WaveformLength > 2048).ToList();
         foreach(var longWaveform in longWaveforms)
         {
            var meas = config.OfType<Measurement>().FirstOrDefault(m => m.Id == longWaveform.MeasurementId);
            // A waveform whose measurement is not found is treated as not synchronous.
            bool isSync = false;
            if (meas.IsNotNull())
               isSync = CoreConfigurationHelper.IsSynchronous(meas);
            // The indexer is used, so a duplicate MeasurementId keeps the last waveform's length.
            longWaveformSizeList[longWaveform.MeasurementId] = Tuple.Create(isSync, longWaveform.WaveformLength);
         }

         
      }

      void CollectFastTrendStream(Stream fastTrendStream)
      {
         BufferRackStream(fastTrendStream, CrashFileTypes.FastTrend);
      }

      void CollectWaveformStream(Stream waveformStream)
      {
         BufferRackStream(waveformStream, CrashFileTypes.Waveform);
      }

      protected void BufferRackStream(Stream dataStream, CrashFileTypes recordType)
      {
         try
         {
            if (dataStream.Length > 0)
            {
               // Each diagnostic provider's fast-trend snapshot is appended at the end of the
               // incoming bytes, but only when a data time is known. Position is then reset to 0
               // so that decoding reads both the rack data and the appended snapshots.
               if (diagnostics != null && recordType == CrashFileTypes.FastTrend && dataTime.HasTime())
               {
                  foreach (var diag in diagnostics)
                  {
                     dataStream.Position = dataStream.Length;
                     diag.GetFastTrendDataSnapshot(dataTime.GetTime(), true).CopyTo(dataStream);
                  }
                  dataStream.Position = 0;
               }
               var recs = dataStream.ToObjects<Record>();
               IList<Record> bufferRecs = new List<Record>();

               if (recordType == CrashFileTypes.Waveform)
               {
                  // Runs before the timestamp checks, so sections that are held back are removed
                  // from recs and a completed waveform is checked as a single record.
                  CheckLongWaveforms(recs);
               }

               DateTime lastTimestamp;
               foreach(var rec in recs)
               {
                  bool addToBuffer = true;
                  if(lastDataTimestampMap.TryGetValue(rec.Id, out lastTimestamp))
                  {
                     DateTime timestamp = (rec as IRecordTime).GetRecordTime(false);
                     if (timestamp < lastTimestamp)
                     {
                        if (timestamp < lastTimestamp.Subtract(dataTimeTolerance))
                        {
                           Log.AtError("Record " + rec.Id + " (" + recordType + ") is more than " + dataTimeTolerance.TotalSeconds +
                              " seconds before last collected sample: " + lastTimestamp + ".  Reset last known timestamp and continue.");
                        }
                        else
                        {
                           Log.AtError("Record from rack is out of order and is not buffered: " + rec.Id + " Record Type: " + recordType +
                              " Last known timestamp: " + lastTimestamp + " New record timestamp: " + (rec as IRecordTime).GetRecordTime(false));
                           addToBuffer = false;
                        }
                     }
                  }

                  if (addToBuffer)
                  {
                     bufferRecs.Add(rec);
                     // The stored time is read with argument true for fast-trend records, while
                     // the comparison above always reads it with false.
                     lastDataTimestampMap[rec.Id] = (rec as IRecordTime).GetRecordTime(recordType != CrashFileTypes.Waveform);
                  }
               }
               // Only accepted records are passed on; the list may be empty if every record was
               // dropped.
               rackBuffer.SetSnapshot(bufferRecs);
            }
         }
         catch (Exception e)
         {
            // Any failure, including decoding, is logged and the whole stream is discarded.
            e.Log("RackBufferService::CollectStream (" + recordType + ")");
         }
      }

      /// <summary>
      /// InterestingNess &gt;= 0 marks a first section and a negative value marks a continuation.
      /// Example: expected 4096 with 2048-sample sections. The first section is stored and removed
      /// from data. The second is appended (4096 &gt;= 4096), and the joined record is inserted
      /// where the second section was.
      /// </summary>
      private void CheckLongWaveforms(IList<Record> data)
      {
         try
         {
            var waveforms = data.Where(d => d is WaveformData).ToList().ConvertAll(wf => wf as WaveformData);

            foreach (var wf in waveforms)
            {
               Tuple<bool, int> syncAndLength;

               if(longWaveformSizeList.TryGetValue(wf.Id, out syncAndLength))
               {
                  // The lock covers only the joining steps.
                  lock (_lock)
                  {
                     // The index is taken before removal so that a completed waveform goes back
                     // into the position of its final section.
                     int idx = data.IndexOf(wf);
                     if (!data.Remove(wf))
                     {
                        Log.AtWarning("CheckLongWaveforms::Did not remove " + wf.Id + " from data list");
                     }

                     if (wf.InterestingNess >= 0)
                     {
                        WaveformData pwv;
                        if (partialLongWaveformMap.TryGetValue(wf.Id, out pwv))
                        {
                           Log.AtError("CheckLongWaveforms::A partial waveform was discarded: " + wf.Id + " Is Sync: " + syncAndLength.Item1 +
                              " Contained " + pwv.WaveformSamples.Count + " samples of expected: " + syncAndLength.Item2);
                        }
                        // A new first section replaces any unfinished one, whose samples are lost.
                        partialLongWaveformMap[wf.Id] = wf;
                     }
                     else
                     {
                        WaveformData pwv;
                        if (partialLongWaveformMap.TryGetValue(wf.Id, out pwv))
                        {
                           pwv.WaveformSamples.Append(wf.WaveformSamples);
                           if(wf.TimeStamps.Count > 1)
                              pwv.TimeStamps.Append(wf.TimeStamps.Skip(1));

                           // Until the expected count is reached, nothing is put back, so the
                           // stream carries no record for this measurement.
                           if (pwv.WaveformSamples.Count >= syncAndLength.Item2)
                           {
                              data.Insert(idx, pwv);
                              if (!partialLongWaveformMap.TryRemove(wf.Id, out pwv))
                              {
                                 Log.AtWarning("CheckLongWaveforms::Did not remove " + wf.Id + " from partial waveform map");
                              } 
                           }
                        }
                        else
                        {
                           // The continuation has already been removed from data, so it is
                           // dropped.
                           Log.AtError("CheckLongWaveforms::A partial waveform section (with interestingness < 0) was encountered before the first waveform: " +wf.Id);
                        }
                     }
                  }
               }
            }
         }
         catch (Exception e)
         {
            // Data may already be partly rearranged when this is reached.
            e.Log("RackBufferService::CheckLongWaveforms (" + data.Count + ")");
         }
      }


      /// <summary>
      /// Start, Register and HeartBeat do nothing. All work is driven by the stream and
      /// configuration subscriptions made in the constructor.
      /// </summary>
      public void Start()
      {

      }

      public void Register()
      {
      }

      public void HeartBeat()
      {
      }
       
    }
}

/*
 * Checks that each waveform in the loaded configuration has the same waveform-start timestamps in
 * the file as in data fetched from the data store over one time range, and writes OK or FAIL
 * lines. CompareData reads the range and hands each Waveform record to
 * WaveformSampleCountsAreTheSame. That method loads the file series through GetFileValues and the
 * source series through the data store. It then compares the counts, lists the differing
 * timestamps on a mismatch, and runs both order checks before flushing the results.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CsvHelper;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Services;
using NCalc;
using Normevex.CoreDisplay.Controls;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Reports;

namespace Normevex.CoreDisplay.Files
{
    public class DataCompareWaveforms:DataCompare
    {
     
        public DataCompareWaveforms(IDataStore data_store, IProvider provider)
            : base(data_store, provider)
        {
            
        }
        protected override bool CompareData()
        {
            var range = GetRange();
            var start = range.Start;
            var end = range.End;
            // Only Waveform records are kept; every other configuration record is skipped by the
            // type filter.
            var waveforms = cms_file.GetConfiguration().Where(x => x is Waveform).Select(x => (Waveform) x).ToList();
            Write("Comparing " + waveforms.Count+" waveforms.");
            FlushResults();
            waveforms.RunForEach(waveform =>
            {
                WaveformSampleCountsAreTheSame(start, end, waveform, this.cms_file.GetConfiguration());
            }, false);
            Normevex.Core.Log.AtInfo("Waveform Comparison Complete");
            return false;
        }   
void WaveformSampleCountsAreTheSame(DateTime start,DateTime end, Waveform waveform, IList<Record> records)
{
  var path =  GetPath(waveform.MeasurementId, records);
  var cms_asset_id = LookupAssetId(path);
  // The waveform's Id is used as the asset id of the single cache entry read from the file.
  var values = GetFileValues(CrashFileTypes.Waveform, start, end, waveform.Id);
  var time_range = new TimeAndModeService(TimeSources.System, provider, null, null, null, null, "yo_temp", null);
  // The time service is set to Historical mode over the compare range converted to local time. The
  // file points are also converted to local time, so the two series can be compared.
  time_range.SetTimeAndMode(DateTime.MinValue, new Range<DateTime>(start.ToLocalTime(), end.ToLocalTime()), TimeSeriesMode.Historical);
  var time_samples = new List<DateTime>();
  Core.Log.It("Connected Source Data Retrieval", () =>
  {
      // The request has one subscriber, for the looked-up asset id, and uses int.MaxValue for both
      // limits. With DataRetrievalAlgorithm.Recorded it asks for recorded points rather than a
      // capped sample.
      foreach(var source in data_store.GetData(Guid.NewGuid(),new List<SubscriberPreferences>()
      {
          new SubscriberPreferences(cms_asset_id,"","",Guid.Empty,Guid.Empty,Guid.Empty,0,"")
      },new List<ITimeService>(){time_range},int.MaxValue,int.MaxValue,DataRetrievalAlgorithm.Recorded))
      {
          
          foreach (var data in source)
          {
              time_samples.Append(data.Points.Where(x => x.IsWaveformStart).Select(x => x.TimeValue));
          }
      }
  }, 0);
  ClearResultBuffer();
  // Only source timestamps inside [start, end], inclusive at both ends, are counted.
  var cms_count = time_samples.Count(x => x >= start && x <= end);

  if (cms_count != values.Points.Count(x => x.IsWaveformStart))
  {
      Write("FAIL: Waveform Sample Count (" + waveform.Id + ") " + path + " - file: " + values.Points.Count(x => x.IsWaveformStart) + ", cms: " + cms_count);
      var file_points = values.Points.Where(x => x.IsWaveformStart).ToList();
      var sample_idx = 0;
      var file_idx = 0;
      var results = "";
      // This walks both sorted lists together and records each timestamp found in only one of
      // them. sample_idx indexes the file points and file_idx indexes the source samples. For
      // example, file [1,3] and source [1,2,3]: 1 matches, 3 > 2 adds " S2", then 3 matches. The
      // loop stops when either list runs out, so extra entries at the end of the longer list are
      // not reported.
      while (sample_idx < file_points.Count&&file_idx<time_samples.Count)
      {
          if (file_points[sample_idx].TimeValue != time_samples[file_idx])
          {
              if (file_points[sample_idx].TimeValue < time_samples[file_idx])
              {
                  results += " F " + file_points[sample_idx].TimeValue;
                  sample_idx++;
              }
              else
              {
                  results += " S" + time_samples[file_idx];
                  file_idx++;
              }
          }
          else
          {
              sample_idx++;
              file_idx++;
          }

      }
      
      Write(results);
  }
  else
  {
      Write("OK: Waveform Sample Count (" + waveform.Id + ") " + path + " - "+cms_count);
  }

  CheckOutOfOrderWaveform("source: " + path, time_samples);
  CheckForOutOfOrderData("file: "+path, values.Points);
  FlushResults();
}

        void CheckOutOfOrderWaveform(string name, List<DateTime> time_samples)
        {
            // Because previous starts at MinValue, the first sample can never fail. Equal
            // neighbouring timestamps are not flagged, because the test is a strict <.
            var previous = DateTime.MinValue;
            foreach (var time_sample in time_samples)
            {
                if (time_sample<previous)
                {
                    Write("Fail: waveform ("+name+") went backwards at "+time_sample);
                }
                previous = time_sample;
            }
        }
        /// <summary>
        /// Returns true if any value's time is earlier than the value before it. Each failure is
        /// written with its index in the list.
        /// </summary>
        bool CheckForOutOfOrderData(string source,IList<NormevexValue> values)
        {
            var i = 0;
            var has_out_of_order_data = false;
            var previous = DateTime.MinValue;
            foreach (var val in values)
            {
                if (previous > val.TimeValue)
                {
                    has_out_of_order_data = true;
                    Write("   FAIL: ("+source+") Out of order data at ["+i+"] "+previous+" >> "+val);
                }
                previous = val.TimeValue;
                i++;
            }

            return has_out_of_order_data;
        }
        TimeSeriesData GetFileValues(CrashFileTypes type,DateTime start, DateTime end,Guid asset_id)
        {
            var pts = cms_file.GetValues(type, new List<CacheId>
            {
                new CacheId(asset_id, Guid.Empty),

            }, start.ToUniversalTime(), end.ToUniversalTime(), int.MaxValue, DataRetrievalAlgorithm.Recorded,
                new CancellationTokenSource());
            // Converts the returned points to local time in place. The first series must exist, or
            // First throws.
            pts.First().Points.Each(x => x.TimeValue = x.TimeValue.ToLocalTime());
            // Duplicates are found with NormevexValueComparer.Compare and are only logged, so the
            // series is returned unchanged.
            var full_count = pts.First().Points.Distinct(NormevexValueComparer.Compare).ToList().Count;
            if (full_count != pts.First().Points.Count)
            {
                Core.Log.AtError("Points are not distinct: "+full_count+" to "+pts.First().Points.Count);
            }
            return pts.First();
        }
    }
}

using log4net.Util;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core.Service
{
  public sealed class TransientService : ITransientService
  {
    // max size for welding speed buffer - used only for incoming (not stored) speed data
    private const int SpeedBufferMaximum = 375;

    // max time to buffer incoming speed data - used only for incoming (not stored) speed data
    private readonly TimeSpan secondsToBufferSpeedData = new TimeSpan(0, 0, 30);


    private readonly ITransientDetection transientDetector;

    private readonly string nameId;

    // get the speedtagid for a given measid (welding current/voltage/wirefeed for example to welding speed tag ID)
    private readonly IDictionary<Guid, Guid> measIdToSpeedIdMap = new Dictionary<Guid, Guid>();

    // current transient state for a welding speed tag
    private readonly IDictionary<Guid, Boolean> speedTransientMap = new Dictionary<Guid, Boolean>();


    // for each speed tag, the welding speed buffer
    private readonly IDictionary<Guid, IList<NormevexValue>> speedBufferMap = new Dictionary<Guid, IList<NormevexValue>>();


    // get the range which defines a transient state.  If a welding speed falls outside this range, it's non-transient

    private IDictionary<Guid, Range<float>> speedRangeMap = new Dictionary<Guid, Range<float>>();
    private readonly object speedRangeMapLock = new object();

    public TransientService(ITransientDetection transientDetector, String nameId)
    {
      this.transientDetector = transientDetector;
      this.nameId = nameId;
    }

    public void Start()
    { }

    /// <summary>
    /// Returns false for measurements with no mapped speed tag or no state computed yet.
    /// </summary>
    public bool IsTransient(Guid measId)
    {
      var isTransient = false;
      Guid tagId;
      if (measIdToSpeedIdMap.TryGetValue(measId, out tagId))
      {
        if (!speedTransientMap.TryGetValue(tagId, out isTransient))
        {
          Log.AtDebug("TransientService: could not find transient value for measurement id: " + measId.ToString() + " Speed id: " + tagId.ToString());
        }
      }
      return isTransient;
    }

    public void ProcessData(IList<IFastTrend> dataIn)
    {
      foreach (var ft in dataIn)
      {
        // The lock is taken per trend so Initialize can swap ranges between trends.
        lock (speedRangeMapLock)
        {
          Range<float> range;
          if (speedRangeMap.TryGetValue(ft.Id, out range)) // speedRangeMap will only contain entries for speed tags of interest
          {
            // Both trigger speeds at zero mean no range was configured, so this tag's state comes
            // from the buffered history and the detector instead of a range test.
            if (range.Start == 0.0f && range.End == 0.0f)
            {
              // not going to bother with storing buffers - if never initialized new data
              // is buffered here and once we have range info we can properly ProcessData, set transient state, and clear the buffer
              BufferSpeeds(ft);
            }
            else
            {
              var last = ft.GetLast();
              // An empty trend leaves the current state untouched.
              if (last.IsNotNull())
              {
                // Bounds are inclusive: a speed equal to Start or End counts as transient.
                var newTransientState = range.Start <= last.DataValue && range.End >= last.DataValue;
                bool isTransientCurrent;
                if (speedTransientMap.TryGetValue(ft.Id, out isTransientCurrent))
                {
                  if (newTransientState != isTransientCurrent)
                  {
                    Log.AtInfo(nameId + "::Transient state for " + ft.Id.ToString() + " changed from " + isTransientCurrent.ToString() + " to " + newTransientState.ToString() + " Range: " + range.Start.ToString() + " - " + range.End.ToString() + " CurSpeed: " + last.DataValue.ToString() + " (" + last.TimeValue.ToString() + ")");
                  }
                }
                // The first reading for a tag sets its state without a log line; later readings
                // log only on a change.
                speedTransientMap[ft.Id] = newTransientState;
              }
            }
          }
        }
      }
    }

    // We have custom trigger speeds - determine if we are in transient or non-transient state
    private void BufferSpeeds(IFastTrend ft)
    {
      try
      {
        if (ft.Count > 0)
        {
          IList<NormevexValue> bufferedData;
          if (!speedBufferMap.TryGetValue(ft.Id, out bufferedData))
          {
            bufferedData = new List<NormevexValue>();
            speedBufferMap[ft.Id] = bufferedData;
          }

          var newBuffData = bufferedData.Append(ft.GetAll());
          // throw out data until the buffer is under the max size or data is not older than the timespan
          var timeCutoff = bufferedData.Last().TimeValue - secondsToBufferSpeedData;
          // Oldest samples are dropped first until both limits hold, e.g. 400 samples shrink to
          // 375, and anything more than 30 seconds before the cutoff sample is removed.
          while (newBuffData.Count > SpeedBufferMaximum || newBuffData[0].TimeValue < timeCutoff)
          {
            newBuffData.RemoveAt(0);
          }

          // do the calcs to determine if the speed range is transient or not
          var first = newBuffData.First();
          var last = newBuffData.Last();
          NormevexValue minValue = null, maxValue = null;
          var isTransient = false;

          // Without a detector the tag is always reported non-transient.
          if (transientDetector.IsNotNull())
          {
            isTransient = transientDetector.IsTransient(newBuffData, first.TimeValue, last.TimeValue,
              0f, out minValue, out maxValue);
          }
          bool isTransientCurrent;
          if (speedTransientMap.TryGetValue(ft.Id, out isTransientCurrent))
          {
            if (isTransient != isTransientCurrent)
            {
              Log.AtInfo(nameId + "::Transient state for " + ft.Id.ToString() + " changed from " + isTransientCurrent.ToString() + " to " + isTransient.ToString() + " first: " + first.DataValue.ToString() + " (" + first.TimeValue.ToString() + ") last: " + last.DataValue.ToString() + " (" + last.TimeValue.ToString() + ") min: " + (minValue.IsNull() ? "<null>" : minValue.DataValue.ToString() + " (" + minValue.TimeValue.ToString() + ")") + " max: " + (maxValue.IsNull() ? "<null>" : maxValue.DataValue.ToString() + " (" + maxValue.TimeValue.ToString() + ")") + " (BufferSpeeds)");

            }
          }
          // The first result for a tag is stored without a log line, since there is no earlier
          // state to compare against.
          speedTransientMap[ft.Id] = isTransient;
          // The trimmed list replaces the stored buffer so the next call appends to the bounded
          // history.
          speedBufferMap[ft.Id] = newBuffData;
        }
      }
      catch (Exception e)
      {
        // Any failure is logged and swallowed; the tag keeps its previous state and buffer.
        e.Log("Failed to buffer speeds. " + nameId);
      }
    }

    public void Initialize(IList<Record> configRecords)
    {
      // We assume that since the trigger speeds of both the Tag and the Analog channel are not used, they will be default 0.0f for both high and low
      var newSpeedRangeMap = new Dictionary<Guid, Range<float>>();
      var centerlockMeasurements = configRecords.Where(cr => cr is Measurement).ToList().ConvertAll(r => r as Measurement);
      Log.AtInfo("Initializing TransientService for " + centerlockMeasurements.Count + " measurements");
      foreach (var meas in centerlockMeasurements)
      {
        // find the parent channel for the welding current/voltage/wirefeed
        // ReSharper disable once PossibleNullReferenceException
        var channel = configRecords.FirstOrDefault(rec => rec is Channel && rec.Id == meas.ParentId) as Channel;
        if (channel.IsNotNull())
        {
          // Only a proper low-to-high range or the all-zero "unset" pair is accepted; inverted or
          // equal non-zero trigger speeds leave the measurement unmapped, so IsTransient reports
          // false for it.
          if (channel.LowTriggerSpeed < channel.HighTriggerSpeed || 
            (channel.LowTriggerSpeed == channel.HighTriggerSpeed && channel.LowTriggerSpeed == 0.0f)
            /* don't know why we allow this when high and low trigger are equal, but we do */)
          {
            var speedTagId = CoreConfigurationHelper.GetChannelSpeedId(channel, configRecords);
            // Channels without a resolvable speed tag are skipped.
            if (Guid.Empty != speedTagId)
            {
              newSpeedRangeMap[speedTagId] = new Range<float>(channel.LowTriggerSpeed, channel.HighTriggerSpeed);
              measIdToSpeedIdMap[meas.Id] = speedTagId;
            }
          }
        }
      }
      lock(speedRangeMapLock)
      {
        foreach (var kvp in newSpeedRangeMap)
        {
          Log.AtInfo("--->Id: " + kvp.Key.ToString() +" Range: " + kvp.Value.Start.ToString()  + " to " + kvp.Value.End.ToString());
        }
        // A fully built map is swapped in under the lock, so ProcessData never sees a half-filled
        // range set.
        speedRangeMap = newSpeedRangeMap;
      }
    }
  }
}

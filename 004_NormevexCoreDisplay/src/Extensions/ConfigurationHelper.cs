/*
 * Answers questions about a measurement, channel or machine by searching a flat list of
 * configuration records by type and id. Each lookup is a linear OfType scan that takes the first
 * match, so with duplicate records the earliest in the list wins. A missing record yields false,
 * zero or null rather than an exception. The usual chain runs from a measurement to its channel by
 * ChannelId, then from the channel to a phase trigger through the trigger's own ChannelId.
 */
namespace Normevex.CoreDisplay.Extensions
{
  using Normevex.Core.Extensions;
using System;
  using System.Collections.Generic;
  using System.Linq;
  using Normevex.Core.Client.Helpers;
  using Normevex.Core.Domain;
  using Normevex.Core.Domain.DataRecords;
  using Normevex.Core.Extensions;
  using Normevex.Core.Model;

  /// <summary>Helper class for things related to configuration</summary>
  public static class ConfigurationHelper
  {
    /// <summary>
    /// True only when the measurement's channel is in the records, a phase trigger refers to that
    /// channel, and the trigger is flagged simulated; any missing link gives false.
    /// </summary>
    public static bool IsSimulated(this Measurement meas, IList<Record> configRecords)
    {
      var isSimulated = false;
      var myChannel = configRecords.OfType<Channel>().FirstOrDefault(cr => cr.Id == meas.ChannelId);
      if (myChannel != null)
      {
        var trigger = configRecords.OfType<PhaseTrigger>().FirstOrDefault(pt => pt.ChannelId == myChannel.Id);
        if (trigger != null)
        {
          isSimulated = trigger.IsSimulated;
        }
      }

      return isSimulated;
    }

    /// <summary>
    /// Returns the trigger's RunningSpeedRpm, or 0 when the channel or trigger is missing. The
    /// channel lookup only checks that the channel exists, because GetPhaseTrigger finds the
    /// trigger from the measurement's ChannelId directly.
    /// </summary>
    public static float GetSimulatedSpeedValue(this Measurement meas, IList<Record> configRecords)
    {
      float retVal = 0f;

      var myChannel = configRecords.OfType<Channel>().FirstOrDefault(cr => cr.Id == meas.ChannelId);
      if (myChannel != null)
      {
        var pt = GetPhaseTrigger(meas, configRecords);
        if (pt != null)
        {
          retVal = pt.RunningSpeedRpm;
        }
      }

      return retVal;
    }

    public static bool IsWaveformMeasurement(Measurement meas, IList<Record> configRecords)
    {
      return configRecords.OfType<Waveform>().Any(wf => wf.MeasurementId == meas.Id);
    }

    /// <summary>
    /// Only the measurement's unit is checked and configRecords is not consulted; a null
    /// measurement gives false.
    /// </summary>
    public static bool IsVoltageMeasurement(this Measurement meas, IList<Record> configRecords)
    {
      return meas != null && meas.UnitId == Unit.VoltageId;
    }

    /// <summary>
    /// Gets the machine associated with the specified measurement if it has state detection configured
    /// </summary>
    /// <param name="meas">The measurement.</param>
    /// <param name="configRecords">The config records.</param>
    /// <returns></returns>
    public static Machine GetStatefulMachine(Measurement meas, IList<Record> configRecords)
    {
      if (meas != null)
      {
        // The channel is matched by its asset id against the measurement's parent, not by
        // ChannelId. It may be null and is handed to GetMachineId as it is.
        var myChannel = configRecords.OfType<Channel>().FirstOrDefault(x => x.AssetId() == meas.ParentId);
        Guid machineId = CoreConfigurationHelper.GetMachineId(configRecords, myChannel);

        return configRecords.OfType<Machine>().FirstOrDefault(m => m.Id == machineId);
      }

      return null;
    }

    /// <summary>
    /// Gets the overall state measurement of the specified machine
    /// </summary>
    /// <param name="machine">The machine that owns the overall state channel.</param>
    /// <param name="configRecords">the configuration records.</param>
    /// <returns></returns>
    public static Measurement GetOverallStateMeasurement(Machine machine, IList<Record> configRecords)
    {
      if (machine != null)
      {
        // The overall state channel is the machine's channel of the generic simulated data type.
        // When there is none, the predicate below never matches and null is returned.
        var overallChannel = configRecords.OfType<Channel>().FirstOrDefault(x => x.MachineId == machine.Id && x.TypeId == Channel.GenericSimulatedDataChannelType);
        return configRecords.OfType<Measurement>().FirstOrDefault(x => (overallChannel != null) && x.ChannelId == overallChannel.Id);
      }

      return null;
    }

    /// <summary>
    /// Finds the primary measurement on the trigger's channel, or null if the records hold none.
    /// </summary>
    public static Measurement GetSpeedReferenceMeasurement(this PhaseTrigger ptChannel, IList<Record> configRecords)
    {
      return configRecords.OfType<Measurement>().FirstOrDefault(m => m.ChannelId == ptChannel.ChannelId && m.IsPrimary);
    }

    /// <summary>
    /// A null channel gives null. Otherwise this returns the first trigger whose ChannelId equals
    /// the channel's Id.
    /// </summary>
    public static PhaseTrigger GetIsPhaseTrigger(this Channel channel, IList<Record> configRecords)
    {
      PhaseTrigger retVal = null;
      if (channel != null)
      {
        retVal = configRecords.OfType<PhaseTrigger>().FirstOrDefault(pt => pt.ChannelId == channel.Id);
      }

      return retVal;
    }

    /// <summary>
    /// Matches on the measurement's ChannelId, the same key IsSimulated reaches through the channel
    /// record. A null measurement gives null.
    /// </summary>
    public static PhaseTrigger GetPhaseTrigger(this Measurement speedReferenceMeasurement, IList<Record> configRecords)
    {
      PhaseTrigger retVal = null;
      if (speedReferenceMeasurement != null)
      {
        retVal = configRecords.OfType<PhaseTrigger>().FirstOrDefault(pt => pt.ChannelId == speedReferenceMeasurement.ChannelId);
      }

      return retVal;
    }

    public static Channel GetChannelRecord(Guid id, IList<Record> configRecords)
    {
      return configRecords.OfType<Channel>().FirstOrDefault(cr => cr.Id == id);
    }
  }
}

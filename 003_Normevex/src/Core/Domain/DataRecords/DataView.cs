/*
 * Presents configured equipment as flat, named rows for a status display. All reads measurements,
 * modules, machines, machine inputs, group lines, channels, relays and the block and placeholder
 * records through the repository, and turns each into a DataView with a fresh Data sample.
 * Modules, machines and machine inputs are collected along the way so that later record types can
 * build path names from them. Each row decodes its Data's status words into flag names, picks the
 * most significant status from fixed priority lists, and scales Data.Value against Max or Min into
 * a percentage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using ProtoBuf;
using DataFormat = ProtoBuf.DataFormat;
using Module = Normevex.Core.Domain.Module;
using Relay = Normevex.Core.Domain.Relay;

namespace Normevex.Core.Domain.DataRecords
{
  [ DataContract ]
  [ ProtoContract ]
  public class DataView: Record, Normevex.Core.Interfaces.INamed
  {
    /// <summary>
    /// Priority order for ActiveChannelStatus: the first entry whose flag Data.Status carries wins,
    /// so Bypass outranks channel danger, which outranks channel alert, and so on down to Valid.
    /// </summary>
    private static readonly List<DataStatus> ChannelHierarchy = new List<DataStatus>
    {
      DataStatus.Bypass,
      DataStatus.DataStatusChannelDanger,
      DataStatus.DataStatusChannelAlert,
      DataStatus.NotOK,
      DataStatus.DataStatusInhibitDanger,
      DataStatus.DataStatusInhibitAlert,
      DataStatus.DataStatusTripMultiply,
      DataStatus.Valid
    };

    /// <summary>
    /// Priority order for ActiveDataStatus: danger before alert before Valid.
    /// </summary>
    private static readonly List<DataStatus> MeasurementHierarchy = new List<DataStatus>
    {
      DataStatus.MeasurementStatusDanger,
      DataStatus.MeasurementStatusAlert,
      DataStatus.Valid
    };

    private uint status;
    private float dataValue;
    private Data data;
    private int slot;
    private bool isDataStatus;
    private bool isSpeedDirectionStatus;

    protected override IQueryableRecord GetQuery()
    {
      // All supplies the rows, and the second argument maps one row to a one-element record list.
      return new CustomRecordQuery<DataView>(this, All, item => new List<Record> { item });
    }

    /// <summary>
    /// The loops run in a fixed order because later loops look up records gathered earlier:
    /// machines need modules, machine inputs need machines and modules, group lines need modules
    /// and machine inputs, and channels need machines. Each row takes the Id of its source record.
    /// </summary>
    private IEnumerable<DataView> All(IRepository repo)
    {
      List<DataView> dataViews = new List<DataView>();
      IEnumerable<Record> measurementRecords = new MeasurementRecordView().Query.All(repo);
      List<Module> modules = new List<Module>();
      List<Setpoint.Core.Domain.Machine> machines = new List<Setpoint.Core.Domain.Machine>();
      List<Setpoint.Core.Domain.MachineInput> machineInputs = new List<Setpoint.Core.Domain.MachineInput>();
      // Measurement rows are the only ones with IsDataStatus set, a Slot and Max/Min limits. Every
      // other row keeps Max at 0, so its Percent is 0.
      foreach (Record record in measurementRecords)
      {
        MeasurementRecordView recordView = record as MeasurementRecordView;
        // Names read slot/channel/measurement with the channel shown one-based, so SlotNumberUI 3,
        // channel Number 0 and measurement Speed give "3/1/Speed". Max uses the danger level when
        // a Danger exists and is enabled, otherwise the measurement maximum. Min uses the danger
        // under-value only when that is enabled, otherwise the measurement minimum.
        dataViews.Add(new DataView
        {
          Id = recordView.Measurement.Id,
          Name = recordView.Module.SlotNumberUI + "/" + (recordView.Channel.Number + 1) + "/" + recordView.Measurement.Name,
          Data = new Data(),
          Status = 0U,
          Value = 0.0f,
          Slot = recordView.Module.SlotNumber,
          IsDataStatus = true,
          Max = recordView.Danger != null && recordView.Danger.Enable ? recordView.Danger.Value : recordView.Measurement.Maximum,
          Min = recordView.Danger != null && recordView.Danger.UnderValueEnabled ? recordView.Danger.UnderValue : recordView.Measurement.Minimum
        });
      }
      foreach (Record record in new Module().Query.All(repo))
      {
        Module module = record as Module;
        dataViews.Add(new DataView
        {
          Id = module.Id,
          Name = "Module " + module.SlotNumberUI,
          Data = new Data(),
          IsDataStatus = false
        });
        modules.Add(module);
      }
      foreach (Record record in new Setpoint.Core.Domain.Machine().Query.All(repo))
      {
        Setpoint.Core.Domain.Machine machine = record as Setpoint.Core.Domain.Machine;
        string path = "/";
        // A machine whose module is not found gets the path "/", giving "Machine/A" instead of
        // "Machine/3/A".
        Module module = modules.FirstOrDefault(mod => mod.Id == machine.ModuleId);
        if (module.IsNotNull())
          path = "/" + module.SlotNumberUI + "/";
        dataViews.Add(new DataView
        {
          Id = machine.Id,
          Name = "Machine" + path + machine.MachineAsset,
          Data = new Data(),
          IsDataStatus = false
        });
        machines.Add(machine);
      }
      foreach (Record record in new Setpoint.Core.Domain.MachineInput().Query.All(repo))
      {
        Setpoint.Core.Domain.MachineInput machineInput = record as Setpoint.Core.Domain.MachineInput;
        string path = "/";
        // The slot/asset path is used only when both the machine and its module are found;
        // otherwise the path stays "/".
        Setpoint.Core.Domain.Machine machine = machines.FirstOrDefault(m => m.Id == machineInput.MachineId);
        if (machine.IsNotNull())
        {
                    Module module = modules.FirstOrDefault(m => m.Id == machine.ModuleId);
          if (module.IsNotNull())
            path = "/" + module.SlotNumberUI + "/" + machine.MachineAsset + "/";
        }
        // IsSpeedDirectionStatus makes StatusText compare the whole status with speed-direction
        // values instead of decoding flags.
        dataViews.Add(new DataView
        {
          Id = machineInput.Id,
          Name = "MachineInput" + path + machineInput.MachineInputType + "/" + machineInput.InputName,
          Data = new Data(),
          IsDataStatus = false,
          IsSpeedDirectionStatus = true
        });
        machineInputs.Add(machineInput);
      }
      foreach (Record record in new GroupLine().Query.All(repo))
      {
        GroupLine groupLine = record as GroupLine;
        string modulePath = "/";
        Module module = modules.FirstOrDefault(m => m.Id == groupLine.ModuleId);
        if (module.IsNotNull())
          modulePath = "/" + module.SlotNumberUI;
        string inputPath = "/";
        Setpoint.Core.Domain.MachineInput machineInput = machineInputs.FirstOrDefault(m => m.Id == groupLine.MachineInputId);
        if (machineInput.IsNotNull())
          inputPath = "/(" + machineInput.InputName + ")";
        dataViews.Add(new DataView
        {
          Id = groupLine.Id,
          Name = "Group Line " + modulePath + (groupLine.IsWrite ? "/Write/" : "/Read/") + groupLine.LineNumber + " (" + groupLine.Order + ")" + inputPath,
          Data = new Data(),
          IsDataStatus = false
        });
      }
      foreach (Record record in new Channel().Query.All(repo))
      {
        Channel channel = record as Channel;
        // Unlike the other paths, a channel without a found machine gets no suffix at all rather
        // than "/".
        string machinePath = "";
        Setpoint.Core.Domain.Machine machine = machines.FirstOrDefault(m => m.Id == channel.MachineId);
        if (machine.IsNotNull())
          machinePath = "/" + machine.MachineAsset;
        dataViews.Add(new DataView
        {
          Id = channel.Id,
          Name = (channel.Name + "/" + channel.ChannelNumberUI) + machinePath,
          Data = new Data(),
          IsDataStatus = false
        });
      }
      foreach (Record record in new Relay().Query.All(repo))
      {
        Relay relay = record as Relay;
        dataViews.Add(new DataView
        {
          Id = relay.Id,
          Name = relay.Name + " " + relay.SortOrder,
          Data = new Data(),
          IsDataStatus = false
        });
      }
      foreach (Record record in new InputBlock().Query.All(repo))
      {
        InputBlock inputBlock = record as InputBlock;
        dataViews.Add(new DataView
        {
          Id = inputBlock.Id,
          Name = "Input Block " + inputBlock.Operation.Name() + ", " + inputBlock.InputType.Name() + ", " + inputBlock.Source + " (" + inputBlock.SlotNumber + "/" + inputBlock.Number + ") (" + inputBlock.SortOrder + ")",
          Data = new Data(),
          IsDataStatus = false
        });
      }
      foreach (Record record in new SegmentBlock().Query.All(repo))
      {
        SegmentBlock segmentBlock = record as SegmentBlock;
        dataViews.Add(new DataView
        {
          Id = segmentBlock.Id,
          Name = "Segment Block " + segmentBlock.Source + "(" + segmentBlock.SortOrder + ")",
          Data = new Data(),
          IsDataStatus = false
        });
      }
      foreach (Record record in new SharedOrInput().Query.All(repo))
      {
        SharedOrInput sharedOrInput = record as SharedOrInput;
        dataViews.Add(new DataView
        {
          Id = sharedOrInput.Id,
          Name = "Shared Input Block " + sharedOrInput.Source + "(" + sharedOrInput.SortOrder + ")",
          Data = new Data(),
          IsDataStatus = false
        });
      }
      foreach (Record record in new SharedOrOutput().Query.All(repo))
      {
        SharedOrOutput sharedOrOutput = record as SharedOrOutput;
        dataViews.Add(new DataView
        {
          Id = sharedOrOutput.Id,
          Name = "Shared Output Block " + sharedOrOutput.Source + "(" + sharedOrOutput.SortOrder + ")",
          Data = new Data(),
          IsDataStatus = false
        });
      }
      foreach (Record record in new OperatorBlock().Query.All(repo))
      {
        OperatorBlock operatorBlock = record as OperatorBlock;
        dataViews.Add(new DataView
        {
          Id = operatorBlock.Id,
          Name = "Operator Block " + operatorBlock.Operator.Name() + " (" + operatorBlock.SortOrder + ")",
          Data = new Data(),
          IsDataStatus = false
        });
      }
      foreach (Record record in new PlaceHolder().Query.All(repo))
      {
        PlaceHolder placeHolder = record as PlaceHolder;
        dataViews.Add(new DataView
        {
          Id = placeHolder.Id,
          Name = "Placeholder " + placeHolder.PlaceHolderType.Name() + " " + placeHolder.Index,
          Data = new Data(),
          IsDataStatus = false
        });
      }
      return dataViews;
    }

    private string name = string.Empty;
    [ DataMember ]
    [ ProtoMember(1) ]
    public string Name
    {
      get => name;
      set => Set(ref name, value);
    }

    [ DataMember ]
    [ ProtoMember(2) ]
    [ SubSonicIgnore ]
    public uint Status
    {
      get => this.status;
      set => Set(ref this.status, value);
    }

    [ IgnoreDataMember ]
    [ ProtoIgnore ]
    [ SubSonicIgnore ]
    public string StatusText
    {
      get
      {
        var str = string.Empty;
        // Speed-direction rows match the whole Data.Status against each value for equality, not as
        // bit flags.
        if (IsSpeedDirectionStatus)
        {
          Type enumType = typeof(DefinitionSpeedDirectionValues);
          foreach (var i in Enum.GetValues(enumType))
          {
            if ((int)i == Data.Status)
              str += Enum.GetName(enumType, i) + " ";
          }
        }
        else
        {
          // Other rows decode Data.Status as flags. Members at or below 0 are skipped, and each
          // positive member sharing a bit is named, so status 5 with members 1, 2 and 4 names the
          // 1 and 4 members. Each name is followed by a space, which leaves a trailing space, and
          // Data.Status is widened to long for Math.Abs.
          var enumType = IsDataStatus ? typeof(DataStatus) : typeof(RelayDataStatus);
          foreach (var i in Enum.GetValues(enumType))
          {
            if (((int)i > 0) && (((int)i & Math.Abs(Data.Status)) > 0))
              str += Enum.GetName(enumType, i) + " ";
          }
        }
        return str;
      }
    }

    [ IgnoreDataMember ]
    [ ProtoIgnore ]
    [ SubSonicIgnore ]
    public string RackStatusText
    {
      get
      {
        // Decodes Data.StatusTwo against DataStatusTwo with the same positive-flag rule as
        // StatusText.
        Type enumType = typeof(DataStatusTwo);
        var str = string.Empty;
        foreach (var i in Enum.GetValues(enumType))
        {
          if (((int)i > 0) && (((int)i & Math.Abs(Data.StatusTwo)) > 0))
            str += Enum.GetName(enumType, i) + " ";
        }
        return str;
      }
    }

    /// <summary>
    /// IsRequired makes ProtoBuf write the value even when it is 0. This is the row's own value and
    /// is separate from Data.Value, which Percent uses.
    /// </summary>
    [ DataMember ]
    [ ProtoMember(3, IsRequired = true) ]
    public float Value
    {
      get => this.dataValue;
      set => Set(ref this.dataValue, value);
    }

    [ DataMember ]
    [ ProtoMember(4) ]
    public Data Data
    {
      get => data;
      set
      {
        // After storing, the row asks RedirectNotification to map the new Data's Status and
        // StatusTwo onto StatusText and RackStatusText, which are derived from them. Nothing is
        // registered when Data is null.
        Set(ref data, value);
        if (data.IsNotNull())
        {
          this.RedirectNotification(this.data, "Status", "StatusText");
          this.RedirectNotification(this.data, "StatusTwo", "RackStatusText");
        }
      }
    }

    [ DataMember ]
    [ SubSonicIgnore ]
    [ ProtoMember(5, DataFormat = DataFormat.TwosComplement) ]
    public int Slot
    {
      get => this.slot;
      set => Set(ref this.slot, value);
    }

    [ DataMember ]
    [ SubSonicIgnore ]
    [ ProtoMember(6) ]
    public bool IsDataStatus
    {
      get => this.isDataStatus;
      set => Set(ref this.isDataStatus, value);
    }

    [ DataMember ]
    [ SubSonicIgnore ]
    [ ProtoMember(7) ]
    public bool IsSpeedDirectionStatus
    {
      get => this.isSpeedDirectionStatus;
      set => Set(ref this.isSpeedDirectionStatus, value);
    }

    /// <summary>
    /// Max and Min carry only DataMember, so ProtoBuf does not serialize them.
    /// </summary>
    [ DataMember ]
    public float Max { get; set; }

    [ DataMember ]
    public float Min { get; set; }

    [ IgnoreDataMember ]
    [ ProtoIgnore ]
    [ SubSonicIgnore ]
    public float Percent
    {
      get
      {
        // A Max of 0 returns 0 at once, which covers every non-measurement row.
        if (this.Max == 0.0f)
          return 0.0f;
        // Non-negative values scale against Max and negative ones against Min, and the sign is
        // then dropped. Max 10 with value 2.5 gives 25; Min -5 with value -1 gives 20.
        float fraction = Data.Value >= 0.0f ? Data.Value / Max : Data.Value / Min;
        return Math.Abs(fraction * 100f);
      }
    }

    [ IgnoreDataMember ]
    [ ProtoIgnore ]
    [ SubSonicIgnore ]
    public DataStatus ActiveChannelStatus
    {
      get
      {
        // NotOK is returned when none of the listed flags is found.
        DataStatus dataStatus = DataStatus.NotOK;
        foreach (DataStatus channelHierarchy in ChannelHierarchy)
        {
          if (this.Data.Status.HasFlag(channelHierarchy))
          {
            dataStatus = channelHierarchy;
            break;
          }
        }
        return dataStatus;
      }
    }

    [ IgnoreDataMember ]
    [ ProtoIgnore ]
    [ SubSonicIgnore ]
    public DataStatus ActiveDataStatus
    {
      get
      {
        // Invalid is returned when neither danger, alert nor Valid is found.
        DataStatus dataStatus = DataStatus.Invalid;
        foreach (DataStatus measurementHierarchy in MeasurementHierarchy)
        {
          if (this.Data.Status.HasFlag(measurementHierarchy))
          {
            dataStatus = measurementHierarchy;
            break;
          }
        }
        return dataStatus;
      }
    }
  }
}

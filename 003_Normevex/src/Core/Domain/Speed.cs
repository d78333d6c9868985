namespace Normevex.Core.Domain
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Linq;
   using System.Runtime.Serialization;
   using Normevex.Core.Extensions;
   using Normevex.Core.Interfaces;
   using Normevex.Core.Model;
   using Normevex.Core.Model.Meta;
   using ProtoBuf;
   using SubSonic.SqlGeneration.Schema;

   /// <summary>Speed of the measurement in this case (rpm), used to Auto-Preset the scale factor in submits.</summary>
   [DataContract]
   [ProtoContract]
   public class Speed : Record, IChild2, INavigable, IChild3
   {
      /// <summary>The event ratio error</summary>
      public const string EventRatioError = "EventRatioError";

      /// <summary> 
      /// Defines the greatest allowable ratio value based on a transducer's EU range size. 
      /// </summary>
      public const float MaxEventRatio = 1200000;

      /// <summary> 
      /// Calculated difference between the value of the q75LineNumber field and the Monitor channel number
      /// </summary>
      public const int LineNumberOffset = 3;

      /// <summary>The measurement id</summary>
      private Guid measurementId = Guid.Empty;

      /// <summary>The line number</summary>
      private int lineNumber;

      /// <summary>The ratio</summary>
      private float ratio = 1f;

      /// <summary>The trigger type</summary>
      private TriggerType triggerType;

      /// <summary>Is Recip Event wheel</summary>
      private bool isRecipEventWheel;

      /// <summary>Use Phase Trigger value in Recip event wheel mode</summary>
      private bool usePTInRecipEventWheelMode;

      /// <summary>The measurement is simulated</summary>
      private bool isSimulated;

      /// <summary>The running speed rpm</summary>
      private float runningSpeedRpm;

      /// <summary>A record must have a key to identify it in a collection. We use this for IQueryableRecords to create new instances when sent to.</summary>
      /// <returns>IQueryableRecord.</returns>
      protected override IQueryableRecord GetQuery()
      {
         return new RecordQuery<Speed>(this);
      }

      /// <summary>Additional Validation attributes</summary>
      /// <returns>List of Advisories as Validation List.</returns>
      public override IList<Func<IStore, Advisory>> GetValidations()
      {
         // Applies only to phase trigger, reverse rotation and zero speed channels: a zero ratio
         // is an error, and otherwise the ratio may not exceed MaxEventRatio divided by the parent
         // span; for example a span of 0 to 1200 allows a ratio of up to 1000.
         return new List<Func<IStore, Advisory>> { store => new Advisory(this.ParentId, "Ratio", this.Parent.Parent.TypeId == Channel.PhaseTriggerChannelType || this.Parent.Parent.TypeId == Channel.ReverseRotationChannelType || this.Parent.Parent.TypeId == Channel.ZeroSpeedChannelType ? this.Ratio == 0 ? EventRatioError.Translate() : MaxEventRatio / (this.Parent.Maximum - this.Parent.Minimum) >= this.Ratio ? string.Empty : EventRatioError.Translate() : string.Empty, "Property", typeof(Measurement)) };
      }

      /// <summary>Gets or sets MeasurementId</summary>
      [DataMember]
      [ProtoMember(1)]
      public Guid MeasurementId
      {
         get
         {
            return this.measurementId;
         }

         set
         {
            this.Set(ref this.measurementId, value, "MeasurementId");
         }
      }

      /// <summary>Gets or sets the line number.</summary>
      /// <value>The line number.</value>
      [DataMember]
      [ProtoMember(2)]
      public int LineNumber
      {
         get { return this.lineNumber; }
         set { this.Set(ref this.lineNumber, value, "LineNumber"); }
      }

      /// <summary>Gets or sets the trigger type.</summary>
      /// <value>The trigger type.</value>
      [DataMember]
      [SubSonicIgnore]
      [ProtoIgnore]
      public TriggerType TriggerType
      {
         get { return this.triggerType; }
         set { this.Set(ref this.triggerType, value, "TriggerType"); }
      }

      /// <summary>Gets or sets the trigger type identifier.</summary>
      /// <value>The trigger type id.</value>
      [IgnoreDataMember]
      [ProtoMember(3)]
      public int TriggerTypeId
      {
         get { return (int)this.TriggerType; }
         // Stored as an integer for protobuf and the database; the enum form is ignored there.
         set { this.TriggerType = (TriggerType)value; }
      }

      /// <summary>Gets or sets the Ratio.</summary>
      [DataMember]
      [ProtoMember(4)]
      [DefaultValue(1f)]
      public float Ratio
      {
         get
         {
            return this.ratio;
         }

         set
         {
            this.Set(ref this.ratio, value, "Ratio");
         }
      }

      /// <summary>
      /// Gets or sets a value indicating whether the phase trigger channel is part of Event Wheel Recip Mode
      /// </summary>
      /// <value>
      ///   <c>true</c> if is the phase trigger channel is part of a recipical event wheel mode, otherwise; <c>false</c>.
      /// </value>
      [DataMember]
      [ProtoMember(5)]
      public bool IsRecipEventWheel
      {
         get
         {
            return this.isRecipEventWheel;
         }

         set
         {
            this.Set(ref this.isRecipEventWheel, value, "IsRecipEventWheel");
         }
      }

      /// <summary>
      /// Gets or sets a value indicating whether to use the phase trigger channel in Recip Event Wheel Mode
      /// </summary>
      /// <value>
      ///   <c>true</c> if monitor channel should using the phase trigger mixed with event wheel channel in Recip Event Wheel Mode, otherwise; <c>false</c>.
      /// </value>
      [DataMember]
      [ProtoMember(6)]
      public bool UsePTInRecipEventWheelMode
      {
         get
         {
            return this.usePTInRecipEventWheelMode;
         }

         set
         {
            this.Set(ref this.usePTInRecipEventWheelMode, value, "UsePTInRecipEventWheelMode");
         }
      }

      /// <summary>
      /// Gets or sets a value indicating whether to whether the measurement is simulated or not.
      /// </summary>
      /// <value>
      ///   <c>true</c> if the measurement is simulated, otherwise; <c>false</c>.
      /// </value>
      [DataMember]
      [ProtoMember(7)]
      public bool IsSimulated
      {
         get
         {
            return this.isSimulated;
         }

         set
         {
            this.Set(ref this.isSimulated, value, "IsSimulated");
         }
      }

      /// <summary>
      /// Gets or sets the synchronously running speed to use (rpm)
      /// </summary>
      [DataMember]
      [ProtoMember(8)]
      public float RunningSpeedRpm
      {
         get
         {
            return this.runningSpeedRpm;
         }

         set
         {
            this.Set(ref this.runningSpeedRpm, value, "RunningSpeedRpm");
         }
      }

      /// <summary>Gets or sets the Parent.</summary>
      [IgnoreDataMember]
      [ProtoIgnore]
      [Value(Name = "MeasurementId")]
      public Measurement Parent
      {
         get
         {
            // Resolved lazily through MeasurementId; once set, the cached value is served instead.
            return this.ResolveFromAttribute(() => Parent);
         }

         set
         {
            this.Cache(value);
         }
      }

      /// <summary>Gets or sets the parent identifier.</summary>
      /// <value>The identifier of the parent.</value>
      [IgnoreDataMember]
      [ProtoIgnore]
      [SubSonicIgnore]
      [Parent(typeof(Measurement))]
      [DualPurpose("MeasurementId")]
      public Guid ParentId
      {
         get
         {
            return this.MeasurementId;
         }

         set
         {
            this.MeasurementId = value;
         }
      }

      /// <summary>Gets the identifier of the relative.</summary>
      /// <value>The identifier of the relative.</value>
      [IgnoreDataMember]
      [SubSonicIgnore]
      public object RelativeId { get { return "Speed"; } }

      /// <summary>Gets the Parent.</summary>
      /// <returns>The parent measurement.</returns>
      public Record GetParent()
      {
         return this.Parent;
      }

      /// <summary>
      /// Implements the logic needed to change speed based on phase trigger.
      /// </summary>
      public void BeforeSend()
      {
         // Collects only the speeds that changed so they can be written back in a single update.
         var speeds = new List<Speed>();

         var previousSpeeds = this.Store.All(this).ToList();

         // Get all the phase trigger channels defined 
         var phaseTriggerChannels = this.Store.All(new PhaseTrigger()).ToList();
         var machineInputs = this.Store.All(new Setpoint.Core.Domain.MachineInput()).ToList();
         var simulatedPhaseTriggerChannels = phaseTriggerChannels.Where(pt => pt.IsSimulated);

         // These offsets are used to update the line number of the corresponding simulated tachometer.
         IDictionary<Guid, int> simulatedPhaseTriggerOffsets = new Dictionary<Guid, int>();

         // Where always returns a sequence, so this test always passes; simulated triggers receive
         // offsets 0, 1, 2 and so on in store order.
         if (simulatedPhaseTriggerChannels.IsNotNull())
         {
            int index = 0;
            foreach (var pt in simulatedPhaseTriggerChannels)
            {
               simulatedPhaseTriggerOffsets[pt.Id] = index;
               index++;
            }
         }

         // Get all speed configuration assigned to the phase
         foreach (var speed in previousSpeeds)
         {
            // An explicit phase trigger association on the grandparent channel takes precedence
            // over the channel itself being a phase trigger.
            if (speed.Parent.Parent.PhaseTriggerAssociation != Guid.Empty)
            {
               var phase_trigger_channel = this.Store.Single<Channel>(speed.Parent.Parent.PhaseTriggerAssociation);
               // Speeds whose associated channel has no PhaseTrigger record are left unchanged and
               // are not saved.
               if (phaseTriggerChannels.Any(pt => pt.ChannelId == phase_trigger_channel.Id))
               {
                  var phase_trigger = phaseTriggerChannels.First(pt => pt.ChannelId == phase_trigger_channel.Id);
                  this.UpdateSpeedFields(speed, speeds, phase_trigger_channel, phase_trigger, simulatedPhaseTriggerOffsets);
                  speeds.Add(speed);
               }
            }
            else if (speed.Parent.Parent.PhaseTrigger.IsNotNull())
            {
               var phase_trigger_channel = speed.Parent.Parent; // Monitor object references the associated PhaseTrigger
               // First throws when no PhaseTrigger matches this channel.
               var phase_trigger = phaseTriggerChannels.First(pt => pt.ChannelId == phase_trigger_channel.Id);
               this.UpdateSpeedFields(speed, speeds, phase_trigger_channel, phase_trigger, simulatedPhaseTriggerOffsets);
               speeds.Add(speed);
            }
            else
            {
               // Clear the speed so it's not used as an input when no machine input references it
               if (machineInputs.All(mi => mi.SourceId != speed.MeasurementId) && speed.LineNumber != 0)
               {
                  speed.LineNumber = 0;
                  speeds.Add(speed);
               }
            }
         }

         // UpdateMany is skipped when the store holds no speeds; otherwise it can be called with
         // an empty list.
         if (previousSpeeds.Count > 0)
         {
            this.Store.UpdateMany(speeds);
         }
      }

      /// <summary>Updates the speed fields.</summary>
      /// <param name="speed">The speed.</param>
      /// <param name="speeds">The speeds.</param>
      /// <param name="phase_trigger_channel">The phase trigger channel.</param>
      /// <param name="phase_trigger">The phase trigger.</param>
      /// <param name="simulated_phase_trigger_offsets">The simulated phase trigger offsets.</param>
      private void UpdateSpeedFields(Speed speed, List<Speed> speeds, Channel phase_trigger_channel, PhaseTrigger phase_trigger, IDictionary<Guid, int> simulated_phase_trigger_offsets)
      {
         // Every trigger setting is copied except UsePTInRecipEventWheelMode, which stays per
         // speed.
         speed.TriggerType = phase_trigger.TriggerType;
         speed.LineNumber = this.GetLineNumber(phase_trigger_channel, phase_trigger, simulated_phase_trigger_offsets);
         speed.Ratio = phase_trigger.Ratio;
         speed.IsRecipEventWheel = phase_trigger.IsRecipEventWheel;
         speed.IsSimulated = phase_trigger.IsSimulated;
         speed.RunningSpeedRpm = phase_trigger.RunningSpeedRpm;
      }

      /// <summary>Gets the line number.</summary>
      /// <param name="phase_trigger_channel">The phase trigger channel.</param>
      /// <param name="phase_trigger">The phase trigger.</param>
      /// <param name="simulated_phase_trigger_offsets">The simulated phase trigger offsets.</param>
      /// <returns>The line number</returns>
      private int GetLineNumber(Channel phase_trigger_channel, PhaseTrigger phase_trigger, IDictionary<Guid, int> simulated_phase_trigger_offsets)
      {
         int line = 0;
         // The line bands are 100 plus the channel number for local triggers, 200 plus the offset
         // for simulated ones, and the slot number minus 3 for everything else.
         if (phase_trigger_channel.IsLocalPhaseTrigger)
         {
            // Line number for the local phase trigger is offset from 100
            line = 100 + phase_trigger_channel.Number;
         }
         else if (phase_trigger.IsSimulated)
         {
            // Line number for the simulated phase trigger is offset from 200
            try
            {
               // A simulated trigger missing from the offset map throws KeyNotFoundException,
               // which falls back to line 250.
               line = 200 + simulated_phase_trigger_offsets[phase_trigger.Id];
            }
            catch (Exception)
            {
               line = 250;
            }
         }
         else
         {
            // All the rest
            line = (phase_trigger_channel.Parent.SlotNumber - LineNumberOffset);
         }

         return line;
      }
   }
}

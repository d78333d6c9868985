/*
 * Models a record that puts one module on a numbered line as a reader or a writer (IsWrite), and
 * keeps those lines in order. Static helpers read a module's ModuleInfo (firmware revision, part
 * number, line capacity, line mask) to work out how many line numbers it supports.
 * SortGroupLinesLineNumbers renumbers every line in the store and carries the new number into
 * linked name associations and shared blocks. The static Trim callback runs three passes (relays,
 * states, shared); each gathers records into a deletes list through Delete and then issues one
 * DeleteMany. GetValidations returns the Advisory checks, and some of them set the static
 * SetupNeedsGroupLineSort flag when a line number is over its module's limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Setpoint.Core.Domain;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Client.Helpers.FunctionalSafety;

namespace Normevex.Core.Domain
{
	/// <summary>
	/// Serialized under fixed protobuf member numbers. Enum-valued properties are ignored by
	/// protobuf and SubSonic and travel instead through int surrogates (OperationId, SeverityId,
	/// InputTypeId). Readers and writers that share a LineNumber are treated as a pair by the trim
	/// passes, and ModuleId doubles as ParentId.
	/// </summary>
	[ProtoContract]
	public class GroupLine : Record, IChild2, INavigable, IChild3
	{
		/// <summary>
		/// Firmware thresholds for the larger line range, compared as major then minor: 7.9 fails,
		/// 7.10 passes, 8.0 passes. The waveform-sync check reuses them and adds a build number
		/// when the version is exactly 7.10.
		/// </summary>
		private const int increasedGroupLineFirmwareMajorRevision = 7;
		private const int increaedGroupLineFirmwareMinorRevision = 10;
		/// <summary>
		/// Each key is used twice: as the lookup text passed to Translate() and as the identifier
		/// of the Advisory it produces.
		/// </summary>
		public const string GrouplinesOverMaxHardwareLimited = "GrouplinesOverMaxHardwareLimited";
		public const string GrouplinesOverMaxFirmwareLimited = "GrouplinesOverMaxFirmwareLimited";
		public const string GrouplinesOverMaxPersonalityLimited = "GrouplinesOverMaxPersonalityLimited";
		public const string GrouplinesOverMaxGeneral        =  "GrouplinesOverMaxGeneral";
		public const string PrimarySamFwOutdatedForWaveformSyncLines        = "PrimarySamFwOutdatedForWaveformSyncLines";
		public const string SecondarySamFwOutdatedForWaveformSyncLines      = "SecondarySamFwOutdatedForWaveformSyncLines";
        public const string PrimarySamHwOutdatedForWaveformSyncLines = "PrimarySamHwOutdatedForWaveformSyncLines";
        public const string SecondarySamHwOutdatedForWaveformSyncLines = "SecondarySamHwOutdatedForWaveformSyncLines";
        public const string OnlyOneWriterForNotOkOrBypassVotesTrue = "OnlyOneWriterForNotOkOrBypassVotesTrue";
		/// <summary>
		/// Default limit used by MaxLineNumber, GetLastSetBit and MinimumLastSetBit when module
		/// information is missing or fails, which gives 16 lines numbered 0 to 15.
		/// </summary>
		public const int standardMaxLineNumber = 15; //max line num = 0-15, this can only be changed if the DCOM struct growls
		/// <summary>
		/// Also the cutoff for the SAM waveform-sync hardware checks, which run only for lines
		/// above 18. The renumbering in SortGroupLinesLineNumbers jumps from 19 straight to 26.
		/// </summary>
		public const int increasedMaxLineNumber = 18; // max line num = 16,17,18 when sam,umm,cpm is at fw (11.16.9027(sam), 11.16.690(umm/cpm)) or higher, or functionalsafeity license is detected, and HW/FW is updated with grouplinecapacity="32"
		/// <summary>
		/// Limit for modules of the two UMM type ids when they are eligible for the increased
		/// maximum, and the upper bound that MinimumLastSetBit accepts.
		/// </summary>
		public const int waveformSLEnabledIncreasedMaxLineNumber = 31;
		/// <summary>
		/// Static, so it is shared by every GroupLine. ValidateGroupLineMaximum,
		/// ValidateInputBlockGroupLines and ValidateMachineInputGroupLines set it to true, and
		/// nothing in this class sets it back to false.
		/// </summary>
		public static bool SetupNeedsGroupLineSort = false;

		private int number; 
		private InputOperator operation;
		private bool isWrite; 
		private Severity severity;
		/// <summary>
		/// Cache behind the Pairs getter. Once it is non-empty it is returned as it is, with no new
		/// query.
		/// </summary>
		private List<Guid> pairs_list = new List<Guid>();
		/// <summary>
		/// Tuples cached by GetPairs after the first store query. SetGroupLineMeasurementIds and
		/// the Pairs getter both read them, taking Item1 and Item2 respectively.
		/// </summary>
		private List<Tuple<Guid, Guid>> pairs = null;
		/// <summary>
		/// Filled by PrepareFirmware. RemoveUnusedGroupLines relies on it through the Measurements
		/// property.
		/// </summary>
		private List<Guid> measurements = new List<Guid>();
        private Guid inputBlockId = Guid.Empty;
        private Guid moduleId = Guid.Empty;
        private string tagName = string.Empty;
        private Guid channelType = Guid.Empty;
        private BlockInput inputType;
		private int channel_number;
		private int slotNumber;
		private bool dependent = false;
        private Guid measurementId = Guid.Empty;
		private bool notOKVotesTrue = false;
		private bool bypassVotesTrue = false;
		private Guid machineInputId = Guid.Empty;
		//module to module wire the connected module is the device that the max configurable value will be based on
		private uint maxGroupLineConfig = 16; 
		private Guid operatorBlockId = Guid.Empty;
		private Guid sharedOrInputBlockId = Guid.Empty;
		private Guid associatedSharedOrBlockId = Guid.Empty;
		private Guid groupLineNameAssociationId = Guid.Empty;
		private Guid segmentBlockId = Guid.Empty;


		/// <summary>
		/// This function determines the max group line supported
		/// Based on connected module infromation, if no module connected or cannot figure it out uses default
		/// </summary>
		/// <param name="parentModule">THE MODULE TO DETERMINE THE MAX GROUP LINE, IF NULL THEN DEFAULT IS USED</param>
		/// <param name="store">STORE</param>
		/// <returns>THE MAX LINE NUMBER</returns>
		public static int MaxLineNumber(Module parentModule, IStore store)
		{
 			// Any exception, including one raised inside the eligibility helpers or by Convert, is
 			// logged, and the method falls back to 15.
 			try
			{
				int maxGlNumber = GroupLine.standardMaxLineNumber; // default
				if ((parentModule.IsNotNull())&&(parentModule.ModuleInfo.IsNotNull()))
				{
					// A null parentModule or ModuleInfo never reaches this point, so the helpers
					// below always receive module information.
					if (ModuleEligibleForIncreasedGroupLinesMaximum(parentModule.ModuleInfo))
					{                   
						// Modules of the UMM types get 31 whatever their reported capacity. Other
						// eligible modules use capacity minus one: a capacity of 32 gives 31, and
						// 19 gives 18.
						if(ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(parentModule))
						{
							maxGlNumber = waveformSLEnabledIncreasedMaxLineNumber;
						}
						else
						{
							maxGlNumber = Convert.ToInt32(parentModule.ModuleInfo.ModuleGrouplineCapacity) - 1;
						}
					}
				}
				return maxGlNumber;
			}
			catch
			{
				Log.AtError("Error determining Increased Group Line Maximum Eligibility -- Using default MaxLineNumber", "", "");

                return GroupLine.standardMaxLineNumber;
            }
		}
		
		///Update for supporting larger bit array and group line range
		public static int GetLastSetBit(BitArray bitArray)
		{
			// Scans from the highest index downward and returns the first set bit. An empty mask
			// and a mask with only bit 0 set both give 0.
			var setBit = 0;

			for (int i = (bitArray.Length - 1); i >= 0; i--)
			{
				if (bitArray[i])
				{
					return i;
				}
			}

			return setBit;                              
		}

		public int GetLastSetBit()
		{
			// With no parent module or ModuleInfo the limit is the standard 15. Otherwise it is
			// the highest set bit of GrouplineMask, whose bytes become a BitArray that runs bit 0
			// of byte 0 first; if bits 0 to 18 are set, the result is 18.
			var maxBit = GroupLine.standardMaxLineNumber;
			//the moduleInfo GroupLineMask
			if ((this.Parent.IsNotNull())&&(this.Parent.ModuleInfo.IsNotNull()))
			{
				var bitArray = new BitArray(BitConverter.GetBytes(this.Parent.ModuleInfo.GrouplineMask));
				maxBit = GetLastSetBit(bitArray);
			}
			
			return maxBit;
		}

		public static int MinimumLastSetBit(List<GroupLine> glList)
		{
			// An empty list leaves Int32.MaxValue in place. That exceeds 31, so the check below
			// turns it into 15.
			var minLastSetBit = Int32.MaxValue;

			// Keeps the smallest highest-bit across the lines, so the line whose module supports
			// the fewest lines decides. For example, masks topping out at 31 and 15 give 15.
			foreach(GroupLine currentgl in glList)
			{
				var currentLastSetBit = currentgl.GetLastSetBit();

				if (currentLastSetBit < minLastSetBit)
				{
					minLastSetBit = currentLastSetBit;
				}
			}

			if (minLastSetBit > GroupLine.waveformSLEnabledIncreasedMaxLineNumber)
			{
				minLastSetBit = GroupLine.standardMaxLineNumber;
			}
			
			return minLastSetBit;
		}
		public static void SortGroupLinesLineNumbers(IStore store)
		{
			// One group per existing line number. Every GroupLine in the store takes part,
			// whatever its module.
			var groupedGroupLines = store.All(new GroupLine()).GroupBy(g => g.LineNumber);

			if(groupedGroupLines.Any())
			{
				///Order GL Groups by Max Bit They Have Set
				var groupedGLsOrderedByBits = groupedGroupLines.OrderBy(glList => MinimumLastSetBit(glList.ToList()));

				var orderedGroupLines = new List<Record>();

				///Iterate Through each group
				var currentLineNumber = 0;
				foreach(var orderedGLGroup in groupedGLsOrderedByBits)
				{
					///Iterate Through a GL
					if(orderedGLGroup.Count() > 0)
					{
						foreach(var glInGroup in orderedGLGroup) // all glInGroups have the same LineNumber
						{
							// A linked name association takes the group's new number through
							// SimpleSetLineNumber and is queued for the same bulk update.
							if(glInGroup.GroupLineNameAssociationId != Guid.Empty)
							{
								var groupLineNameAssociation = store.Single(new GroupLineNameAssociation() { Id = glInGroup.GroupLineNameAssociationId });

								if(groupLineNameAssociation != null)
								{
									groupLineNameAssociation.SimpleSetLineNumber(currentLineNumber);

									orderedGroupLines.Add(groupLineNameAssociation);
								}
							}
							// A shared line passes the new number to its SharedOrInput when
							// SharedOrInputBlockId is set. Otherwise it passes it to the
							// SharedOrOutput named by AssociatedSharedOrBlockId.
							if ( glInGroup.AssociatedSharedOrBlockId != Guid.Empty)
							{
								if (glInGroup.SharedOrInputBlockId != Guid.Empty) 
								{
									var sharedOrInput = store.Single(new SharedOrInput() { Id = glInGroup.SharedOrInputBlockId });
									if (sharedOrInput != null)
									{
										sharedOrInput.SharedGroupLineNumber = currentLineNumber;
		
										orderedGroupLines.Add(sharedOrInput);
									}
								}
								else
								{
									var sharedOrOutput = store.Single(new SharedOrOutput() { Id = glInGroup.AssociatedSharedOrBlockId });
									sharedOrOutput.SharedGroupLineNumber = currentLineNumber;
									
									orderedGroupLines.Add(sharedOrOutput);
								}
							}
							
							// Only the in-memory record changes here. The store is written once,
							// through UpdateMany, after every group has been handled.
							glInGroup.LineNumber = currentLineNumber;
						
							orderedGroupLines.Add(glInGroup);
						}

						currentLineNumber++;

						/// line numbers 19 to 25 are skipped
						if((currentLineNumber > GroupLine.increasedMaxLineNumber) && (currentLineNumber <= 25))
						{
							currentLineNumber = 26;
						}
					}
				}
				/// Make orderedGroupLines Update
				if(orderedGroupLines.Count > 0)
				{
					// Queued GroupLines, name associations and shared blocks are all written in a
					// single UpdateMany call.
					store.UpdateMany(orderedGroupLines);
				}
			}
		}

		/// <summary>
		/// Null module information gives false. Otherwise firmware, hardware and personality must
		/// all pass.
		/// </summary>
		public static bool ModuleEligibleForIncreasedGroupLinesMaximum(ModuleInformation moduleInfo)
		{
			var eligible = false;

			if (moduleInfo.IsNotNull())
			{
				eligible = ( ModuleFirmwareEligibleForIncreasedGroupLinesMaximum(moduleInfo)
						  && ModuleHardwareEligibleForIncreasedGroupLinesMaximum(moduleInfo)
						  && ModulePersonalityEligibleForIncreasedGroupLinesMaximum(moduleInfo) );
			}

			return eligible;
		}

		public static bool ModuleFirmwareEligibleForIncreasedGroupLinesMaximum(ModuleInformation moduleInfo)
		{
			// Does not check for null itself. ModuleEligibleForIncreasedGroupLinesMaximum and the
			// validation paths reach it only once ModuleInfo is known.
			return ((moduleInfo.FirmwareMajorRevision > increasedGroupLineFirmwareMajorRevision)||((moduleInfo.FirmwareMajorRevision == increasedGroupLineFirmwareMajorRevision)&&(moduleInfo.FirmwareMinorRevision >= increaedGroupLineFirmwareMinorRevision)));
		}

		public static bool ModuleHardwareEligibleForIncreasedGroupLinesMaximum(ModuleInformation moduleInfo)
		{
			// Decided only by the first character of FirmwarePartNumber, 'S' or 'C'. A null or
			// empty part number gives false.
			if ((moduleInfo.IsNotNull())&&(moduleInfo.FirmwarePartNumber.IsNotNull())&&(moduleInfo.FirmwarePartNumber.Length > 0))
            {
				return ((moduleInfo.FirmwarePartNumber[0].Equals('S')) || (moduleInfo.FirmwarePartNumber[0].Equals('C')));
			}
			
			return false;
		}

		public static bool ModulePersonalityEligibleForIncreasedGroupLinesMaximum(ModuleInformation moduleInfo)
		{
			// Capacity must exceed 16, the standard line count. A capacity of 16 fails and 17
			// passes.
			if((moduleInfo.IsNotNull()) && (moduleInfo.ModuleGrouplineCapacity > GroupLine.standardMaxLineNumber+1)) 
			{
				return true;
			}
			return false;
		}
		public static bool ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Module parentModule)
		{
			// Only the plain UMM type and the UMM functional-safety type qualify for the 31 limit.
			return ((parentModule.TypeId == ConfigurationRetrieve.UMM_TYPE_ID) || (parentModule.TypeId == ConfigurationRetrieve.UMM_FUNCTIONAL_SAFETY_TYPE_ID));
		}
		protected override IQueryableRecord GetQuery()
		{ 
			return new RecordQuery<GroupLine>(this);
		}
		[DataMember, ProtoMember (1)]
		public int LineNumber
		{
			get { return number; }
			set { Set(ref number, value); }
		}

		[DataMember, ProtoIgnore, SubSonicIgnore]
		public InputOperator Operation
		{ 
			get { return operation; }
			set { this.Set(ref operation, value); }
		}

		/// <summary>
		/// Protobuf carries the operation as an int under member 2. The setter casts it back to
		/// InputOperator without checking the range.
		/// </summary>
		[IgnoreDataMember, ProtoMember (2)]
		public int OperationId
		{ 
			get { return (int)Operation; }
			set { Operation = (InputOperator)value; }
		}

		[DataMember, ProtoMember (3)]
		public bool IsWrite
		{
			get { return isWrite; }
			set { Set(ref isWrite, value); }
        }

		[DataMember, ProtoIgnore, SubSonicIgnore]
		public Severity Severity
		{ 
			get { return severity; }
			set { this.Set(ref severity, value); }
		}

		[IgnoreDataMember, ProtoMember (4)]
		public int SeverityId
		{
            get { return (int)this.Severity; }
            set { this.Severity = (Severity)value; }
        }

		/// <summary>
		/// Exposes LineNumber as a uint under protobuf member 5, so the line number is serialized
		/// twice. Setting Order overwrites LineNumber.
		/// </summary>
		[IgnoreDataMember, ProtoMember(5), SubSonicIgnore]
		public uint Order
		{
			get { return (uint)this.LineNumber; }
			set { this.LineNumber = (int)value; }
		}

		[IgnoreDataMember, ProtoMember(6), Assignable]
		public List<Guid> Measurements
        {
            get
            {
				// The getter never returns null. A null assigned through the setter is replaced
				// here with a new empty list.
				if(measurements.IsNull())
				{
					measurements = new List<Guid>();
				}

				return measurements;
            }
			set
			{
				measurements = value;
			}
		} 

		public override void PrepareFirmware()
		{
			// Measurements must be filled before base.PrepareFirmware runs. The trim passes also
			// call this to fill Measurements before checking for unused lines.
			this.SetGroupLineMeasurementIds();

			base.PrepareFirmware();
		}

		private void SetGroupLineMeasurementIds()
        {
            // AnyXYPair lines store the first element of each pair. All other lines use
            // GetMeasurementIds, which gives null for readers or when there is no Store.
            if (Operation == InputOperator.AnyXYPair)
            {
                this.measurements = GetPairs(false);
                return;
            }
            measurements = GetMeasurementIds();
        }

		/// <summary>
		/// Expose the Pairs
		/// </summary>
		[IgnoreDataMember, ProtoMember (14), Assignable]
		public List<Guid> Pairs
        {
            get
            {
				// The getter returns the cached list when it is non-empty. For AnyXYPair it builds
				// the second elements of each pair. Any other operation gives null.
				if( (pairs_list.IsNotNull())&&(pairs_list.Count > 0) )
				{
					return pairs_list;
				}
				else if(Operation==InputOperator.AnyXYPair)
				{
					pairs_list = GetPairs(true);
				}
				else 
				{
					return null;
				}

				// GetPairs returns null without a Store, so this turns that case into an empty
				// list for AnyXYPair lines.
				if(pairs_list.IsNull())
				{
					pairs_list = new List<Guid>();
				}

				return pairs_list;
            }
			set
			{
				pairs_list = value;
			}
		}

		/// <summary>
		/// Used to handle getting the measurements to be written to a device
		/// </summary>
		/// <param name="isB"></param>
		/// <returns></returns>
		private List<Guid> GetPairs(bool isB)
		{			
			if(Store.IsNotNull())
			{
				// The tuple cache is filled once, from TagMeasurements matching this record's Id,
				// ModuleId, TagName and ChannelTypeId. Later changes to those fields do not
				// refresh it.
				if(pairs == null || pairs.Count == 0)
				{				
					var all = Store.All(new TagMeasurement() {  Id = Id, ModuleId = ModuleId, TagName = TagName, ChannelTypeId = ChannelTypeId } );

					pairs = TagMeasurement.GetPairs(all);
				}

				//Convert to List<Guid>

				return pairs.ConvertAll(p => isB ? p.Item2 : p.Item1).ToList();
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Used to handle getting the measurements to be written to a device
		/// </summary>
		/// <returns></returns>
		private List<Guid> GetMeasurementIds()
		{  
			// Only writers with a Store get ids. Readers and detached records return null, which
			// RemoveUnusedGroupLines sees only for writers.
			if ((Store != null) && (IsWrite)) 
			{				
				switch(InputType)
				{
				case BlockInput.SetInput:
					{ 
						//Set DC will have the measurementId
						//In this case the measurementId is inluded on the Tag.
						var tagMeasurements = Store.All(new TagMeasurement() {  Id = Id, ModuleId = ModuleId, TagName = TagName, ChannelTypeId = ChannelTypeId } );
						
						return tagMeasurements.Select(tm => tm.Measurement.Id).ToList();
					}
				
				case BlockInput.OperatorInput:
					{
						// Operator inputs take their ids from the InputIds of the SharedOrOutput
						// named by AssociatedSharedOrBlockId. If no such block exists, the result
						// is null.
						var mOper = Store.All(new SharedOrOutput()).FirstOrDefault(o => o.Id == AssociatedSharedOrBlockId);
						

						return (mOper != null ? mOper.InputIds : null);
					}				
				
				default:
					{
						// Other input types look up tag measurements by slot, channel and
						// SelectedMeasurementId, rather than by tag name as SetInput does.
						var tagMeasurements = Store.All(new TagMeasurement(SlotNumber, ChannelNumber, this.SelectedMeasurementId) { Id = this.Id }) ;
						
						return tagMeasurements.Select(tm => tm.Measurement.Id).ToList();
					}
				}
			}
			else
			{
				return null;
			}
		}
		
		[DataMember, ProtoMember(7)]
		public Guid InputBlockId
		{
			get { return this.inputBlockId; }
			set { this.inputBlockId = value; }
		}

		[DataMember, ProtoMember(8)]
		public Guid ModuleId
		{
			get { return this.moduleId; }
			set { this.moduleId = value; }
		}

		[DataMember, ProtoMember(9)]
		public string TagName
		{
			get { return tagName; }
			set { this.Set(ref tagName, value); }
		} 

		[DataMember, ProtoMember(10)]
		public Guid ChannelTypeId
		{
			get { return this.channelType; }
			set { Set(ref channelType, value); }
        }
		
		[DataMember, ProtoIgnore, SubSonicIgnore]
		public BlockInput InputType
		{
			get { return this.inputType; }
			set { this.Set(ref inputType, value); }
		}

		[IgnoreDataMember, ProtoMember(11)]
		public int InputTypeId
		{
			get { return (int)this.inputType; }
			set { this.InputType = (BlockInput)value; }
		}

		[DataMember, ProtoMember (12)]
		public int ChannelNumber
		{
			get { return this.channel_number; }
			set { Set(ref channel_number, value); }
		}

		[DataMember, ProtoMember(13)]
		public int SlotNumber
		{
			get { return this.slotNumber; }
			set { Set(ref slotNumber, value); }
		}
		
		[DataMember, ProtoMember(15), MinimumFeatureRevision(1, 1, true)]
		public bool Dependent
		{
			get { return this.dependent; }
			set { Set(ref dependent, value); }
		}
		
		[DataMember, ProtoMember(16)]
		public Guid SelectedMeasurementId
		{
			get { return this.measurementId; }
			set { this.measurementId = value; }
		}

		[IgnoreDataMember, ProtoMember(17), SubSonicIgnore]
		public bool IsMeasurementStatus
		{
			// Derived from SelectedMeasurementId. The setter discards its value, so deserializing
			// member 17 has no effect.
			get { return this.SelectedMeasurementId != Guid.Empty; }
			set { }
		}

		[DataMember, ProtoMember(18), MinimumFeatureRevision(4, 3, true, false)]
		public bool NotOKVotesTrue
		{
			get { return this.notOKVotesTrue; }
			set { Set(ref notOKVotesTrue, value); }
		}		
		
		[DataMember, ProtoMember(19), MinimumFeatureRevision(5, 1, true, false)]
		public bool BypassVotesTrue
		{
			get { return this.bypassVotesTrue; }
			set { Set(ref bypassVotesTrue, value); }
		}
		[DataMember, ProtoMember(20)]
		public Guid MachineInputId
		{
			get { return this.machineInputId; }
			set { Set(ref machineInputId, value); }
		}

		
		[DataMember, ProtoMember(21)]
		public uint MaxGroupLineConfig
		{
			// Returns the stored count. It is recalculated whenever either config property is set,
			// or when MaxGrouplineNumberConfig is read.
			get 
			{
				return this.maxGroupLineConfig;
			}
			set
			{
				// The assigned value is ignored. An active record with a parent and store gets
				// MaxLineNumber + 1 (32 for an eligible UMM module), anything else is reset to 16,
				// and on an exception the old value stays.
				try
				{
					if (UseActiveRecord && Parent.IsNotNull() && Store.IsNotNull())
					{
						var glMaxNum = MaxLineNumber(this.Parent, this.Store);
						Set(ref maxGroupLineConfig, Convert.ToUInt32(glMaxNum + 1));
					}
					else
					{
						this.Set(ref maxGroupLineConfig, 16u); //default
					}
				}
				catch(Exception e)
				{
					Log.AtError("Exception At MaxGroupLineConfig Set - " + 
								e.ToString(),"","");
				}
			}
		}

		[IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
		public uint MaxGrouplineNumberConfig
		{
			get
			{
				// This handles the case where the property is calculated but there is a catch to allow the GroupLine to continue loading.
				try
				{
					// Reading this property also refreshes the stored count whenever module
					// information is available. This getter checks ModuleInfo, whereas the setters
					// check Store.
					if (UseActiveRecord && Parent.IsNotNull() && Parent.ModuleInfo.IsNotNull())
					{
						var glMaxNum = MaxLineNumber(this.Parent, this.Store);
						Set(ref maxGroupLineConfig, Convert.ToUInt32(glMaxNum + 1));
					}
				}
				catch(Exception e)
				{
					Log.AtError("Exception At MaxGrouplineNumberConfig Get - " + 
								e.ToString(),"","");
				}
				
				// Converts the stored count back to a highest index, so 16 becomes 15 and 32
				// becomes 31.
				return (this.maxGroupLineConfig - 1);
			}
			set
			{ 
				// This handles the case where the property is calculated but there is a catch to allow the GroupLine to continue loading.
				try
				{
					// The assigned value is ignored here too. Unlike MaxGroupLineConfig, a record
					// that fails the conditions keeps its current count instead of being reset to
					// 16.
					if (UseActiveRecord && Parent.IsNotNull() && Store.IsNotNull())
					{
						var glMaxNum = MaxLineNumber(this.Parent, this.Store);
						Set(ref maxGroupLineConfig, Convert.ToUInt32(glMaxNum + 1));
					}
				}
				catch(Exception e)
				{
					Log.AtError("Exception At MaxGrouplineNumberConfig Set - " + 
								e.ToString(),"","");
				}
			}
		}
	
		[DataMember, ProtoMember(22)]
		public Guid OperatorBlockId
		{
			get { return this.operatorBlockId; }
			set { Set(ref operatorBlockId, value); }
		}

		[DataMember, ProtoMember(23)]
		public Guid SharedOrInputBlockId
		{
			get { return this.sharedOrInputBlockId; }
			set { Set(ref sharedOrInputBlockId, value); }
		}

		/// <summary>
		/// A non-empty value marks the line as shared, so the relay and state passes skip it.
		/// IsWrite then decides whether it must match a SharedOrOutput or a SharedOrInput.
		/// </summary>
		[DataMember, ProtoMember(24)]
		public Guid AssociatedSharedOrBlockId
		{
			get { return this.associatedSharedOrBlockId; }
			set { Set(ref associatedSharedOrBlockId, value); }
		}

		[DataMember, ProtoMember(25)]
		public Guid GroupLineNameAssociationId
		{
			get { return this.groupLineNameAssociationId; }
			set { Set(ref groupLineNameAssociationId, value); }
		}

		[DataMember, ProtoMember(26)]
		public Guid SegmentBlockId
		{
			get { return this.segmentBlockId; }
			set { Set(ref segmentBlockId, value); }
		}
		
		/// <summary>
		/// The static callback runs relays first, then states, then shared lines. Each pass loads
		/// its own lists from the store, after the previous pass has issued its DeleteMany.
		/// </summary>
		[Callback("Trim", IsStatic=true)]
		public void BeforeTrim()
		{
			GroupLine.TrimGroupLinesRelays(Store);
			GroupLine.TrimGroupLinesStates(Store);
			GroupLine.TrimGroupLinesShared(Store);
		}
		
		public static void TrimGroupLinesStates(IStore store)
		{
			var deletes = new List<Record>();                                                                      
			var allGroupLines = store.All(new GroupLine()).ToList();                                                                     
			// Only master machine inputs (Id equal to MasterId) are kept. A line pointing at a
			// non-master input is therefore treated as missing by RemoveUnusedStatesGroupLines.
			var allMachineInputs = store.All(new MachineInput()).Where(mi => mi.Id == mi.MasterId).ToList();       
			var allChannels = store.All(new Channel()).ToList();

			// Measurements are filled inside the store's cache action, before any removal rule
			// reads them.
			store.CacheAction(store.StoreType, () => { allGroupLines.Each(gl => { gl.PrepareFirmware(); }); } );
			

			var groupLinesStates = allGroupLines.Where(gl => gl.MachineInputId != Guid.Empty).ToList(); 
			
			// The steps share one working list. Delete removes each condemned line from it, so
			// later steps never see lines already marked for deletion.
			RemoveInvalidLines(deletes, groupLinesStates, store);
			RemoveUnusedStatesGroupLines(deletes, groupLinesStates, allMachineInputs, allChannels);
			RemoveDuplicateGroupLines(deletes, groupLinesStates);
			RemoveUnusedGroupLinesStates(deletes, groupLinesStates, store);

			if (deletes.Count > 0)
			{
				store.DeleteMany(deletes);
			}
		}
			
		public static void TrimGroupLinesRelays(IStore store)
		{
			var deletes = new List<Record>();                                                                      
			var allRelationships = store.All(new Relationship()).ToList();                                                                     
			var allGroupLines = store.All(new GroupLine()).ToList();
			
			// Relay lines are those with neither a machine input nor a shared block association.
			var allNonStatesNonSharedGroupLines = allGroupLines.Where(gl => gl.MachineInputId == Guid.Empty && gl.AssociatedSharedOrBlockId == Guid.Empty).ToList();
			
			store.CacheAction(store.StoreType, () => { allNonStatesNonSharedGroupLines.Each(gl => { gl.PrepareFirmware(); }); } );

				
			
			// The all-operand check runs first, so later pairing and duplicate checks see only the
			// lines that survive it.
			RemoveConflictingAllOperandGroupLines(deletes, allNonStatesNonSharedGroupLines, store);
			RemoveInvalidLines(deletes, allNonStatesNonSharedGroupLines, store);
			RemoveUnusedGroupLines(deletes, allNonStatesNonSharedGroupLines, store);
			RemoveDuplicateGroupLines(deletes, allNonStatesNonSharedGroupLines);
			RemoveUnrelatedGroupLines(deletes, allNonStatesNonSharedGroupLines, allRelationships);
			
			
			if (deletes.Count > 0)
			{
				store.DeleteMany(deletes);
			}
		}

		public static void TrimGroupLinesShared(IStore store)
		{
			var deletes = new List<Record>();                                                                      
			// The three lists are separate instances. A line deleted through the first list can
			// still show up in the reader or writer list, and Delete's Contains check keeps it
			// from being queued twice.
			var allSharedGroupLines = store.All(new GroupLine()).Where(gl => gl.AssociatedSharedOrBlockId != Guid.Empty).ToList();
			var allSharedOrInputBlockGroupLines = store.All(new GroupLine()).Where(gl => (gl.AssociatedSharedOrBlockId != Guid.Empty) && (gl.IsWrite == false) ).ToList();
			var allSharedOrOutputBlockGroupLines = store.All(new GroupLine()).Where(gl => (gl.AssociatedSharedOrBlockId != Guid.Empty) && (gl.IsWrite == true) ).ToList();
			var allRelationships = store.All(new Relationship()).ToList();                                                                     
			
			RemoveUnusedSharedGroupLines(deletes, allSharedGroupLines, store);
			RemoveInvalidLines(deletes, allSharedGroupLines, store);
			
			RemoveUnrelatedSharedOrInputGroupLines(deletes, allSharedOrInputBlockGroupLines, allRelationships);
			RemoveUnrelatedSharedOrOutputGroupLines(deletes, allSharedOrOutputBlockGroupLines, allRelationships);
			
			if (deletes.Count > 0)
			{
				store.DeleteMany(deletes);
			}
		}
		private static void RemoveConflictingAllOperandGroupLines(	List<Record> deletes,
																													List<GroupLine> group_lines,
																													IStore store)
		{
			foreach (var group_line in new List<GroupLine>(group_lines))
			{
				var inputBlock = store.Single<InputBlock>(group_line.InputBlockId);
				if ((inputBlock.IsNotNull())&&(inputBlock.Operation == InputOperator.All))
				{
					// For an input block using the All operation, exactly two lines must share
					// this line number. Any other count, such as three lines on number 4, removes
					// every line of that input block. Counts come from the working list, which
					// shrinks as deletions happen.
					var tempGroupLineList = group_lines.Where(gl => gl.LineNumber == group_line.LineNumber).ToList();
					if (tempGroupLineList.Count() != 2)
					{
						group_lines.Where(gl => gl.InputBlockId == group_line.InputBlockId).ToList()
						.Each(gl => GroupLine.Delete(gl, deletes, group_lines));
					}
				}
			}
		}
		
		private static void RemoveUnusedStatesGroupLines(	List<Record> deletes,
				List<GroupLine> groupLinesStates,
				List<MachineInput> allMachineInputs,
				List<Channel> allChannels)
		{

			// Selects lines whose master machine input exists but has no channel source, or whose
			// channel source matches no Channel. Both lists are built with ToList before anything
			// is deleted.
			var invalidGroupLinesStates = groupLinesStates.Where(
											gl => allMachineInputs.Any(machInput => machInput.Id == gl.MachineInputId &&
																	   (machInput.ChannelSourceId == Guid.Empty || !allChannels.Any(ch => ch.Id == machInput.ChannelSourceId))))
												.ToList();
			
			// Selects lines whose MachineInputId matches no master machine input.
			var missingMachineInputGroupLines = groupLinesStates.Where(
													gl => (gl.MachineInputId != Guid.Empty &&
															!allMachineInputs.Any(machInput => machInput.Id == gl.MachineInputId))).ToList();

			missingMachineInputGroupLines.Each(glDel => GroupLine.Delete(glDel, deletes, groupLinesStates));
			invalidGroupLinesStates.Each(glDel => GroupLine.Delete(glDel, deletes, groupLinesStates));
		}
		
		private static void RemoveUnusedSharedGroupLines(	List<Record> deletes,
															List<GroupLine> groupLinesShared,
															IStore store)
		{			
			var SharedOrInputBlocks = store.All(new SharedOrInput());
			var SharedOrOutputBlocks = store.All(new SharedOrOutput());
			
			/// join with groupLine.AssociatedSharedOrBlockId
			/// find the matching SharedOr(Input/Output)Block: if isWrite is true look
			/// for the element in the SharedOrOutputBlocks list, otherwise look for the element
			/// in the SharedOrInputBlocks list
			var groupLineWritersWithNonMatchingBlocks = groupLinesShared.Where(
				glShared => ((glShared.IsWrite == true) &&
						!SharedOrOutputBlocks.Any(sharedOrOutputBlock => sharedOrOutputBlock.Id == glShared.AssociatedSharedOrBlockId))).ToList();

			// Readers are matched against SharedOrInput ids, both through
			// AssociatedSharedOrBlockId.
			var groupLineReadersWithNonMatchingBlocks = groupLinesShared.Where(
				glShared => ((glShared.IsWrite == false) &&
						!SharedOrInputBlocks.Any(sharedOrInputBlock => sharedOrInputBlock.Id == glShared.AssociatedSharedOrBlockId))).ToList();
			
			groupLineWritersWithNonMatchingBlocks.Append(groupLineReadersWithNonMatchingBlocks);
			groupLineWritersWithNonMatchingBlocks.Each(glDel => GroupLine.Delete(glDel, deletes, groupLinesShared));
		}

		private static void RemoveUnrelatedSharedOrInputGroupLines(	List<Record> deletes,
																	List<GroupLine> groupLines,
																	List<Relationship> relationships)
		{
			foreach (var gl in new List<GroupLine>(groupLines))
			{
				// A shared reader stays only while some Relationship has its SharedOrInputBlockId
				// as parent.
				if (relationships.All(rel => rel.ParentId != gl.SharedOrInputBlockId))
				{
					GroupLine.Delete(gl, deletes, groupLines);
				}
			}
		}

		private static void RemoveUnrelatedSharedOrOutputGroupLines(	List<Record> deletes,
																		List<GroupLine> groupLines,
																		List<Relationship> relationships)
		{
			foreach (var gl in new List<GroupLine>(groupLines))
			{
				// A shared writer stays if its input block, operator block or segment block is the
				// parent of a Relationship whose child is the associated shared block. It is
				// removed only when none of the three qualifies.
				bool inputBlockInRelationships = relationships.Any(rel => rel.ParentId == gl.InputBlockId && rel.ChildId == gl.AssociatedSharedOrBlockId);
				bool outputBlockInRelationships = relationships.Any(rel => rel.ParentId == gl.OperatorBlockId && rel.ChildId == gl.AssociatedSharedOrBlockId);
				bool segmentBlockInRelationships = relationships.Any(rel => rel.ParentId == gl.SegmentBlockId && rel.ChildId == gl.AssociatedSharedOrBlockId);

				if(!(inputBlockInRelationships || outputBlockInRelationships || segmentBlockInRelationships))
				{
					GroupLine.Delete(gl, deletes, groupLines);
				}
			}
		}

		private static void RemoveInvalidLines(	List<Record> deletes,
												List<GroupLine> group_lines,
												IStore store)
		{			
			var allModules = store.All(new Module()).ToList();
			var allSAMModules = store.All(new Module()).Where(item => ConfigurationRetrieve.IsModuleOfTypeSAM(item.TypeId)).ToList();
			
			// Iterates a copy because RemoveInvalidReaderWriters removes entries from group_lines
			// as it goes.
			foreach (var group_line in new List<GroupLine>(group_lines))
			{
				RemoveInvalidReaderWriters(deletes, group_lines, group_line, allModules, allSAMModules);
			}
		}
		
		private static void RemoveInvalidReaderWriters(	List<Record> deletes,
														List<GroupLine> group_lines,
														GroupLine group_line,
														List<Module> allModules,
														List<Module> samModules)
		{
			// SingleOrDefault gives null when no module has the id. In that case the module-slot
			// check below is skipped.
			Func<Guid, Module> GetModule = moduleId => allModules.Where(mod => mod.Id == moduleId).SingleOrDefault();

			var glModule = GetModule(group_line.ModuleId);

			// A writer whose module's SlotNumberUI matches any SAM module's slot is removed.
			// Readers in those slots are kept by this rule.
			if (glModule != null && samModules.Any(sm => sm.SlotNumberUI == glModule.SlotNumberUI) && group_line.IsWrite)
			{
				GroupLine.Delete(group_line, deletes, group_lines);
			}

			if (group_line.MachineInputId == Guid.Empty && group_line.AssociatedSharedOrBlockId == Guid.Empty)
			{
				if ((!group_line.isWrite) && (!group_lines.Any(gl => gl.isWrite && gl.LineNumber == group_line.LineNumber)))
				{
					GroupLine.Delete(group_line, deletes, group_lines);
				}
				if ((group_line.isWrite) && (!group_lines.Any(gl => !gl.isWrite && gl.LineNumber == group_line.LineNumber)))
				{
					GroupLine.Delete(group_line, deletes, group_lines);
				}
			}
		}

		private static void Delete(GroupLine group_line, List<Record> deletes, List<GroupLine> group_lines){
			// Repeated calls for the same line do nothing, so several rules can condemn a line
			// without queuing it twice.
			if (!deletes.Contains(group_line)) 
			{
				deletes.Add(group_line);
				// Taking the line out of the working list makes later checks in the same pass,
				// such as pairing counts, ignore it.
				group_lines.Remove(group_line);
			}

		}

		private static void RemoveUnusedGroupLines(	List<Record> deletes,
													List<GroupLine> group_lines,
													IStore store)
		{
			foreach (var group_line in new List<GroupLine>(group_lines))
			{
				var inputBlock = store.Single<InputBlock>(group_line.InputBlockId);

				if (group_line.IsWrite)
				{
					var measurementIds = group_line.Measurements;
					// A writer is removed when it has no measurements, when its input block is
					// missing, or when the block is active and has no outputs. It is also removed
					// when the block differs in channel number, slot, channel type, source tag,
					// severity or operation.
					if ( (measurementIds == null || measurementIds.Count() == 0) ||
						 (inputBlock.IsNull() ||
							((inputBlock.UseActiveRecord) &&
							  (inputBlock.Outputs.Any() == false)) ||
						 (inputBlock.Number != group_line.ChannelNumber 		||
						  inputBlock.SlotNumber != group_line.SlotNumber 		||
						  inputBlock.ChannelTypeId != group_line.ChannelTypeId 	||
						  inputBlock.Source != group_line.TagName				||
						  inputBlock.Severity != group_line.Severity			||
						  inputBlock.Operation != group_line.Operation)) )
					{
						GroupLine.Delete(group_line, deletes, group_lines);
				       
						// The reader paired with a removed writer (same input block and line
						// number) goes with it.
						var relatedReadGroupLine = group_lines.FirstOrDefault(g => g.InputBlockId == group_line.InputBlockId && g.LineNumber == group_line.LineNumber && !g.IsWrite);
						relatedReadGroupLine.IsNotNull().If(() 
					      => { GroupLine.Delete(relatedReadGroupLine, deletes, group_lines);	});

					}
				}
				else if(inputBlock.IsNull())
				{
					GroupLine.Delete(group_line, deletes, group_lines);
				}
			}
		}

		private static void RemoveUnusedGroupLinesStates(	List<Record> deletes,
															List<GroupLine> group_lines,
															IStore store)
		{
			foreach (var group_line in new List<GroupLine>(group_lines))
			{
				var machInput = store.Single<MachineInput>(group_line.MachineInputId);
				var module = store.Single<Module>(group_line.ModuleId);
  
				// A state line survives only if its machine input and module both exist and the
				// module's TypeId equals UMM_TYPE_ID.
				if ((machInput.IsNull()) || (module.IsNull()) || (module.TypeId != ConfigurationRetrieve.UMM_TYPE_ID))
				{
					GroupLine.Delete(group_line, deletes, group_lines);
				}
			}
		}

		private static void RemoveUnrelatedGroupLines(	List<Record> deletes,
														List<GroupLine> groupLines,
														List<Relationship> relationships)
		{
			foreach (var gl in new List<GroupLine>(groupLines))
			{
				// A relay line is removed when no Relationship has its input block as parent.
				if (relationships.All(rel => rel.ParentId != gl.inputBlockId))
				{
					GroupLine.Delete(gl, deletes, groupLines);
				}
			}
		}

		private static void RemoveDuplicateGroupLines(	List<Record> deletes,
														List<GroupLine> group_lines)
		{
			// For each line number, the first input block in list order keeps its lines, and the
			// lines of every other input block on that number are deleted.
			foreach (var group_lines_group in group_lines.GroupBy(g => g.LineNumber).Select(gp => new {Key = gp.Key, Group = gp}))
			{
				group_lines_group.Group
					.GroupBy(g => g.InputBlockId)
					.Select(id_gp => new {Key = id_gp.Key, Group = id_gp})
					.Skip(1)
					.Each(g => {
							g.Group.Each(gItem => {GroupLine.Delete(gItem, deletes, group_lines);});
						});
				foreach (var ele in group_lines_group.Group.GroupBy(g => g.InputBlockId).Select(gp => new {Key = gp.Key, Group = gp}))
				{
					ele.Group.GroupBy(g => g.ModuleId).Select(id_gp => new {Key = id_gp.Key, Group = id_gp})
															.Each(bp => bp.Group.Skip(1).Each(dupeModGroupLine => GroupLine.Delete(dupeModGroupLine, deletes, group_lines)));
				}
			}
		}
		
		/// <summary>
		/// Alias of ModuleId that marks the owning Module for the parent relation. Reading or
		/// writing it changes ModuleId.
		/// </summary>
		[SubSonicIgnore]
		[Parent(typeof(Module))]
		[DualPurpose("ModuleId")]
		public Guid ParentId
		{
			get => this.ModuleId;
			set => this.ModuleId = value;
		}

		/// <summary>
		/// Resolves the owning Module from ModuleId through ResolveFromAttribute. The validations
		/// and limit helpers all reach module information through it.
		/// </summary>
		[IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
		[Value(Name = "ModuleId")]
		public Module Parent => this.ResolveFromAttribute(() => Parent);

		[IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
		[Value(Name = "ChannelTypeId")]
		public ChannelType ChannelType => this.ResolveFromAttribute(() => this.ChannelType, Metadata.Store);

		private string GetIsReadOrWrite(GroupLine groupLine)
		{
			if (groupLine.IsWrite)
			{
				return "Is Writer";
			}
			else
			{
				return "Is Reader";
			}
		}
		
		/// <summary>
		/// Null becomes "NULL" and an empty string becomes "EMPTY", and each part ends with ", ".
		/// For example, ("TagName: ", "") gives "TagName: EMPTY, ".
		/// </summary>
		private string WriteNotNull(string label, object source)
		{
			var result = string.Empty;
			
			if ( source.IsNull() )
			{
				result = "NULL";
			}
			else if ( source.ToString() == string.Empty )
			{
				result = "EMPTY";
			}
			else
			{
				result = source.ToString();
			}
			return label + result + ", ";
		}
		
		[IgnoreDataMember, SubSonicIgnore]
		public object RelativeId
		{
			get
			{
				// Without a resolved Parent the text is empty. Otherwise it starts on a new line
				// and shows ChannelNumber one-based, so channel 0 appears as 1.
				if(this.Parent == null)
				{
					return string.Empty;
				}

				return Environment.NewLine
						+ WriteNotNull("Operation: ",		this.Operation)
						+ WriteNotNull(" Severity: ",		this.Severity)
						+ WriteNotNull(" TagName: ",		this.TagName)
						+ WriteNotNull(" InputType: ",		this.InputType)
						+ WriteNotNull(" ChannelType: ",	this.ChannelType)
						+ WriteNotNull(" NotOkVotesTrue: ", this.NotOKVotesTrue)
						+ WriteNotNull(" BypassVotesTrue: ",this.BypassVotesTrue)
						+ WriteNotNull(" SourceSlot: ",		this.Parent.SlotNumberUI)
						+ WriteNotNull(" ChannelNumber: ",	(this.ChannelNumber + 1))
						+ WriteNotNull(" LineNumber: ",		this.LineNumber)
						+ WriteNotNull(" Direction: ",		GetIsReadOrWrite(this));
			}
		}
		
		/// <summary>
		/// Returns the InputBlock named by InputBlockId, whereas the Parent property returns the
		/// Module.
		/// </summary>
		public Record GetParent()
		{
			return this.Store.Single<InputBlock>(InputBlockId);
		}

		public override string ToString()
		{
			return "LineNumber: " + this.LineNumber;
		}
		
		public bool LineNumberIsValid(int lineNumber)
		{
			bool LineNumberIsValid = false;
			//If Module Is Connected 
			if (this.Parent.IsNotNull() && this.Parent.ModuleInfo.IsNotNull())
			{
				// Valid means inside the mask's bit range, not negative, and backed by a set bit;
				// mask bits 0 to 18 make 18 valid and 19 invalid.
				var groupLineMask = new BitArray(BitConverter.GetBytes(this.Parent.ModuleInfo.GrouplineMask));

				if ( (lineNumber <= groupLineMask.Length - 1) && (lineNumber>=0) && (groupLineMask[lineNumber]))
				{
					LineNumberIsValid = true;
				}
			}
			//If Module Not Connected 
			else if (DeviceSelector.Selector.IsConnected.Not() || Parent.IsNull() || Parent.ModuleInfo.IsNull())
			{
				//16 Valid Group Lines
				var backupGroupLineMask = new BitArray(BitConverter.GetBytes(65535));

				if ((lineNumber <= backupGroupLineMask.Length - 1) && (lineNumber>=0) && (backupGroupLineMask[lineNumber]))
				{
					LineNumberIsValid = true;
				}
			}
			return LineNumberIsValid;
		}
		
		public bool LineNumberIsValid()
		{
			//If Module Is Connected 
			bool LineNumberIsValid = false;
			// Same rule as the overload above, applied to this record's own LineNumber.
			if (this.Parent.IsNotNull() && this.Parent.ModuleInfo.IsNotNull())
			{
				var groupLineMask = new BitArray(BitConverter.GetBytes(this.Parent.ModuleInfo.GrouplineMask));

				if ( (LineNumber <= groupLineMask.Length - 1) && (LineNumber>=0) && (groupLineMask[LineNumber]))
				{
					LineNumberIsValid = true;
				}
			}
			//If Module Not Connected 
			else if (DeviceSelector.Selector.IsConnected.Not() || Parent.IsNull() || Parent.ModuleInfo.IsNull())
			{
				//16 Valid Group Lines
				var backupGroupLineMask = new BitArray(BitConverter.GetBytes(65535));

				if ((LineNumber <= backupGroupLineMask.Length - 1) && (LineNumber>=0) && (backupGroupLineMask[LineNumber]))
				{
					LineNumberIsValid = true;
				}
			}
			return LineNumberIsValid;
		}

		Advisory ValidateGroupLineMaximum(IStore store)
		{
			//sets the advisory message
			string advisory = string.Empty;
			AdvisoryType adType = AdvisoryType.Error;

			// The same finding is reported as a Warning while no device is connected and as an
			// Error once one is.
			if ( DeviceSelector.Selector.IsConnected.Not() )
			{
				adType = AdvisoryType.Warning;
			}

			var highestGLNum = 0;
			if ( this.Parent.IsNotNull() )
			{
				//finds the bit of the furthest group line 
				var existingGroupLines = store.All(new GroupLine()).Where(g => g.ParentId == this.ParentId);
				if ( existingGroupLines.Count() > 0 )
				{
					highestGLNum = existingGroupLines.Max(g => g.LineNumber);
				}
				var furthestBitSet = GetLastSetBit();

				// Fires when this module's highest line number is not valid and its mask's top bit
				// is 15 or lower. Example: a non-UMM module without ModuleInfo whose highest line
				// is 17 fails the 16-bit fallback while GetLastSetBit gives 15.
				if (!(LineNumberIsValid(highestGLNum) || (furthestBitSet > GroupLine.standardMaxLineNumber))) //false if a grouple num is too high
				{
					// A number beyond the absolute cap (18, or 31 for UMM types) gets an empty
					// text. Otherwise the message names the first failing requirement, checked in
					// the order hardware, firmware, personality.
					if (!ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Parent) && highestGLNum > GroupLine.increasedMaxLineNumber
					|| ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Parent)  && highestGLNum > GroupLine.waveformSLEnabledIncreasedMaxLineNumber)
					{
						advisory = string.Empty;
						
					}
					else if ( ModuleHardwareEligibleForIncreasedGroupLinesMaximum(Parent.ModuleInfo).Not() ) // no HW upgrade
					{
						// The translated text has its <br/> tokens turned into newlines and the
						// module's slot number filled in. The 17 example above lands here, because
						// null module information fails the hardware check.
						advisory = string.Format(GrouplinesOverMaxHardwareLimited.Translate().Replace(@"<br/>", Environment.NewLine),
										 		 this.Parent.SlotNumberUI);
					}
					else if( ModuleFirmwareEligibleForIncreasedGroupLinesMaximum(Parent.ModuleInfo).Not() ) //no Fw upgrade
					{
						advisory = string.Format(GrouplinesOverMaxFirmwareLimited.Translate().Replace(@"<br/>", Environment.NewLine),
												 this.Parent.SlotNumberUI);
					}
					else //need Personality Change
					{
						advisory = string.Format(GrouplinesOverMaxPersonalityLimited.Translate().Replace(@"<br/>", Environment.NewLine),
												 this.Parent.SlotNumberUI);
					}
					// Set whenever the condition fires, including when the advisory text is empty.
					SetupNeedsGroupLineSort = true;
				}
			}
			return new Advisory(this.Id, 
								"GroupLine", 
								advisory, 
								GrouplinesOverMaxHardwareLimited,  
								typeof(GroupLine), adType);
		}
		
		public string GroupLineVerboseValidationErrorMessage(IStore store)
		{
			string retVal = string.Empty;
			var highestGLNum = 0;
			// Makes the same decision as ValidateGroupLineMaximum, but returns only the message
			// text and leaves SetupNeedsGroupLineSort alone.
			var existingGroupLines = store.All(new GroupLine()).Where(g => g.ParentId == this.ParentId);
			if ( existingGroupLines.Count() > 0 )
			{
				highestGLNum = existingGroupLines.Max(g => g.LineNumber);
			}
			var furthestBitSet = GetLastSetBit();
			if (!(LineNumberIsValid(highestGLNum) || (furthestBitSet > GroupLine.standardMaxLineNumber))) //false if a grouple num is too high
			{
				if (!ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Parent) && highestGLNum > GroupLine.increasedMaxLineNumber
                || ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Parent)  && highestGLNum > GroupLine.waveformSLEnabledIncreasedMaxLineNumber)
                {
					retVal = string.Empty;
					
                }
				else if ( ModuleHardwareEligibleForIncreasedGroupLinesMaximum(Parent.ModuleInfo).Not() ) // no HW upgrade
				{
					retVal = string.Format(GrouplinesOverMaxHardwareLimited.Translate().Replace(@"<br/>", Environment.NewLine),
									 		 this.Parent.SlotNumberUI);
				}
				else if( ModuleFirmwareEligibleForIncreasedGroupLinesMaximum(Parent.ModuleInfo).Not() ) //no Fw upgrade
				{
					retVal = string.Format(GrouplinesOverMaxFirmwareLimited.Translate().Replace(@"<br/>", Environment.NewLine),
											 this.Parent.SlotNumberUI);
				}
				else //need Personality Change
				{
					retVal = string.Format(GrouplinesOverMaxPersonalityLimited.Translate().Replace(@"<br/>", Environment.NewLine),
											 this.Parent.SlotNumberUI);
				}
			}
			return retVal;
		}

		public Advisory ClearInputBlockGroupLinesVerboseErrorAdvisories(IStore store)
		{
			string advisory = string.Empty;
			
			// An advisory with empty text, keyed by the input block and the limit key with
			// SlotNumber appended. ClearInputBlockGroupLinesVerboseWarningAdvisories builds the
			// same advisory as a Warning.
			return new Advisory(this.InputBlockId,
								"InputBlock",
								advisory,
								GrouplinesOverMaxHardwareLimited + this.SlotNumber.ToString(),
								typeof(InputBlock),
								AdvisoryType.Error);
		}
		
		public Advisory ClearInputBlockGroupLinesVerboseWarningAdvisories(IStore store)
		{
			string advisory = string.Empty;
			
			return new Advisory(this.InputBlockId,
								"InputBlock",
								advisory,
								GrouplinesOverMaxHardwareLimited + this.SlotNumber.ToString(),
								typeof(InputBlock),
								AdvisoryType.Warning);
		}
		
		public Advisory ValidateInputBlockGroupLines(IStore store)
		{
			string advisory = GroupLineVerboseValidationErrorMessage(store);
			AdvisoryType adType = AdvisoryType.Error;

			if ( DeviceSelector.Selector.IsConnected.Not() )
			{
				adType = AdvisoryType.Warning;
			}
			
			var highestGLNum = 0;
			var existingGroupLines = store.All(new GroupLine()).Where(g => g.ParentId == this.ParentId);
			if ( existingGroupLines.Any() )
			{
				highestGLNum = existingGroupLines.Max(g => g.LineNumber);
			}
            // A highest number beyond the absolute cap is always an Error, even while
            // disconnected.
            if (!ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Parent) && highestGLNum > GroupLine.increasedMaxLineNumber
			|| ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Parent)  && highestGLNum > GroupLine.waveformSLEnabledIncreasedMaxLineNumber)
			{
				adType = AdvisoryType.Error;
				
			}

			// Among lines of the same input block, the first one per module is kept and this
			// record's position gives the key suffix. IndexOf gives -1 when this record is not
			// among those kept.
			var requestedGroupLineNumber = 
				Store.All((new GroupLine()))
				.Where(gl => gl.InputBlockId == this.InputBlockId)
				.DistinctBy(gl => gl.ParentId).ToList().IndexOf(this);

			if(advisory != string.Empty)
			{
				GroupLine.SetupNeedsGroupLineSort = true;
			}

			return new Advisory(this.InputBlockId,
								"InputBlock",
								advisory,
								GrouplinesOverMaxHardwareLimited + requestedGroupLineNumber.ToString(),
								typeof(InputBlock),
								adType);
		}
		
		public Advisory ValidateMachineInputGroupLines(IStore store)
		{
			string advisory = GroupLineVerboseValidationErrorMessage(store);
			AdvisoryType adType = AdvisoryType.Error;

			if ( DeviceSelector.Selector.IsConnected.Not() )
			{
				adType = AdvisoryType.Warning;
			}
			
			var highestGLNum = 0;
			var existingGroupLines = store.All(new GroupLine()).Where(g => g.ParentId == this.ParentId);
			if ( existingGroupLines.Any() )
			{
				highestGLNum = existingGroupLines.Max(g => g.LineNumber);
			}
			// Unlike the input-block version, this compares the record's own LineNumber, not the
			// module's highest, against the cap.
			if (!ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Parent) && LineNumber > GroupLine.increasedMaxLineNumber
            || ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(Parent)  && LineNumber > GroupLine.waveformSLEnabledIncreasedMaxLineNumber)
            {
				adType = AdvisoryType.Error;
				
            }
			
			if(advisory != string.Empty)
			{
				GroupLine.SetupNeedsGroupLineSort = true;
			}
			return new Advisory(this.MachineInputId,
								"MachineInput",
								advisory,
								GroupLine.GrouplinesOverMaxHardwareLimited,
								typeof(MachineInput),
								adType);
		}

		private bool samFirmwareViableForGroupLineWFSL(ModuleInformation moduleInfo)
		{
			int moduleFWMajor = moduleInfo.FirmwareMajorRevision;
			int moduleFWMinor = moduleInfo.FirmwareMinorRevision;
			int moduleFWBuild = moduleInfo.FirmwareBuildNumber;

			// Version must be above 7.10, or exactly 7.10 with a build of at least 9029; 7.10.9028
			// fails, 7.10.9029 passes and 7.11.0 passes.
			if(((moduleFWMajor >  increasedGroupLineFirmwareMajorRevision) ||
			   ((moduleFWMajor == increasedGroupLineFirmwareMajorRevision) && (moduleFWMinor >  increaedGroupLineFirmwareMinorRevision)) ||
			   ((moduleFWMajor == increasedGroupLineFirmwareMajorRevision) && (moduleFWMinor == increaedGroupLineFirmwareMinorRevision) && (moduleFWBuild >= 9029))))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private bool samHardwareViableForGroupLineWFSL(ModuleInformation moduleInfo)
		{
			string moduleHWPartNumber = moduleInfo.PartNumber.Trim();
			string currTargetPartNumber = "C106456.001";

			// Only the one fixed part-number literal qualifies, compared after trimming. Any other
			// part number gives false without a parse.
			if(moduleHWPartNumber == currTargetPartNumber)
			{
				int moduleHWRevNum = 0;
				int currTargetRevNum = 12;
				// A null revision becomes an empty string, so it fails to parse; that failure is
				// logged and gives false. A revision of " 12 " passes after trimming, while "A"
				// fails.
				bool success = Int32.TryParse((moduleInfo.Revision ?? string.Empty).Trim(), out moduleHWRevNum);
				if(!success)
				{
					Log.AtError("Failed To Parse SAM HardWare PartNumber/Revision: " + moduleHWPartNumber +
								" VS " + moduleInfo.Revision, "", "");
					return false;
				}
				else
				{
					return moduleHWRevNum >= currTargetRevNum;
				}
			}
			else
			{
				return false;
			}
		}
		
		public Advisory ValidatePrimarySAMHardwareForWaveformSyncLines(IStore store)
		{
			string samSwAdvisory = string.Empty;
			

			// Checked only while a device is connected and only for lines above 18. With no
			// matching module or no ModuleInfo, the advisory text stays empty.
			if(DeviceSelector.Selector.IsConnected == true)
			{
				int currLineNumber = this.LineNumber;
				if(currLineNumber > GroupLine.increasedMaxLineNumber) //check  if using waveform sync lines
				{
					Module samModule = store.All(new Normevex.Core.Domain.Module()).Where(module => 
											ConfigurationRetrieve.IsModuleOfTypePrimarySAM(module)).FirstOrDefault();
					if(samModule.IsNotNull())
					{
						if(samModule.ModuleInfo.IsNotNull())
						{
							if(this.samHardwareViableForGroupLineWFSL(samModule.ModuleInfo) == false)
							{
								samSwAdvisory = GroupLine.PrimarySamHwOutdatedForWaveformSyncLines.Translate();
							}
						}
					}
				}
			}

			return new Advisory(this.Id,
								"GroupLine",
								samSwAdvisory,
								GroupLine.PrimarySamHwOutdatedForWaveformSyncLines,
								typeof(GroupLine));
		}

		public Advisory ValidateSecondarySAMHardwareForWaveformSyncLines(IStore store)
		{
			string samSwAdvisory = string.Empty;

			if(DeviceSelector.Selector.IsConnected == true)
			{
				int currLineNumber = this.LineNumber;
				if(currLineNumber > GroupLine.increasedMaxLineNumber) //check  if using waveform sync lines
				{
					// The secondary module is the one with SAM_TYPE_ID in the SecondarySAMSlotUI
					// slot.
					Module samModule = store.All(new Normevex.Core.Domain.Module()).Where(module => 
											(module.TypeId == ConfigurationRetrieve.SAM_TYPE_ID) && (module.SlotNumberUI == ConfigurationRetrieve.SecondarySAMSlotUI)).FirstOrDefault();
					if(samModule.IsNotNull())
					{
						if(samModule.ModuleInfo.IsNotNull())
						{
							if(this.samHardwareViableForGroupLineWFSL(samModule.ModuleInfo) == false)
							{
								samSwAdvisory = GroupLine.SecondarySamHwOutdatedForWaveformSyncLines.Translate();
							}
						}
					}
				}
			}

			return new Advisory(this.Id,
								"GroupLine",
								samSwAdvisory,
								GroupLine.SecondarySamHwOutdatedForWaveformSyncLines,
								typeof(GroupLine));
		}

		private Advisory CheckOneToOneRelationshipIfNotOkOrBypassVotesTrue(IStore store)
		{
			string advisory = string.Empty;
			if(NotOKVotesTrue || BypassVotesTrue)
			{
				int matchingLineNumberGroupLines = store.All(new GroupLine()).Where(g => g.LineNumber == this.LineNumber
																					&& g.IsWrite == true).Count();
				if(matchingLineNumberGroupLines > 1)
				{
					advisory = GroupLine.OnlyOneWriterForNotOkOrBypassVotesTrue.Translate();
				}
			}
			return new Advisory(this.Id,
								"GroupLine",
								advisory,
								GroupLine.OnlyOneWriterForNotOkOrBypassVotesTrue,
								typeof(GroupLine));
		}

		public override IList<Func<IStore, Advisory>> GetValidations()
        {	
			// A new helper wraps this record on each call. The returned checks each take the store
			// and give back an Advisory, and they are listed in the order shown.
			var fsValidationHelper = new GroupLineSourceValidationFS(this);

            return new List<Func<IStore, Advisory>>()
            {
				fsValidationHelper.FSCheckOnlyOneWriter,
				ValidateGroupLineMaximum,
				ValidatePrimarySAMHardwareForWaveformSyncLines,
				ValidateSecondarySAMHardwareForWaveformSyncLines,
				CheckOneToOneRelationshipIfNotOkOrBypassVotesTrue
			};
        }
	
	}
}

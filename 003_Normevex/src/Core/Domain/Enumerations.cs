using System;

namespace Normevex.Core.Domain
{
	/// <summary>
	/// Numbering starts at 1 for Slot2, so each member's value is its slot number minus one (Slot2
	/// = 1, Slot16 = 15); members added in the middle shift every later value.
	/// </summary>
	public enum AllMonitorSlotNumbers
	{
		Slot2 = 1,
		Slot3,
		Slot4,
		Slot5,
		Slot6,
		Slot7,
		Slot8,
		Slot9,
		Slot10,
		Slot11,
		Slot12,
		Slot13,
		Slot14,
		Slot15,
		Slot16,
	}

	public enum BlockInput
	{
		ChannelInput,
		SetInput,
		OperatorInput,
		VisionInput,
	}

	public enum BlockOperator
	{
		And,
		Or,
		Not = 4,
	}

	public enum BooleanEnum
	{
		True = 1,
		False = 0,
	}

	public enum Booleans
	{
		True,
		False
	}

	public enum ChannelPairOrder
	{
		YBeforeX,
		XBeforeY
	}

	public enum ChannelViewTypes
	{
		ChannelBarRack,
		Tabuloid,
		ChannelBarMachine,
	}

	public enum CoefficientType
	{
		mV_C, C_mV, R_C
	}

    public enum CollectionStatus
    {
        Stopped,
        Updating,
        Collecting,
        InError
    }

	public enum CompressorMapScanTime
	{
		None = 0,
		OneHundredMilliseconds = 100,
		OneSecond = 1000,
		TenSeconds = 10000,
		OneHour = 3600000       // 1000 * 3600. The 1000 is due to reading values from file, units is milliseconds
	}

	public enum ConnectorDeviceType
	{
		Vc8k,
		Vcm3,
		Vc6k,
		Vi6080,
		BkvCollect,
		Wireless,
		Unknown
	}

	public enum DataLinkStatusType
	{
		AdapterOverall,
		RackToAdapter,
		AFToAdapter,
		Backup,
		SDCard,
		HD,
		Modbus,
	}

    public enum DataStatus
    {
        Invalid = -1,
        NoData = 0,
        /// <summary>
        /// Inactive is bit 0 and Valid is bit 1, so a record can carry both; NoData (0) is the
        /// absence of every bit.
        /// </summary>
        Inactive = 1, //Indicates if TimeRecord is Active and being updated during collection
        Valid = 2, // Indicates once data has come in for the TimeRecord during collection. NOTE: This is not the same as !Invalid
        AlertQualifying = 4,// Is a Alert1 setpoint that is qualifying
        DataStatusChannelAlert = 8,// Is a Alert1 Setpoint that is alarming
        DangerQualifying = 16, // Is a Danger setpoint that is qualifying
        DataStatusChannelDanger = 32, // Is a Danger setpoint that is alarming.
        NotOK = 64,
        TimedFaultDefeat = 128,
        Bypass = 256, // Channel Bypass Status Bit
        DataStatusTripMultiply  = 512, // Trip Multiply bit
        DataStatusInhibitDanger  = 1024, // Inhibit Danger status bit
        DataStatusInhibitAlert  = 2048, // Inhibit Alert status bit
        Underspeed  = 4096, // Speed was under minimum threshold
        OverSpeed  = 8192, // Speed is over maximum threshold
        DeltaSpeed  = 16384, // Delta speed change during trigger
        BackupPhaseTrigger  = 32768, // TimeRecord used backup phase trigger
        DataLinkFault  = 65536, // Datalink connection faulted
        BelowMinimumAmplitude  = 131072, // Below the minimum amplitude threshold
        Overrange  = 262144, // Data value didn't fit in datatype storage
        TestMode  = 524288, //  Calibration test
        CalibrationMode  = 1048576, // Calibration Mode
        /// <summary>
        /// StateBit0 to StateBit3 are four adjacent bits (bits 21 to 24) that may hold a small
        /// state number, for example (status &gt;&gt; 21) &amp; 0xF.
        /// </summary>
        StateBit0 = 2097152,
        StateBit1 = 4194304,
        StateBit2 = 8388608,
        StateBit3 = 16777216,
        ClientBypass = 33554432,									// Individual Channel global bypass (client initiated).
		MeasurementStatusAlert  = 67108864, // Aggregate of All channels Alert status bit
        MeasurementStatusDanger  = 134217728, // Aggregate of All channels Danger status bit
        /// <summary>
        /// Bit 28 (268435456) marks a value that is not a fresh sample: an old value
        /// carried forward (LastValue), or data that has expired. Callers test Old | Expired as
        /// one flag, so the names share the bit.
        /// </summary>
        Old = 268435456,
        Expired = Old,
        LastValue = Old,
        TurboWaveformData = 536870912, //Aggregate of TurboArt waveform data. 
        ForcedWaveform = 1073741824,
        /// <summary>
        /// Link states of a rack connection, written as combinations of the bits above: no bit
        /// set is Normal, a disconnected link is a data link fault, a rack processing its
        /// configuration is valid and being updated, and a backlog being overwritten is valid but
        /// not OK.
        /// </summary>
        Normal = NoData,
        NotCollected = NoData,
        Disconnected = DataLinkFault,
        Processing = Valid | Inactive,
        Overwriting = Valid | NotOK,
        /// <summary>
        /// No compensation could be applied to the value; bit 31, the last free one.
        /// </summary>
        Nocomp = int.MinValue,
    }

    public enum DataStatusTwo
    {
        IsTripMultiplied = 1,  // Is TripMultipled
        IsClientTripMultipleEnabled = 2, // Client is enabling trip multiple over ride
        IsRackInhibited = 4, // Is Rack Inhibited
        IsCommFault = 8,  // Network or internal comm failure
        IsGeneralFault = 16, // General datalink fault
        IsPowerOne = 32, // Power 1
        IsPowerTwo = 64, // Power 2
        BNCOne = 128, // Reset Progress Indication 
        BNCTwo = 256,
        BNCThree = 512, // Pulse Progress
        NewDataAvailable = 1024,  // New Data Indication.  Alert & Danger information.
        SpecialAlarmInhibitContact = 2048,  // Alarms Inhibited
        /// <summary>
        /// Bits 12 to 15 (4096 to 32768) are unassigned between SpecialAlarmInhibitContact and
        /// IsNtpCommFault.
        /// </summary>
        IsNtpCommFault = 65536, // NTPD fault bit
        SDCardPresent = 131072,
        SDCardLocked = 262144,
        SDCardFailed = 524288,
        SDCardBusy = 1048576,
        SDCardOverwriting = 2097152,
        ComExpressFailure = 4194304,
    }

    public enum DataType
    {
        String,
        Float,
        Bool,
        Enum,
        Int,
        Undefined,
        FloatArray,
        Double,
        Guid,
        Long,
        Element,
        StringM,
        Reference
    }

	public enum DatabaseConnectionStatus
	{
		NotConnected,
		ReAuthenticated,
		Connected
	}

    public enum DefinitionDiscreteInputValues
    {
        Inactive,
        Active,
        UndefinedDiscreteInput = -1,
    }

    public enum DefinitionSpeedDirectionValues
    {
        UnknownState = 0,
		SteadyState,
		Accelerating,
		Decelerating,
		UndefinedSpeedDirection = -1,
	}

	public enum DefinitionType
	{
		DefinitionTypeEqual,
		DefinitionTypeMax,
		DefinitionTypeMin,
	}

	public enum DiagnosticsDataType
	{
		EmbeddedCPU,
		EmbeddedFreeMemory,
		EmbeddedPrivateBytes,
		EmbeddedVirtualBytes,
		EmbeddedUpTime,
		CMSSDFlushTimeSecsSD,
		CMSSDColTimeSecsSD,
		FreeSpaceInMBSD,
		CMSSDFlushTimeSecsHD,
		CMSSDColTimeSecsHD,
		FreeSpaceInMBHD,
		EthrAdptrSentRate,
		EthrAdptRcvedRate,
        DaysRemainingHD,
        DaysRemainingSD,
        DiskWrittenRateHD,
        DiskReadRateHD,
        DiskWrittenRateSD,
        DiskReadRateSD,
        DataRangeHD,
        DataRangeSD,
        ArchivePointHD,
        TotalDaysRemainingHD,
        TotalDaysRemainingSD,
        DiskCapacitySD,
        DiskCapacityHD,
        EthAdptrSentBndwth,
        EthAdptrRcvdBndwth,
        ReadBndwthHD,
        WrittenBndwthHD,
        ReadBndwthSD,
        WrittenBndwthSD,
        HDDiskTotalSize,
        SDDiskTotalSize,
		/// <summary>
		/// Pinned to 100, clear of the implicit values 0 to 33 above, so members can be added
		/// before it without reaching it.
		/// </summary>
		UNDEFINED = 100
	}

	public enum Direction
	{
		In,
		Out,
		/// <summary>
		/// Pinned to 3, leaving 2 unused.
		/// </summary>
		NotApplicableDirection = 3,
		Forward,
	}

	public enum DirectionOfRotation
	{
		Clockwise,
		CounterClockwise,
	}

	public enum DiscreteContactPolarity
	{
		ActiveClosedLogicLow,
		ActiveOpenLogicHigh,
	}

	public enum DiscreteContactType
	{
		ContactNone,
		/// <summary>
		/// Contact values reuse DataStatus bits: Bypass 256 and TripMultiply 512 match
		/// DataStatus.Bypass and DataStatusTripMultiply, and Inhibit 3072 is 1024 + 2048, both
		/// inhibit-danger and inhibit-alert bits at once.
		/// </summary>
		ContactBypass = 256,
		ContactTripMultiply = 512,
		ContactInhibit = 3072,
	}

	public enum DisplayTypes
	{
		StandardGraph,
		ZeroPositionGraph,
		GapGraph,
		DynamicStandardGraph,
	}

	public enum EnergizedState
	{
		NormallyEnergized,
		NormallyDeenergized,
	}

	public enum EventSeverity
	{
		Information,
		NotOk,
		Alert,
		Danger,
		Warning,
		High,
		Low,
	}

	public enum EventType
	{
		Alert,
		Danger,
		RelayActivated,
		RelayDeActivated,
		FailureNotOK,
		InhibitDanger,
		InhibitAlert,
		InhibitRelay,
		SpecialAlarmInhibit,
		SetpointMultiply,
		BypassChannel,
		ConfigurationUpdated,
		CriticalHardwareFailure = 12, 
		ModuleRebooted = 13, 
		SelfTestPassed  = 14, 
		SlotIDfailure  = 15, 
		SystemMonitorNotCommunicating  = 16, 
		ConfigurationFailure  = 17, 
		RelayFailure = 18, 
		PhaseTriggerLost = 19, 
		ChannelFailureNotOK  = 20, 
		ModuleNotCommunicating  = 21, 
		CMProcessorRebooted  = 22, 
		ModuleInsertedIntoSystem  = 23, 
		ModuleRemovedFromSystem  = 24,  
		EventListOverwriting  = 25,	
		AlarmListOverwriting  = 26,
		IndustrialCommunicationFailure  = 27,
		InhibitRack  = 28,
		TripMultiplyControl  = 29,
		Power1Lost  = 30,
		Power2Lost  = 31,
		ResetLatchedStatus  = 32,
		ConfigSlotDoesNotMatchActualSlot  = 33,
		ResetHeldValuesEvent  = 34,
		PhaseTriggerDeltaSpeedError  = 35,
		PhaseTriggerUnderSpeedError  = 36,
		PhaseTriggerOverSpeedError  = 37,
		GroupTripMultiply  = 38,
		GroupBypass  = 39,
		GroupInhibit  = 40,
		NtpSyncFailure  = 41,
		SDCardEventNotInstalled  = 42,
		SDCardEventInstalled  = 43,
		SDCardEventFailed  = 44,
		SDCardEventOverwriting  = 45,
		PasswordRequiredForFSRack  = 46,
		LockMismatchForXmmModule  = 47,
		SAMStartupInSSAMMode = 48,
		SSAMTransitionToPSAM = 49,
		SAMRemainsInSSAMMode = 50,
		SAMStartupDelayAndMode = 51,
		SamGroupLineServiceRackFault = 52,
		Rule = 99,
		/// <summary>
		/// Implicitly 100, one after Rule.
		/// </summary>
		UserDefinedState,  
		Mcbsp_Stream_Create_Error  = 1000, 
		Mcbsp_Mem_Calloc_Error  = 1001, 
		Mcbsp_Write_Error  = 1002, 
		Mcbsp_Read_Error  = 1003, 
		Mcbsp_SIO_Issue_Error  = 1004, 
		Mcbsp_SIO_Reclaim_Error  = 1005, 
		Mcbsp_Buffer_Error  = 1006, 
		Mcbsp_Packet_Size_Error  = 1007, 
		Mcbsp_No_Buffers  = 1008, 
		FW_Crc_Took_Too_Long_Error  = 1009, 
		FW_TM_State_Changed  = 1010, 
		FW_Reset_State_Changed  = 1011, 
		FW_Inhibit_State_Changed  = 1012, 
		FW_Debug_List_Started  = 1013, 
		GPIOIntError = 1017,  
		/// <summary>
		/// Implicit values continue from GPIOIntError = 1017: McbspTxErrorCallback is 1018 and
		/// StreamProcessorError is 1026; 1027 to 1029 are unused.
		/// </summary>
		McbspTxErrorCallback ,	
        McbspRxErrorCallback ,
        Mcbsp_WriteToBus_Failure ,	
        SystemEventCollectorFailure ,
		AlarmEventCollectorFailure ,	
		ObjectPoolDuplicatePop ,		
		PacketHdrPoolEmpty ,			
		BodyBufferPopFailed ,			
		StreamProcessorError ,			
		NodeVoltageError = 1030 ,
		/// <summary>
		/// Implicit values continue from NodeVoltageError = 1030 up to NumTasksInGenScheduler =
		/// 1065, so FW_SA_Inhibit_State_Changed at 1066 follows directly; any member inserted in
		/// this run would collide with 1066.
		/// </summary>
		CheckNodeVoltageFailed ,
		ZeroNodeVoltageReadError ,
		SwitchedFromFastToSlowAverage ,
		SwitchedFromSlowToFastAverage ,
		Mcbsp_SIO_Read_Issue_Error ,	
        Mcbsp_SIO_Read_Reclaim_Error ,
		Mcbsp_No_Driver_Buffers ,
		LostTriggerData ,
		PnetWindowChange ,
		McbspDelayRestart ,
		ProcessingPower ,
		DataStoreLimitReached ,
		McbspReadBuffers ,
		WaveformOutGoingBufferFull ,
		SigProcBlockCreateError ,
		SigProcBlockInitError ,
		OldChanContactRelationship ,
		SingleStrSvcMessageId ,
		UnknownContactMask ,
		NtpConfigurationError ,
		NtpCheckProcessError ,
		SDStatusRcvdMessage ,
		RackBacklogState ,
		SetTimeCmdInScheduler ,
		SetDataLinkStatusMessage ,
		NumTasksInGenScheduler ,
            FW_SA_Inhibit_State_Changed = 1066,
            /// <summary>
            /// Codes from 2000 upward are pool-almost-empty warnings, kept apart from the 1000
            /// range.
            /// </summary>
            AlarmEventTaskPoolAlmostEmpty  = 2000, 
		SystemEventTaskPoolAlmostEmpty  = 2001, 
		DebugEventTaskPoolAlmostEmpty  = 2002, 
		CommonEventPoolAlmostEmpty  = 2003, 
		PacketHeaderPoolAlmostEmpty  = 2004, 
		McbpsDriverBufferPoolAlmostEmpty  = 2005, 
		Global_256_ByteBufferPoolAlmostEmpty  = 2006, 
		Global_512_ByteBufferPoolAlmostEmpty  = 2007, 
		Global_1KB_BufferPoolAlmostEmpty  = 2008, 
		Global_8KB_BufferPoolAlmostEmpty  = 2009, 
		Global_128KB_BufferPoolAlmostEmpty = 2010,
		CmsUserEvent,
		CmsEvent,
		UserEvent,
		Reference,
		RawEvent,
		SimpleRange,
	}

	public enum FaultModes
	{
		TimedFaultDefeatAndFaultNonLatching,
		NoTimeFaultDefeatAndFaultLatching,
		NoTimedFaultDefeatAndFaultNonLatching,
	}

    public interface IHierarchicalMenu
    {
        System.Guid Id { get; }
        bool IsLeaf { get; }
        System.Collections.Generic.IEnumerable<IHierarchicalMenu> GetChildren();
        string Name { get; set; }
        System.Windows.Input.ICommand SelectAddableMeasurement { get; set; }
        Normevex.Core.Model.Record EncapsulatedRecord { get; set; }
    }

    public interface ITagGroup
    {
    	string TagName { get; }
    }

    public interface IUserScaled
    {
    	Guid ScaleId { get; }
    }

	public enum InputOperator
	{
		All,
		Any,
		AnyXYPair,
		AnyXYPairAlertAndDanger3oo4,
		Not,
	}

	public enum Latching
	{
		NonLatching,
		Latching
	}

	public enum MachineInputType
	{
		DiscreteInput,
		RPMSpeedRange,
		RPMDirection,
		ProcessVariable,
	}

	public enum MeasurementTypes
	{
		Direct,
		Gap,
		Bias,
		BandPass
	}

	public enum ModbusBlock
	{
		/// <summary>
		/// Values follow the Modbus data-model numbering (0xxxx coils, 1xxxx discrete inputs, 3xxxx
		/// input registers, 4xxxx holding registers), so 2 is left unused.
		/// </summary>
		Coils = 0,
		DiscreteInput = 1,
		InputRegisters = 3,
		HoldingRegisters = 4,
	}

	public enum ModbusGroupLevel
	{
		Undefined = -1,
		Measurement,
		Channel,
		Rack,
		Asset,
		SystemStatus
	}

	public enum ModbusImportValue
	{		
		Modbus_Undefined = -1,

        // statistics for the entire rack

													    // Args
		Rack_TripMultiply = 1,                          // None
		Rack_Inhibited = 2,                             // None
		Rack_Fault = 3,                                 // None
		Rack_Power1 = 4,                                // None
		Rack_Power2 = 5,                                // None
		Rack_SpecialAlarmInhibit = 6,                   // None

		Rack_SystemTime = 7,   

		Rack_Reset = 8,                                 // None

		Rack_SDCardPresent = 9,
		Rack_SDCardLocked = 10,
		Rack_SDCardFailed = 11,
		Rack_SDCardBusy = 12,
		Rack_SDCardFull = 13,
		Rack_ComExpressFailure = 14,
		
		// Data for each tranducers installed

		Channel_NotOK = 101,							// GapMV
		Channel_Alert= 102,								// Alert1
		Channel_Danger = 103,							// Danger1
		Channel_Bypass = 104,							// Bypassed
		Channel_TripMultiply = 105,						// None
		Channel_Valid = 106,							// Valid

		Channel_RelayActive = 107,						// None

		// data for each transducer and processor

		Measurement_Valid = 201,
		Measurement_Alert = 202,
		Measurement_Danger = 203,
		Measurement_CurrentValue = 204,
		/// <summary>
		/// 206 is unused between the scaled value and the setpoint codes.
		/// </summary>
		Measurement_ScaledValueUInt16 = 205,
        Measurement_AlertOverSetpoint = 207,			// set point 
        Measurement_AlertUnderSetpoint = 208,			// set point 
        Measurement_DangerOverSetpoint = 209,			// set point 
        Measurement_DangerUnderSetpoint = 210,			// set point 
        Measurement_AlertOverSetpointScaled = 211,			// scaled set point 
        Measurement_AlertUnderSetpointScaled = 212,			// scaled set point 
        Measurement_DangerOverSetpointScaled = 213,			// scaled set point 
        Measurement_DangerUnderSetpointScaled = 214,		// scaled set point 

		// asset names

		Asset_Fault = 301,

		// system status

		SystemStatus_DataLinkFault = 401,                   // None
		SystemStatus_Full = 402,                            // None

		// machine input states

		Rack_MachineState1 = 501,                       // ModbusMachineStateArgs
		Rack_MachineState2 = 502,                       // ModbusMachineStateArgs
		Rack_MachineState3 = 503,                       // ModbusMachineStateArgs
		Rack_MachineState4 = 504,                       // ModbusMachineStateArgs
		Rack_MachineState5 = 505,                       // ModbusMachineStateArgs
		Rack_MachineState6 = 506,                       // ModbusMachineStateArgs
		Rack_MachineState7 = 507,                       // ModbusMachineStateArgs
		Rack_MachineState8 = 508,                       // ModbusMachineStateArgs
		Rack_MachineState9 = 509,                       // ModbusMachineStateArgs
		Rack_MachineState10 = 510,                      // ModbusMachineStateArgs
		Rack_MachineState11 = 511,                      // ModbusMachineStateArgs
		Rack_MachineState12 = 512,                      // ModbusMachineStateArgs
		Rack_MachineState13 = 513,                      // ModbusMachineStateArgs
		Rack_MachineState14 = 514,                      // ModbusMachineStateArgs
		Rack_MachineState15 = 515,                      // ModbusMachineStateArgs
		Rack_MachineState16 = 516,                      // ModbusMachineStateArgs
		Rack_MachineState17 = 517,                      // ModbusMachineStateArgs
		Rack_MachineState18 = 518,                      // ModbusMachineStateArgs
		Rack_MachineState19 = 519,                      // ModbusMachineStateArgs
		Rack_MachineState20 = 520,                      // ModbusMachineStateArgs
		Rack_MachineState21 = 521,                      // ModbusMachineStateArgs
		Rack_MachineState22 = 522,                      // ModbusMachineStateArgs
		Rack_MachineState23 = 523,                      // ModbusMachineStateArgs
		Rack_MachineState24 = 524,                      // ModbusMachineStateArgs
		Rack_MachineState25 = 525,                      // ModbusMachineStateArgs
		Rack_MachineState26 = 526,                      // ModbusMachineStateArgs
        Rack_MachineState27 = 527,                      // ModbusMachineStateArgs
        Rack_MachineState28 = 528,                      // ModbusMachineStateArgs
        Rack_MachineState29 = 529,                      // ModbusMachineStateArgs
        Rack_MachineState30 = 530,                      // ModbusMachineStateArgs
        Rack_MachineState31 = 531,                      // ModbusMachineStateArgs
        Rack_MachineState32 = 532,                      // ModbusMachineStateArgs

	}

	public enum ModbusRegisterType
	{
		/// <summary>
		/// The values run 0 to 13 with no gaps; Read, CoilRead and CoilReadWrite are the types of
		/// the one-bit coil and input status blocks.
		/// </summary>
		ModbusRegisterTypeValue = 0x00,
		ModbusRegisterTypeScaledValue = 0x01,
		ModbusRegisterTypeSetpointOver = 0x02,
		ModbusRegisterTypeSetpointUnder = 0x03,
		ModbusRegisterTypeStatus = 0x04,
		ModbusRegisterTypeSystemTime = 0x5,
		ModbusRegisterTypeCustomScaleValue  = 6,
		ModbusRegisterTypePackedStatus = 7,
        ModbusRegisterTypeSetpointOverScaled = 8,
        ModbusRegisterTypeSetpointUnderScaled = 9,
		ModbusRegisterTypeUnsignedValue = 10,
		Read = 11,
		CoilRead = 12,
		CoilReadWrite = 13,
	}

	public enum ModuleDescriptions
	{
		bSAMArmProcessor,
		eSAMArmProcessor,
		/// <summary>
		/// Pinned to 3, leaving 2 unused; UMMupgrade becomes 4 and Empty 5.
		/// </summary>
		eSAMEmbeddedPC = 3,
		UMMupgrade,
		Empty,
	}

	public enum NoSubUnits
	{
		/// <summary>
		/// The single member is 3, the same value as SubUnits.None.
		/// </summary>
		None = 3,
	}

	public enum NormalThrustDirection
	{
		TowardProbe,
		AwayFromProbe,
	}

	public enum NormalThrustRules
	{
		NA,
		Apposed,
		Same,
	}

	public enum OrientationDirection
	{
		Left,
		Right,
		Clockwise,
		Counterclockwise,
	}

	public enum PPPeakAndRMS
	{
		PeakToPeak,
		Peak,
		RMS,
	}

	public enum Peak
	{
		Peak = 1,
	}

	public enum PeakAndRMS
	{
		Peak = 1,
		RMS,
	}

	public enum PeakToPeak
	{
		PeakToPeak,
	}

	public enum PhaseTriggerLineNumber
	{
		Self,
		One,
		Two,
		Three,
		Four,
		Five,
		Six,
	}

	public enum PlaceHolderType
	{
		CJC,
	}

	public enum PoleCountDirectionType
	{
		PoleCountIncreasing,
		PoleCountDecreasing,
	}

	public enum RCMDataStatus
	{
		IsPowerOne = 32,
		IsPowerTwo = 64,
	}

	public enum RMS
	{
		RMS = 2,
	}

	public enum RackCollectionConfigurationStatus
	{
		NewRecord,
		ModifiedRecord,
		SavedRecord
	}

	public enum RackLongTimeFormat
	{
		LongTimeFormat2HourMinuteSecond12,
		LongTimeFormat2HourMinuteSecond24,
	}

	public enum RackShortDateFormat
	{
		ShortDateFormatTwoDay3Month4Year,
		ShortDateFormatTwoMonth2Day4Year,
		ShortDateFormatTwoDay2Month4Year,
	}

	public enum RackTimeSource
	{
		TimeSourceCMS,
		TimeSourceModbus,
		TimeSourceNTPDCS,
	}

	public enum RangeChecks
	{
		NoRangeCheck = 0,
		Normal,
		ZeroPosition,
		SingleRampRange,
		DualRampRange,
		CompositeHalfRange,
		ProcessVariableFSR,
		RecipThrowAverage,
		RecipThrowInstant,
	}

	public enum RecipOffsetType
	{
		OffsetTowards,
		OffsetAway
	}

	public enum RecipPistonMaterialType
	{
		NotApplicable,
		RecipSteelMaterial,
		RecipCastIronMaterial,
		RecipAluminumMaterial
	}

	public enum RecipScalarStatus
	{
		Valid = 0,
		InvalidWaveform = -1,
		P3P1Error = -2,
		V4V2Error = -3,
	}

	public enum RecipScalarType
	{
		NoValue = 0,
		DischargeLoss,
		VolumeV2,
		SuctionLoss,
		VolumeV4, 
		IndicatedPower,
		UpperExpansionExponent,
		LowerExpansionExponent,
		LowerCompressionExponent,
		UpperCompressionExponent,
	}

	public enum RecipThrowClass
	{
		RecipInstrumentBased,
		RecipAssetBased,
	}

	public enum RecipThrowFrameType
	{
		RecipThrowHorizontal,
		RecipThrowVertical,
	}	

	public enum RegisterDataFormat
	{
		Modbus_Float32 = 0,							    // Based Modbus on Significand and Exponent
		Modbus_UInt16 = 1,								// Based Modbus on Significand and Exponent
		Modbus_UInt32 = 2,								// Based Modbus on Significand and Exponent
		Modbus_UInt64 = 3,								// Based Modbus on Significand and Exponent
		Modbus_DataValid = 4,                           // Bitmask
		Modbus_Fault = 5,                               // Bitmask
		Modbus_Alert = 6,                               // Bitmask
		Modbus_Danger = 7,                              // Bitmask
		Modbus_TripMultiply = 8,                        // Bitmask
		Modbus_Bypassed = 9,                            // Bitmask
		Modbus_RelayActive = 10,                        // Bitmask            
	}

	public enum RegisterSeverity
	{
		None,
		DangerSeverity,
		AlertSeverity,
	}

	public enum RegisterWidth
	{
		One = 1,
		Two = 2,
		Four = 4,
		/// <summary>
		/// No register is this wide; a register marked with it is invalid.
		/// </summary>
		Reserved = 3,
	}

	public enum RelationshipTypes
	{
		Other,
		Other2,
		HasA,
		Template = 5,
		Type,
		Association,
		StrongAssociation,
		Speed,
		Asset,
		DocumentFile,
		UserDefinedData, // a user event (state) series on a trace
		// The plot factories' relationships: a trace's own values (propagated from an asynchronous
		// waveform), the measurement, computed source, channel, data or system a trace reads.
		Descendent,
		Propagation,
		Measurement,
		Computed,
		XChannel,
		YChannel,
		ShaftCenterlineRelationship,
		Nx,
		Data,
		System,
		ReferencedBy,
		TemplatedTraceAllCoordinates,
		Const = Speed, // a dynamic plot's speed reference, as BaseFactory marks it
	}

	public enum RelayDataStatus
	{
		IsTripped = 1,
		Bypass = 256,   // Relay Bypass Status
		ClientBypass = 33554432,
	}

	public enum ReleaseStatus
	{
		Alpha,
		Beta,
		Production,
	}	

	public enum RevsPerVector
	{
		Twenty = 20,
		Fifty = 50,
		OneHundred = 100,
	}

	public static class STATUS_INDICATORS
	{
		public const string CMS_INDICATOR = "CMS_INDICATOR";
		public const string SD_INDICATOR = "SD_INDICATOR";
		public const string HD_INDICATOR = "HD_INDICATOR";
	}

	public enum SamOperationMode
	{
		SSAMOpMode,
		PSAMOpMode
	}

	public enum SerialBitsPerSecond
	{
		SerialBitsPerSecond_TwelveHundred = 1200,
		SerialBitsPerSecond_TwentyFourHundred = 2400,
		SerialBitsPerSecond_FortyEightHundred = 4800,
		SerialBitsPerSecond_NinetySixHundred = 9600,
		SerialBitsPerSecond_NineteenThousandTwoHundred = 19200,
		SerialBitsPerSecond_ThirtyEightThousandFourHundred = 38400,
		SerialBitsPerSecond_FiftySevenThousandSixHundred = 57600,
		SerialBitsPerSecond_OneHundredFifteenThousandTwoHundred = 115200,
	}

	public enum SerialDataBits
	{
		SerialDataBits_Eight = 8
	}

	public enum SerialFormat
	{
		SerialFormat_RS232,
		SerialFormat_RS422,
		SerialFormat_RS485_2Wire,
		SerialFormat_RS485_4Wire
	}

	public enum SerialParity
	{
		SerialParity_None,
		SerialParity_Odd,
		SerialParity_Even
	}

	public enum SerialStopBits
	{
		SerialStopBits_One = 1,
		SerialStopBits_Two = 2,
	}

	public enum SetpointMethod
    {
        Over,
        OutOfBand,
        Under,
        InBand,
        AlwaysOff,
        UserOff,
        NotApplicable,
        LimitValuesFromAlertDanger, // an air gap limit drawn from the alert and danger values
    }

    /// <summary>
    /// A setpoint's severity as its SeverityId stores it; the values match Severity.
    /// </summary>
    public enum SetPointSeverityType
    {
        Danger = 1,
        Alert = 2,
    }

    public enum Severity
    {
        Alarm,
        DangerSeverity,
        AlertSeverity,
        NotOkSeverity
    }

    public enum ShaftReferenceLocation
    {
        Bottom,
        Center,
        Top,
    }

    public enum SubUnits
    {
        PeakToPeak, 
        Peak,
        RMS, 
        None,
        LowSpeedRecip,
        Unknown,
        // The recip trace factories' subunits: a waveform over one crank cycle, a rod position in
        // percent, a force trended from the waveforms, a value read from an asset attribute.
        Cyclic,
        Percent,
        Trending,
        AssetAttribute,
        Hertz, // a frequency marker
        DynamicCPM,
    }

	public enum TagType
	{
		Train,
		MachineCase,
		Bearing,
	}

    public enum TemplateCategory
    {
		Default,
		Channel,
    	Relay,
    	NotConfigurableModule,
    	ConfigurableModule,
    	Measurement,
		RecipThrow,
		AF,
		XCoordinate, 
		YCoordinate,
		RollingElementBearing,
    }

	public enum TimeSources
	{
		User, // A key was pressed or the convenient button was pressed, in the History Map View
		ReferenceData, // The Reference button was pressed in the Data Entry Vew
		SlowRoll, //The Slowroll button was pressed
		GapReference = 4, // A sliders Reference button was pressed in the History Map
		EditReferenceData = 8, // The Edit Refernece button was pressed in the History Map View
		Temporary = 16, // A milestone was selected in the history map
        IsInstantaneousOverlay = 32, // instantaneousWave is gottn
		None = 0, // no particular time source (no flags set)
		Oem = 64, // the maker's (OEM) reference
		SampleInterval = User, // the user's time, whose mode and range the static data sources query order-0 elements in
		Absolute = User, // the user's time that exporters and waveform sources read beside the reference times
		BestFitMaintenance = 512, // time service id
		CurrentTime = User, // the user's time that live remote waveform updates follow
		Data = User, // the user's time that the configuration and audit exporters read
		DataCollection = User, // the user's time, trimmed for live updates of order-0 elements
		Default = 8192, // time service id
		Dynamic = 16384, // time service id
		EPGServerUtcTime = User, // the user's time that the CSV data source reads for order-0 elements
		Global = 65536, // time service id
		ManualSource = User, // the user's time, as the AF waveform source's TimeStamp
		Overall = User, // "Overall Time", built as the plots' time
		Playback = User, // the user's time that the waveform exporter reads
		Process = User, // the user's time that the remote audit export reads
		ProductionTime = User, // the user's time that the CSV, event and reference data exporters read
		RequestedTime = User, // the user's time that the audit exporters read
		Server = User, // the user's time that the file audit service reads
		Static = User, // the user's time that live AF and remote static updates follow
		System = User, // the time that buffered retrieval queries order-0 elements in
		TimeStamp = User, // an event's time, standing in for the user's time of order-0 elements
		hiFrequ = User, // the user's time whose span the data export limits
		TrendService = 268435456, // time service id
		WaveformService = 536870912, // time service id,
		A,
		B,
		Ext,
		CompensationChannel,
		Automatic,
		Raw,
		PhaseTriggerWaveformLink,
		SecondaryTimebase,
		OnceSpeed,
		Current,
		BackEnd,
		FrontEnd,
		Stored,
		Target,
		Launch,
		RootCauseAnalysis,
		SetPoint,
		ReferenceData1,
		ReferenceData2,
		TaggedShotStartTimeItem,
		TaggedShotEndTimeItem,
		Plot = User, // the plots' time services ("Plot Time", "Overall Time"): the user's time, the order (0) of the plots' primary traces
		Computed = SlowRoll, // the computed compensation reference, at the slow-roll order the data table's compensation uses
	}
	
	public enum TowardsTransducerVoltageChange
	{
		Positive,
		Negative,
	}

	public enum TransducerCategory
	{
		ProbeDriver,
		Siesmic,
		Acceleration,
		Velocity,
		Thermocouple,
		RTD,
		NotApplicable
	}

	/// <summary>
	/// Which side the transducer is mounted on, seen against the shaft's rotation.
	/// </summary>
	public enum TransducerLocation
	{
		Same,
		Opposite,
	}

	public enum TransducerPower
	{
		ThreeWire,
		TwoWire,
		ConstantCurrent,
		MovingCoil,
        TwoWireRtd,
        ThreeWireRtd,
        FourWireRtd,
        Thermocouple,
        ProcessVariable,
        ThermocoupleGrounded,
        HighImpedance
	}

	public enum TriggerType
	{
		Notch,
		Projection,
	}

	public enum UnitGroup
	{
		PeakToPeak,
        PeakAndRMS,
        NoSubUnits,
        RMS,
        PPPeakAndRMS,
        SubUnits,
        Peak
	}

	public enum WaveformLength
	{
		Samples1024 = 1024,
		Samples2048 = 2048,
		Samples4096 = 4096,
		Samples8192 = 8192,
		Samples16384 = 16384,
		Samples32768 = 32768,
	}

	public enum WaveformSampleRate_Async
	{
		SampleRate64 = 64,
		SampleRate128 = 128,
		SampleRate256 = 256,
		SampleRate512 = 512,
		//For the MPD555 modules
		SampleRate1280 = 1280,
		SampleRate2560 = 2560,
		SampleRate5120 = 5120,
		//For the SciMC module
		SampleRate12_8K = 12800,
		SampleRate25_6K = 25600,
		SampleRate51_2K = 51200,
        SampleRate102_4K = 102400,
    }	
		
	public enum WaveformSampleRate_Sync
	{
		SampleRate16 = 16,
		SampleRate32 = 32,
		SampleRate64 = 64,
		SampleRate128 = 128,
    }

	public enum WaveformSampleRate_SyncRecip
	{
		SampleRate512 = 512,
		SampleRate1024 = 1024,
	}

	public enum WaveformSampleRate_Sync_AllRates
	{
		SampleRate16 = 16,
		SampleRate32 = 32,
		SampleRate64 = 64,
		SampleRate128 = 128,
		SampleRate512 = 512,
		SampleRate1024 = 1024,
	}

	public enum WaveformSampleRates
	{
		SampleRate16 = 16,
		SampleRate32 = 32,
		SampleRate64 = 64,
		SampleRate128 = 128,
		SampleRate256 = 256,
		SampleRate512 = 512,
		SampleRate1024 = 1024,
		//For the MPD555 modules
		SampleRate1280 = 1280,
		SampleRate2560 = 2560,
		SampleRate5120 = 5120,
		//For the SciMC module
		SampleRate12_8K = 12800,
		SampleRate25_6K = 25600,
		SampleRate51_2K = 51200,
        SampleRate102_4K = 102400,
    }

	public enum WaveformTypes
	{
		AsyncWaveform,
		SyncWaveform,
		DemodWaveform,
		SyncAirGapWaveform,
		SyncMagFluxWaveform,
	}

	public enum WordOrder
	{
		Swapped,
		NotSwapped
	}

    /// <summary>
    /// Index of each measurement on the system status channel, in the order of that channel's
    /// measurements.
    /// </summary>
    public enum SystemStatusCollectionMeasurementIndex
    {
        RackInUse,
        ANetOn,
        DiskOK,
        DummyResourceDetected,
        SdOn,
        HdOn,
        ModbusOn,
    }
}

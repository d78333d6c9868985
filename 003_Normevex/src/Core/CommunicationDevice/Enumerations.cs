/*
 * Numeric codes for device requests: the command verb, the addressed resource, the upgrade kind
 * and the password kind.
 */
namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Implicit values: Get is 0, Set is 1, Delete is 2.
    /// </summary>
    public enum Command
    {
        Get,    // the request command, get some information
        Set,    // the push command, set some information, I expect nothing back except an acknowledgement
        Delete, //the delete command, delete something      
    }

    /// <summary>
    /// Values are explicit and not contiguous. 32, 35 to 38, 41, 42 and 48 are unassigned, and
    /// Flush and USBTest sit apart at 101 and 200. Reordering members is harmless, but changing a
    /// number changes the code that a member maps to.
    /// </summary>
    public enum Resource
    {
        MainConfig = 0,
        CurrentData = 1,
        AlarmEvents = 2,
        SystemEvents = 3,
        AckSystemEvent = 4,
        AckAlarmEvent = 5,
        ManufacturingInformation = 6,
        FirmwareImage = 7,
        FirmwareCommit = 8,
        COMExpressUpdate = 9,
        COMExpressUpdateCommitted = 10,
        RackStatuses = 11,
        Personality = 12,
        ControlCommand = 13,
        SlotInformation = 14,
        DebugEvents = 15,
        Time = 16,
        Reset = 17,
        Mfg_Mode = 18,
        Erase_Event_Files = 19,
        BNC_Switch = 20,
        MetaDatabase = 21,
        BandwidthTest = 22,
        ResetHeldValues = 23,
        CONFIG_COMMIT = 24,
        META_COMMIT = 25,
        RebootFrontPanel = 26,
        CurrentWaveformData = 27,
        SafeConfigSend = 28,
        SafeConfigCommit = 29,
        NULL = 30,
        FastTrendData = 31,
        CMNET_TEST_DATA = 33,
        PNET_TEST_DATA = 34,
        PSAM_SSAM_TEST_DATA = 39,
        FORCE_WAVEFORM = 40,
        USB_TIMEOUT = 43,
        CMSSD_STATUS = 44,
        DIAGNOSTICS_DATA = 45,
        INESS_THRESHOLD = 46,
        FORCE_BOOST = 47,
        Passwords = 49,
        OK_RELAY_LED = 50,
        RAW_METADATA = 51,

        Flush = 101,

        USBTest = 200,
    }

    /// <summary>
    /// Numbered 0 to 4 by position, so inserting a member shifts every later value.
    /// </summary>
    public enum UpgradeTypes
    {
        Firmware,
        Personality,
        BootLoader,
        Metadata,
        OSRevision
    }

    public enum PasswordType
    {
        Config = 0,     //admin standard device password
        ViewData = 1,   //standard device password
    }
}

// Stand-in for the FTDI D2XX managed wrapper (FTD2XX_NET): only the members this project calls.
// Written from its callers. No FTDI device is attached here: the count is 0 and every open fails.
using System;

namespace FTD2XX_NET
{
    /// <summary>
    /// Handle to one FTDI device. It never opens, so every call that needs an open device reports
    /// FT_DEVICE_NOT_OPENED.
    /// </summary>
    public class FTDI
    {
        /// <summary>
        /// Status returned by every call.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
        }

        /// <summary>
        /// Chip type of a listed device.
        /// </summary>
        public enum FT_DEVICE
        {
            FT_DEVICE_232R,
        }

        public enum FT_DATA_BITS : byte
        {
            FT_BITS_8 = 8,
        }

        public enum FT_STOP_BITS : byte
        {
            FT_STOP_BITS_1,
        }

        public enum FT_PARITY : byte
        {
            FT_PARITY_NONE,
        }

        public enum FT_FLOW_CONTROL : ushort
        {
            FT_FLOW_RTS_CTS,
        }

        /// <summary>
        /// One entry of the device list.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public string SerialNumber;
        }

        /// <summary>
        /// Always false: no device is attached, so none is ever opened.
        /// </summary>
        public bool IsOpen
        {
            get { return false; }
        }

        /// <summary>
        /// Reports that no device is attached: the count is 0 and the call itself succeeds.
        /// </summary>
        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            devcount = 0;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Leaves the list untouched; with no device attached there is nothing to fill in.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            return devicelist == null || devicelist.Length == 0 ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBaudRate(UInt32 BaudRate)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS DataBits, FT_STOP_BITS StopBits, FT_PARITY Parity)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL FlowControl, byte Xon, byte Xoff)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetRxBytesAvailable(ref UInt32 RxQueue)
        {
            RxQueue = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            numBytesRead = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            numBytesWritten = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }
    }
}

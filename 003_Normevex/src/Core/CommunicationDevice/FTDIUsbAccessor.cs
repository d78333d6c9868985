/*
 * Reads and writes raw bytes over an FTDI USB device through the FTD2XX_NET wrapper, using read
 * and write buffers allocated once per accessor. Read polls for whatever bytes are waiting and
 * appends them to the end of the caller's stream. Write sends the leading bytes of a stream. On
 * either path, a non-OK driver status becomes an IOException.
 */
using System;
using System.IO;
using FTD2XX_NET;
using Normevex.Core.Extensions;

namespace Normevex.Core.CommunicationDevice
{
    public class FTDIUsbAccessor : IDeviceAccessor
    {
        //Default Vendor and Product IDs
        public const int UMM_VID = 0x00000403;
        public const int UMM_PID = 0x00006001;

        public const int BufferSize = 1024 * 1024;
        public const int UsbInterface = 0x0;
        public const int UsbConfiguration = 0x2;

        private FTDI usbDevice;
        byte[] readBuffer = null;
        byte[] write_buffer = null;


        public FTDIUsbAccessor(FTDI usbDevice, int bufferSize = BufferSize)
        {
            readBuffer = new byte[bufferSize];
            write_buffer = new byte[bufferSize];


            this.usbDevice = usbDevice;
            // Read and write timeouts of 3000 milliseconds each.
            usbDevice.SetTimeouts(3000, 3000);
        }


        public int Read(Stream stream)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
            uint nBytesAvalible = 0;
            uint numBytesRead = 0;

            status = usbDevice.GetRxBytesAvailable(ref nBytesAvalible);
            // With nothing waiting, the call returns 0 without touching the stream; a failed
            // availability query falls through to the IOException below.
            if (status == FTDI.FT_STATUS.FT_OK && nBytesAvalible > 0)
                status = usbDevice.Read(readBuffer, nBytesAvalible, ref numBytesRead); //reads all bytes available, faster yo
            else if (status == FTDI.FT_STATUS.FT_OK)
                return 0;

            // A short read is only logged; e.g. 512 bytes available and 500 read logs the mismatch
            // and appends 500.
            if (nBytesAvalible != numBytesRead)
            {
                Log.AtError("FTD read " + numBytesRead + ", but expected " + nBytesAvalible);
            }   

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                var msg = "!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!11Usb read errored with code: " + status.Name();
                Log.AtWarning(msg);
                throw new IOException(msg);
            }

	    // Moving to the end makes successive reads accumulate in the stream.
	    stream.Position = stream.Length;
            stream.Write(readBuffer, 0, (int)numBytesRead);
            return (int)numBytesRead;
        }

        public int Write(Stream stream, int length)
        {
            FTDI.FT_STATUS status;
             
            // The first length bytes of the stream are sent; a length larger than the write
            // buffer does not fit in it.
            stream.Position = 0;
            
            UInt32 bytesWritten = 0;

            // count is smaller than length when the stream holds fewer bytes.
            int count = stream.Read(write_buffer, 0, length);
            
            
            status = usbDevice.Write(write_buffer, count, ref bytesWritten);

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                throw new IOException(("Message was not transmitted, with error code: " + status.Name()));
            }

            // Returns the driver's count, which can be less than count.
            return (int)bytesWritten;
        }

        public void Dispose()
        {
            if (usbDevice != null)
            {
                if (usbDevice.IsOpen)
                    usbDevice.Close();
                // Clearing the field makes a repeated Dispose a no-op.
                usbDevice = null;
            }
        }

        /// <summary>
        /// Logs the number of bytes available in the FTD receive buffer
        /// </summary>
        public bool Reset()
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
            uint nBytesAvalible = 0;

            // Because we have no trust for the data transfer support, we use polling.
            status = usbDevice.GetRxBytesAvailable(ref nBytesAvalible);

            Log.AtDebug("FTD Reseting USB, bytes available " + nBytesAvalible + " " + status.Name());
                     
            // Returns true whatever the status.
            return true;
        }
    }

}

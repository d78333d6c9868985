/*
 * Wraps an opened LibUsbDotNet device as a byte-stream accessor. The constructor opens the device,
 * selects a configuration and claims an interface when the device allows it, opens endpoint 1 for
 * reading and endpoint 2 for writing, and starts a background task that reads without pause. That
 * task pushes each received chunk onto a concurrent queue, from which Read copies into a caller's
 * stream and Reset discards; Write sends from a stream synchronously. Dispose clears the loop
 * flag, aborts the endpoints and closes the device, so the accessor cannot be used after it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Normevex.Core.Extensions;

namespace Normevex.Core.CommunicationDevice
{
    public class UsbAccessor : IDeviceAccessor, IDisposable
    {
        /// <summary>
        /// Vendor and product IDs that LibUSBDiscovery filters devices by.
        /// </summary>
        public const int VID = 0x0525;
        public const int PID = 0xA4A7;

        /// <summary>
        /// This also caps a single Write: length must not exceed 1,048,576 bytes, because the data
        /// is copied into write_buffer first.
        /// </summary>
        public const int BufferSize = 1024 * 1024;       // Size of the read buffer
        public const int UsbInterface = 0;
        public const int UsbConfiguration = 2;
        public const int UsbReadTimeout = 1000;
        public const int UsbWriteTimeout = 1000;

        private UsbDevice usbDevice;
        private UsbEndpointReader reader;
        private UsbEndpointWriter writer;
        private byte[] write_buffer = new byte[BufferSize];
        int usbInterface;
        /// <summary>
        /// This default is replaced by the constructor argument before it is used.
        /// </summary>
        private int usbConfig = 3;

        private Task reader_task;
        /// <summary>
        /// Volatile so the polling task sees Dispose clear it; the loop checks it only between
        /// reads.
        /// </summary>
        volatile bool run_reader = true;
        /// <summary>
        /// Each item is a buffer and the count of valid bytes in it; the polling task adds items,
        /// and Read and Reset remove them.
        /// </summary>
        ConcurrentQueue<Tuple<byte[], int>> read_data = new ConcurrentQueue<Tuple<byte[], int>>();

        public UsbAccessor(UsbDevice usbDevice, int usbConfig, int usbInterface)
        {
            this.usbConfig = usbConfig;
            this.usbInterface = usbInterface;
            this.usbDevice = usbDevice;
            Initialize();
        }

        /// <summary>
        /// Any failure before the endpoints open throws InvalidOperationException, and a failed
        /// config or claim closes the device first. A device without the IUsbDevice interface, or
        /// without configs or interfaces, skips both steps and goes straight to endpoint setup.
        /// </summary>
        private void Initialize()
        {
            if (!usbDevice.Open())
            {
                Log.AtDebug("usb device open failed");
                throw new InvalidOperationException("usbdevice failed to 9open");
            }

            var wholeUsbDevice = usbDevice as IUsbDevice;

            if (!ReferenceEquals(wholeUsbDevice, null))
            {
                byte currentConfig;
                wholeUsbDevice.GetConfiguration(out currentConfig);
                Log.AtDebug("Current USB Config: " + currentConfig);
            }
            // If this is a "whole" usb device (libusb-win32, linux libusb-1.0)
            // it will have an IUsbDevice interface. If not (WinUSB) the 
            // variable will be null indicating this is an interface of a 
            // device.
            if (!ReferenceEquals(wholeUsbDevice, null) && wholeUsbDevice.Configs.Count > 0 && wholeUsbDevice.Configs[0].InterfaceInfoList.Count > 0)
            {
                // This is a "whole" USB device. Before it can be used, 
                // the desired configuration and interface must be selected.

                // Select the configuration.
                if (!wholeUsbDevice.SetConfiguration((byte)usbConfig))
                {
                    Log.AtError("Set Config Failed for " + usbConfig + " " + LibUsbDotNet.UsbDevice.LastErrorString);
                    usbDevice.Close();
                    throw new InvalidOperationException("failed to set config");
                }

                // Claim the interface.
                if (!wholeUsbDevice.ClaimInterface(usbInterface))
                {
                    Log.AtError("You failed to claim the interface " + usbInterface + " " + LibUsbDotNet.UsbDevice.LastErrorString);
                    usbDevice.Close();
                    throw new InvalidOperationException("failed to claim interface");
                }
            }
            else
            {
                Log.AtDebug("Was not able to read config off of device");
            }

            // Both endpoints are flushed before the reader task starts, so data left pending from
            // before is not queued.
            reader = usbDevice.OpenEndpointReader(ReadEndpointID.Ep01);
            reader.Flush();
            writer = usbDevice.OpenEndpointWriter(WriteEndpointID.Ep02);
            writer.Flush();

            reader_task = Task.Factory.StartAction(PollUSBRead, "Lib USB Reader");
        }

        /// <summary>
        /// Appends every queued chunk to the end of the stream, which leaves its position at the
        /// end, and returns the total byte count. For example, chunks of 512 and 64 bytes give 576;
        /// with nothing queued, nothing is written and 0 is returned.
        /// </summary>
        public int Read(Stream stream)
        {
            int read = 0;
            Tuple<byte[], int> tuple = null;

            while (read_data.TryDequeue(out tuple))
            {
                read += tuple.Item2;
                stream.Position = stream.Length;
                stream.Write(tuple.Item1, 0, tuple.Item2);
            }

            return read;
        }

        /// <summary>
        /// Runs on the background task until run_reader is false, the device is closed, or an
        /// exception is thrown. Timeouts and other read errors are only logged, and the loop
        /// carries on.
        /// </summary>
        private void PollUSBRead()
        {
            try
            {
                while (run_reader) //got to pull continuous otherwise we lost frames 
                {
                    // A new buffer is needed on each pass because the queued tuple keeps a
                    // reference to it; reusing one would overwrite data that Read has not yet
                    // taken.
                    byte[] buffer = new byte[60000];

                    ErrorCode ec = ErrorCode.None;
                    int bytesRead = 0;

                    if (usbDevice.IsOpen)
                    {
                        // The very long timeout keeps the call waiting for data; Dispose aborts
                        // the reader while it waits.
                        ec = reader.Read(buffer, int.MaxValue, out bytesRead);
                        if (ec == ErrorCode.IoTimedOut)
                        {
                            Log.AtDebug("USB Read Timed Out");
                        }
                        else if (ec != ErrorCode.None)
                        {
                            var message = "Usb read errored with code: " + ec.Name();
                            Log.AtError(message);
                        }
                        else
                        {
                            Log.AtDebug("Read USB Bytes: " + bytesRead + "\n");
                            read_data.Enqueue(Tuple.Create(buffer, bytesRead));   //enqueue data.
                        }
                    }
                    else
                    {
                        Log.AtWarning("Exiting USB Read Poll thread as USB is not open");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("USB Poll Reader Failed");
            }
        }

        /// <summary>
        /// Copies length bytes from the stream's current position into write_buffer and sends them
        /// with a 1000 ms timeout. Any error code, or a closed device, throws IOException with the
        /// number of bytes sent; otherwise the count written is returned.
        /// </summary>
        public int Write(Stream stream, int length)
        {
            int bytesWritten = 0;

            if (usbDevice.IsOpen)
            {
                stream.Read(write_buffer, 0, length);

                ErrorCode ec = writer.Write(write_buffer, 0, length, UsbWriteTimeout, out bytesWritten);
                if (ec != ErrorCode.None)
                {
                    throw new IOException(string.Format("Message was not transmitted ({0} of {1}, with error code: {2}", bytesWritten, length, ec.Name()));
                }

                Log.AtDebug("USB Write : " + bytesWritten);
            }
            else
            {
                throw new IOException("USB Device was not open");
            }

            return bytesWritten;
        }

        /// <summary>
        /// Only empties the receive queue; the device and the reader task are untouched, and the
        /// result is always true.
        /// </summary>
        public bool Reset()
        {
            Log.AtWarning("Reset USB with count of " + read_data.Count);
            Tuple<byte[], int> tuple = null;
            while (read_data.TryDequeue(out tuple)) { }
            return true;
        }
        /// <summary>
        /// Clears run_reader first, then aborts and disposes both endpoints and the task, releases
        /// interface number UsbInterface and closes the device. Every exception is logged rather
        /// than thrown, and because usbDevice is set to null, a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!ReferenceEquals(usbDevice, null))
                {
                    run_reader = false;
                    if (!ReferenceEquals(usbDevice, null) && usbDevice.IsOpen)
                    {
                        Log.AtInfo("Disposing of usb driver");

                        if (!ReferenceEquals(reader, null))
                        {
                            reader.Abort();
                            reader.Dispose();
                            reader = null;
                        }
                        if (!ReferenceEquals(writer, null))
                        {
                            writer.Abort();
                            writer.Dispose();
                            writer = null;
                        }
                        if (!ReferenceEquals(reader_task, null))
                        {
                            try { reader_task.Dispose(); } catch (Exception e) { e.Log("USB reader task threw while disposing"); }
                            reader_task = null;
                        }

                        usbDevice.ActiveEndpoints.Clear();

                        var wholeUsbDevice = usbDevice as IUsbDevice;
                        if (!ReferenceEquals(wholeUsbDevice, null))
                        {
                            wholeUsbDevice.ReleaseInterface(UsbInterface);
                        }


                        usbDevice.Close();
                    }
                    usbDevice = null;
                }
            }
            catch (Exception e)
            {
                e.Log("USB dispose exception");
            }
        }
    }
}

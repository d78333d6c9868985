/*
 * Runs a background loop that keeps asking the connected device for the USBTest resource and logs
 * the first bytes of each reply. Start hands RunTest to a task and returns at once. RunTest steps
 * through request numbers 0 to 59999 and then starts over, pausing 50 ms before each request, so
 * one pass takes at least 3000 seconds.
 */
using Normevex.Core.CommunicationDevice;
using static Normevex.Core.CommunicationDevice.DeviceSelector;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normevex.Core.Client
{
    public class UsbTestService : IClientService
    {
        #region Start
        public void Start()
        {
            Task.Factory.StartNew(RunTest);
        }
        #endregion Start

        #region RunTest
        private void RunTest()
        {
            while (true)
            {
                for (int index = 0; index < 60000; index++)
                {
                    // Each iteration has its own try block, so a failed request is logged and the
                    // loop moves on to the next index.
                    try
                    {
                        Thread.Sleep(50);
                        if (Selector.IsConnected)
                        {
                            // The request carries a single Data record whose Value is the current
                            // index, so each logged reply can be matched to its request number.
                            var dataStream = Selector.ActiveDevice.GetStream(Resource.USBTest, new List<Record>() { new Data() { Id = Guid.NewGuid(), Value = index } });

                            string data = string.Empty;
                            for (int i = 0; i < dataStream.Length && i < 100; i++)
                            {
                                var val = dataStream.ReadByte();
                                data = data + val + ", ";
                            }
                            
                            Log.AtInfo("USB TEST for " + index + " : " + data);                            
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("USB Test Run Failed");
                    }
                }
            }            
        }
        #endregion RunTest
    }
}

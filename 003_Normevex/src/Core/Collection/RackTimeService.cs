/*
 * Reads the rack's data time from the active communication device's Time resource and, on a
 * set-time request, compares the requested time against it. When the gap exceeds
 * ObsoleteThresholdInSeconds and a rack buffer exists, the buffer is reset before the clock
 * command goes out. Clock commands are throttled by setTimeStart, so a request within one minute
 * of the last sent command only gets the tolerance check. Errors in either call are logged and
 * passed through the Fault extension chain.
 */
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.ServiceModel;

namespace Normevex.Core.Collection
{
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerSession, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    public class RackTimeService : IRackTime, IService, IClientService
    {
        /// <summary>
        /// The rack buffer
        /// </summary>
        private ISetpointRackBuffer rackBuffer;
        /// <summary>
        /// Minimum gap between two forwarded clock commands.
        /// </summary>
        private TimeSpan setTimeThresholdTimeSpan = new TimeSpan(0, 1, 0);
        /// <summary>
        /// Starting at MinValue makes the first SetTime pass the one-minute gate, since UtcNow
        /// minus MinValue is far more than a minute.
        /// </summary>
        private DateTime setTimeStart = DateTime.MinValue;

        /// <summary>
        /// Gets or sets the obsolete threshold, in seconds, default is <see cref="int.MaxValue"/>
        /// </summary>
        /// <value>
        /// The obsolete threshold in seconds
        /// </value>
        public int ObsoleteThresholdInSeconds { get; set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="RackTimeService"/> class.
        /// </summary>
        /// <param name="rackBuffer">The rack buffer.</param>
        public RackTimeService(ISetpointRackBuffer rackBuffer)
        {
            this.rackBuffer = rackBuffer;
            // With int.MaxValue the buffer reset in SetTime only happens for offsets over
            // int.MaxValue seconds until a caller lowers the threshold.
            ObsoleteThresholdInSeconds = int.MaxValue;
        }

        /// <summary>
        /// Sets the time.
        /// </summary>
        /// <param name="timeStamp">The time stamp.</param>
        public void SetTime(DateTime timeStamp)
        {
            try
            {
                Log.AtWarning($"RackTimeService::SetTime WCF called with timeStamp: {timeStamp}");

                // When the device returns no time record this is FastTrendData.BaseTime, so the
                // offset is measured from that base instead.
                var rackDataTimeStamp = GetTime();
                var timeOffset = rackDataTimeStamp.Subtract(timeStamp);
                // Example: threshold 30, rack data 12:00:00, requested 12:00:45 gives an offset of
                // -45 s; its absolute value 45 exceeds 30, so buffered data is discarded.
                if (rackBuffer.IsNotNull() && Math.Abs(timeOffset.TotalSeconds) > ObsoleteThresholdInSeconds)
                {
                    Log.AtWarning($"RackTimeService::SetTime::New Rack Time ({timeStamp.ToLocalTime()})is not in tolerance with Rack Data Time ({rackDataTimeStamp.ToLocalTime()})");
                    rackBuffer.ResetBuffer();
                }

                if (DateTime.UtcNow.Subtract(setTimeStart) > setTimeThresholdTimeSpan)
                {
                    Normevex.Core.Client.SetTimeCommand.SetTime(timeStamp);
                    // Stamped only after the command returns, so a throwing command leaves the
                    // gate open for the next request.
                    setTimeStart = DateTime.UtcNow;
                    Log.AtWarning($"SetTime WCF from {rackDataTimeStamp.ToLongTimeString()} to {timeStamp.ToLongTimeString()}");
                }
            }
            catch (Exception e)
            {
                Log.AtError("RackTimeService::SetTime WCF called: " + e.Message);
                e.Fault<AddressAccessDeniedException>().Fault<Exception, InvalidOperationException>();
            }
        }

        /// <summary>
        /// Gets a rack data time.
        /// </summary>
        /// <returns>
        /// rack time
        /// </returns>
        public DateTime GetTime()
        {
            DateTime timeStamp = FastTrendData.BaseTime;

            try
            {
                var records = Normevex.Core.CommunicationDevice.DeviceSelector.Selector.ActiveDevice.Get(Normevex.Core.CommunicationDevice.Resource.Time);
                // Only the first record's timestamp is used; an empty result keeps the base time.
                if (records.FirstOrDefault().IsNotNull())
                {
                    timeStamp = (records.First() as Data).TimeStamp;
                }
            }
            catch (Exception e)
            {
                Log.AtError("RackTimeService::GetTime WCF called: " + e.Message);
                e.Fault<AddressAccessDeniedException>().Fault<Exception, InvalidOperationException>();
            }

            return timeStamp;
        }

        /// <summary>
        /// Registers the client.
        /// </summary>
        public void Register()
        {
        }

        /// <summary>
        /// Heart the beat.
        /// </summary>
        public void HeartBeat()
        {
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        public void Start()
        {
        }
    }
}

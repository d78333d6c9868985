using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Domain;
using System;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteDataRequest
    {
        /// <summary>
        /// These initial values are replaced in the constructor through the setters, so the
        /// defaults also pass through ReconcileDateTime.
        /// </summary>
        protected DateTime startTime = DateTime.MinValue;
        protected DateTime endTime = DateTime.MinValue;
        protected DateTime timestamp = DateTime.MinValue;

        public RemoteDataRequest()
        {
            // The header defaults are an empty Ids list, MaxSamples 0, SequenceNumber Guid.Empty
            // and IsCanceled false.
            Ids = new List<RemoteRequestId>();
            // Start defaults to MaxValue and end to MinValue, so the window starts out inverted
            // until the caller sets both ends.
            StartTime = DateTime.MaxValue;
            EndTime = DateTime.MinValue;
            Timestamp = DateTime.MinValue;
        }

        /// <summary>
        /// Gets or sets the id list.
        /// </summary>
        /// <value>The id list.</value>
        [MessageHeader]
        public IList<RemoteRequestId> Ids { get; set; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        [MessageHeader]
        public DateTime StartTime
        {
            get
            {
                return startTime;
            }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                startTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        /// <value>The end time.</value>
        [MessageHeader]
        public DateTime EndTime
        {
            get
            {
                return endTime;
            }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                endTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        [MessageHeader]
        public DateTime Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                // Every assignment to StartTime, EndTime and Timestamp is reconciled before it is
                // stored.
                value = TimeAndModeSetting.ReconcileDateTime(value);
                timestamp = value;
            }
            
        }

        /// <summary>
        /// Gets or sets the maximum samples.
        /// </summary>
        /// <value>The maximum samples.</value>
        [MessageHeader]
        public int MaxSamples { get; set; }

        /// <summary>
        /// Gets or sets the Sequence Number.
        /// </summary>
        /// <value>The Sequence Number.</value>
        [MessageHeader]
        public Guid SequenceNumber { get; set; }

        /// <summary>
        /// Gets or sets the IsCanceled.
        /// </summary>
        /// <value>Whether the request is canceled.</value>
        [MessageHeader]
        public bool IsCanceled { get; set; }
    }



}

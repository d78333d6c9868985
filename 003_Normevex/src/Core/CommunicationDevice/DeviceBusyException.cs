/*
 * Signals, as a service-model CommunicationException, that a device is busy, carrying at most a
 * message and no extra data.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.ServiceModel;

namespace Normevex.Core.CommunicationDevice
{
    [Serializable]
    public class DeviceBusyException : CommunicationException
    {
        public DeviceBusyException() { }
        public DeviceBusyException(string msg) : base(msg) { }

        /// <summary>
        /// Deserialization rebuilds the exception here; since the class adds no fields, everything
        /// is passed to the base constructor.
        /// </summary>
        protected DeviceBusyException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

    }
}

using System;
using System.Runtime.Serialization;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Raised when the device configuration sequence changes while a request is in progress.
    /// </summary>
    [Serializable]
    public class SequenceMismatchException : Exception
    {
        public SequenceMismatchException()
        {
        }

        public SequenceMismatchException(string message) : base(message)
        {
        }

        protected SequenceMismatchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

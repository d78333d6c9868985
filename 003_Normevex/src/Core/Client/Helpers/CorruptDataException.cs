/*
 * Reports corrupt data for a record id by passing the translated RackErrorStatus_CorruptData text
 * and the id to FormatExceptionMessage.
 */
using Normevex.Core.Extensions;
using System;

namespace Normevex.Core.Client.Helpers
{
    public class CorruptDataException : SetpointConfigurationException
    {
        public CorruptDataException(Guid id) : base(SetpointConfigurationException.FormatExceptionMessage("RackErrorStatus_CorruptData".Translate(), id.ToString()))
        {
        }
    }
}

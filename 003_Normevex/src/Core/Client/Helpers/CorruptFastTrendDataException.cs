/*
 * Reports corrupt fast trend data by passing the translated template, the data, status and time
 * counts, the index (0 when omitted) and the record id, in that order, to FormatExceptionMessage.
 */
using Normevex.Core.Extensions;
using System;

namespace Normevex.Core.Client.Helpers
{
    public class CorruptFastTrendDataException : SetpointConfigurationException
    {
        public CorruptFastTrendDataException(Guid recordId, int dataCount, int statusCount, int timeCount, int index = 0)
            : base(SetpointConfigurationException.FormatExceptionMessage("RackErrorStatus_CorruptFastTrendData".Translate(), dataCount.ToString(), statusCount.ToString(), timeCount.ToString(), index.ToString(), recordId.ToString()))
        { }
    }
}

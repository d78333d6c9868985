namespace Normevex.Core.Domain.RangeCheck
{
    /// <summary>
    /// Checks that the span of the measurements whose type asks for the process variable FSR
    /// check, converted to transducer units, fits inside the transducer's OK window minus its
    /// buffer, as the normal check does.
    /// </summary>
    public class ProcessVariableTransducerRangeCheck : NormalTransducerRangeCheck
    {
        public ProcessVariableTransducerRangeCheck()
        {
            Check = RangeChecks.ProcessVariableFSR;
        }
    }
}

/*
 * Names an orbit trace or its X or Y component trace.
 */
namespace Normevex.CoreDisplay.Factory.Traces
{
    public enum OrbitTraceTypes
    {
        Orbit,
        X,
        Y
    }
}

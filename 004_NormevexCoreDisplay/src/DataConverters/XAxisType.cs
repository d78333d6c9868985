/*
 * Lists the x-axis kinds, time, crank and volume, in lower case.
 */
namespace Normevex.CoreDisplay.DataConverters
{
    public enum XAxisType
    {
        time,
        crank,
        volume
    }
}

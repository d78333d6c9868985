/*
 * Lists the reciprocating channel options: head, crank, generic, other and cylinder.
 */
namespace Normevex.CoreDisplay.Factory.Traces
{
    public enum RecipChannelOptions
    {
        Head,
        Crank,
        GenericRecip,
        Other,
        Cylinder
    }
}

/*
 * Names the client application kind; the explicit values skip 2.
 */
namespace Normevex.Core.Client
{
    public enum ApplicationTypes
    {
        Setup = 0,
        Maintenance = 1,
        FrontPanel = 3,
    }
}

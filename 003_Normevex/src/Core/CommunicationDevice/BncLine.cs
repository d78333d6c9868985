/*
 * X to MAX run from 0 to 3; ALL stands apart at 99.
 */
namespace Normevex.Core.CommunicationDevice
{
    public enum BncLine
    {
        X= 0,
        Y= 1,
        PT= 2,
        MAX = 3,

        ALL = 99
    }
}

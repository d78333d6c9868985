/*
 * Addresses a position by settable integer slot and channel numbers.
 */
namespace Normevex.Core.Interfaces
{
    public interface ISlotChannel
    {
        int ChannelNumber { get; set; }
        int SlotNumber { get; set; }
    }
}

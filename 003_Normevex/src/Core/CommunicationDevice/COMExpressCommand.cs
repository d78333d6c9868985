/*
 * The values 4 and 8 are explicit codes and do not follow declaration order.
 */
namespace Normevex.Core.CommunicationDevice
{
    public enum COMExpressCommand
    {
        CalibrateFrontPanelScreen = 4,
        NeedModuleInfo = 8,
    }
}

/*
 * Three continue answers with explicit values; 2 is left unused.
 */
namespace Normevex.Core.Client.ViewModels
{
    public enum ContinueResult
    {
        ContinueYesOption = 0,
        ContinueNoOption = 1,
        CancelOption = 3,
    }
}

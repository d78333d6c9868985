/*
 * Names two unit kinds: Logical values and Ratio values.
 */
namespace Normevex.CoreDisplay.Controls
{
    public enum UnitType
    {
        Logical,
        Ratio
    }
}

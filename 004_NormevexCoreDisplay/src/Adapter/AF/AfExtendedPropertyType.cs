/*
 * Lists the two kinds of extended property value: string or integer.
 */
namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// String is 0 and Int is 1, because neither member sets a value.
    /// </summary>
    public enum AfExtendedPropertyType { String, Int
    }
}

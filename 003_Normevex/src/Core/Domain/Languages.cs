namespace Normevex.Core.Domain
{
    /// <summary>
    /// The languages the client offers, named by their two-letter ISO codes. The order is the
    /// order of the language selector (its index is the value).
    /// </summary>
    public enum Languages
    {
        en,
        ru,
        zh
    }
}

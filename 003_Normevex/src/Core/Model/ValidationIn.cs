namespace Normevex.Core.Model
{
    /// <summary>
    /// Where a validation rule applies.
    /// </summary>
    public enum ValidationIn
    {
        Production,
        Design,
        RootDomain
    }
}

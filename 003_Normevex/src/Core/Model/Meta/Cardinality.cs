namespace Normevex.Core.Model.Meta
{
    /// <summary>
    /// How many related records a relationship needs: any number (N), at least one, or a fixed
    /// range.
    /// </summary>
    public enum Cardinality
    {
        N,
        OneOrMore,
        Fixed
    }
}

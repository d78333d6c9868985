namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// The version of the AF library this program writes into a database's extended
    /// properties: the newest version the AF nodes know (AFNodeRack adds the last attributes at 19).
    /// </summary>
    public static class TemplateVersion
    {
        public const int CurrentVersion = 19;
    }
}

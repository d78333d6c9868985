/*
 * Holds one shared constant: the CMS version identifier.
 */
namespace Normevex.CoreDisplay
{
    /// <summary>
    /// The value is a const, so it is copied into calling assemblies at build time.
    /// </summary>
    public static class CommonConstants
    {
        public const string CmsVersionIdentifier = "2024";
    }
}

/*
 * Holds WPF pack URIs to icon images bundled as resources in the Normevex.Client.CMS assembly.
 */
namespace Normevex.Client.CMS.ViewModels
{
    public static class Icons
    {
        public const string Bookmark = @"pack://application:,,,/Normevex.Client.CMS;component/Windows/Icons/bookmark.png";
        public const string Help = @"pack://application:,,,/Normevex.Client.CMS;component/Windows/Icons/Help.png";
    }
}

/*
 * Image locations for UI icons. Help and Bookmark are WPF pack URIs into a resource assembly,
 * while FileOpen is a relative path. Being const, the strings are copied into calling assemblies.
 */
namespace Normevex.Core.Client.ViewModels
{
    public static class Icons
    {
        public const string FileOpen = "../open.png";
        public const string Bookmark = "pack://application:,,,/Normevex.Client.CMS;component/Windows/Icons/bookmark.png";
        public const string Help = "pack://application:,,,/Normevex.Client.CMS;component/Windows/Icons/Help.png";
    }
}

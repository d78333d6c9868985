/*
 * Holds string keys for UI icons; each value is spelled exactly like its constant's name, so
 * renaming a constant leaves the key unchanged unless the string is edited as well, and a mismatch
 * shows only at lookup time.
 */
namespace Normevex.Client.CMS.ViewModels
{
    public static class UiConstants
    {
        public const string CameraIcon16 = "CameraIcon16";
        public const string PinIcon16 = "PinIcon16";
        public const string TimeLockIcon16 = "TimeLockIcon16";
        public const string FullscreenIcon16 = "FullscreenIcon16";
        public const string DotDotDotIcon16 = "DotDotDotIcon16";

        public const string RefreshZoomIcon16 = "RefreshZoomIcon16";
        public const string ZoomInIcon16 = "ZoomInIcon16";
        public const string ZoomOutIcon16 = "ZoomOutIcon16";
        public const string GearIcon16 = "GearIcon16";
        public const string CreateMarker16 = "CreateMarker16";
        public const string CsvIcon16 = "CsvIcon16";
    }
}

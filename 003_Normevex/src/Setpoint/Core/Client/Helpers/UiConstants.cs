/*
 * String constants for icon keys covering camera, pin, time lock, fullscreen, cursor, zoom, gear
 * and marker actions, kept in one static class so callers share a single spelling.
 */
namespace Setpoint.Core.Client.Helpers {
    public static class UiConstants {
        /// <summary>
        /// Being const, each value is copied into referencing assemblies at compile time, so a
        /// change needs those callers rebuilt.
        /// </summary>
        public const string CameraIcon16 = "CameraIcon16";
        public const string PinIcon16 = "PinIcon16";
        public const string TimeLockIcon16 = "TimeLockIcon16";
        public const string FullscreenIcon16 = "FullscreenIcon16";
        public const string DotDotDotIcon16 = "DotDotDotIcon16";
        public const string SingleCursorIcon16 = "SingelCursorIcon16";
        public const string DifferenceCursorIcon16 = "DifferenceCursorIcon16";
        public const string HarmoicCursorIcon16 = "HamronicCursorIcon16";
        public const string SidebandCursorIcon16 = "SidebandCursorIcon16";
        public const string RefreshZoomIcon16 = "RefreshZoomIcon16";
        public const string ZoomInIcon16 = "ZoomInIcon16";
        public const string ZoomOutIcon16 = "ZoomOutIcon16";
        public const string GearIcon16 = "GearIcon16";
        public const string CreateMarker16 = "CreateMarker16";
        public const string DeleteMarker16 = "DeleteMarker16";
    }
}

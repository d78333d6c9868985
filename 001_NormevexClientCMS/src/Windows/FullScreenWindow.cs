/*
 * Fills one monitor's working area with a borderless, maximized window that stays off the taskbar.
 * When the window loads, it applies command bindings and asks GetTargetScreen which monitor to
 * cover. GetTargetScreen prefers a monitor other than the one showing the CMS main window: the
 * primary monitor if it is among them, otherwise the one whose center is nearest.
 */
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using System.Windows;
using System.Windows.Controls;
using Fluent;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.ViewModels;

namespace Normevex.Client.CMS.Windows
{
    public class FullScreenWindow : RibbonWindow, IFullScreenWindow
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        public FullScreenWindow()
        {
            Loaded += OnFullScreenWindowLoaded;
        }

        /// <summary>
        /// Returns the Normevex CMS MainWindow which is the owner of the FullScreenWindow
        /// </summary>
        private static Window MainWindow => Normevex.Core.Client.UI.MainControl as Window;

        private void OnFullScreenWindowLoaded(object sender, RoutedEventArgs e)
        {
            Normevex.Core.Client.UI.ApplyCommandBindings(this);

            var screen = GetTargetScreen().WorkingArea;

            // Bounds are placed on the target screen before maximizing, so the window maximizes on
            // that monitor.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = screen.Left;
            Top = screen.Top;
            Width = screen.Width;
            Height = screen.Height;
            WindowState = WindowState.Maximized;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.None;
        }

        public static System.Windows.Forms.Screen GetTargetScreen()
        {
            var primaryScreen =
                System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.Primary);

            // With no primary monitor or just one monitor, the first screen is used and the main
            // window's position is not checked.
            if (primaryScreen == null || System.Windows.Forms.SystemInformation.MonitorCount == 1)
            {
                return System.Windows.Forms.Screen.AllScreens[0];
            }

            // Finds the monitor that holds the main window by its window handle, then matches it
            // by device name.
            var cmsScreenName = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(MainWindow).Handle).DeviceName;
            var cmsScreen = System.Windows.Forms.Screen.AllScreens.SingleOrDefault(s => s.DeviceName == cmsScreenName);

            if (cmsScreen == null)
            {
                Log.AtError("Unable to determine target screen for full screen window");
                return primaryScreen;
            }

            var otherScreens = System.Windows.Forms.Screen.AllScreens.Except(cmsScreen.ToEnumerable()).ToList();

            // first choice: the other presentation windows to open on the primary monitor if applicable
            var result = otherScreens.FirstOrDefault(s => s.Primary);

            if (result == null)
            {
                // second choice: the other presentation window to open on the screen closest to the cms screen
                var cmsScreenCenter = GetScreenCenter(cmsScreen);
                // Subtracting two Points gives a Vector, and a Vector multiplied by itself is the
                // squared distance: centers (960,540) and (2880,540) give 1920² = 3686400.
                result = otherScreens.OrderBy(s => (GetScreenCenter(s) - cmsScreenCenter) * (GetScreenCenter(s) - cmsScreenCenter)).First();
            }

            return result;
        }

        private static Point GetScreenCenter(System.Windows.Forms.Screen screen)
        {
            // Uses the working area, so X=1920 and Width=1920 give a center X of 2880.
            return new Point(screen.WorkingArea.X + 0.5 * screen.WorkingArea.Width,
                screen.WorkingArea.Y + 0.5 * screen.WorkingArea.Height);
        }
    }
}

using System.Diagnostics;
using System.IO;

namespace Normevex.Core.Updates
{
    /// <summary>
    /// Helpers for the front-panel Windows image.
    /// </summary>
    public static class ImageUtilities
    {
        /// <summary>
        /// The boot loader folder exists only on the front-panel image.
        /// </summary>
        const string BootLoaderDirectory = @"C:\BootLoader";

        public static bool IsFrontPanel()
        {
            return Directory.Exists(BootLoaderDirectory);
        }

        /// <summary>
        /// Runs a command of the image with administrator rights and waits for it to end.
        /// </summary>
        public static void ExecuteAdminCommand(string fileName, string arguments)
        {
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using (var process = Process.Start(info))
            {
                process?.WaitForExit();
            }
        }
    }
}

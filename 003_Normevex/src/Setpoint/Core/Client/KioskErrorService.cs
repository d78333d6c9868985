/*
 * Watches for new top-level windows and closes error windows on a kiosk. Start registers a UI
 * Automation window-opened handler on the desktop root. Each event queues one check on a
 * queue-type SchedulerService under a fixed task id. The check closes every window whose title
 * contains "normevex", "memory", "microsoft windows" or "recycle bin", ignoring case. If a closed
 * normevex title mentions a write protect error or a corrupt file, the check sets showError and a
 * translated notice.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.ViewModels;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;

namespace Setpoint.Core.Client
{
    public class KioskErrorService : IClientService
    {
        /// <summary>
        /// Win32 message that asks a window to close, sent through SendMessage to each matched
        /// handle.
        /// </summary>
        private const UInt32 WM_CLOSE = 0x0010;

        /// <summary>
        /// SendMessage returns only after the target window has handled the message, so the queued
        /// check waits on each window in turn.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        Guid taskId = Guid.NewGuid();
        SchedulerService schedulerService = new SchedulerService(null) { ScheduleType = ScheduleType.Queue };
        
        ResetTask showError;

        public void Start()
        {
            CheckKioskErrors();
        }

        public void CheckKioskErrors()
        {
            // Each call replaces showError and registers one more handler, so calling this twice
            // queues the check twice for every opened window.
            showError = new ResetTask(null, () => UI.ShowCurrentMessage(4000), 2000);

            // TreeScope.Children of the root element limits events to top-level windows.
            Automation.AddAutomationEventHandler(WindowPattern.WindowOpenedEvent, 
                AutomationElement.RootElement, TreeScope.Children,
                 (sender, e) =>
                 {
                     schedulerService.Add(taskId, () =>
                     {
                         // Titles are lower-cased before matching, so the checks ignore case. A
                         // title that appears in both lists, such as one containing "normevex" and
                         // "memory", is sent WM_CLOSE twice.
                         bool writeprotecterrorfound = false;
                         bool corruptsdfound = false;

                         //get open windows
                         var openWindows = OpenWindowGetter.GetOpenWindows();

                         //check if windows are normevex window
                         var normevexWindows = (from item in openWindows
                                                    where item.Value.ToLower().Contains("normevex")
                                                    select item).ToList();

                         //check if windows are error windows
                         var errorWindows = (from item in openWindows
                                             where (item.Value.ToLower().Contains("memory")
                                                    || item.Value.ToLower().Contains("microsoft windows")
                                                    || item.Value.ToLower().Contains("recycle bin"))
                                             select item).ToList();

                         // Every window whose title contains "normevex" is closed, including any
                         // with no error text. The flags only decide which notice is shown.
                         foreach (var item in normevexWindows)
                         {
                             if (item.Value.ToLower().Contains("write protect error"))
                             {
                                 writeprotecterrorfound = true;
                             }

                             if (item.Value.ToLower().Contains("corrupt file"))
                             {
                                 corruptsdfound = true;
                             }

                             Normevex.Core.Log.AtError("KioskErrorService closed window: " + item.Value);
                             SendMessage(item.Key, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                         }

                         foreach (KeyValuePair<IntPtr, string> item in errorWindows)
                         {
                             Normevex.Core.Log.AtError("KioskErrorService closed window: " + item.Value);
                             SendMessage(item.Key, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                         }

                         // When both flags are set, the write-protection notice is assigned last.
                         if (corruptsdfound)
                         {
                             showError.Set();
                             Normevex.Core.Client.UI.Notifier.Notify = "SDCardCorrupt".Translate();
                         }

                         if (writeprotecterrorfound)
                         {
                             showError.Set();
                             Normevex.Core.Client.UI.Notifier.Notify = "SDWriteProtectionError".Translate();
                         }
                     });
                 });
        }
    }
}

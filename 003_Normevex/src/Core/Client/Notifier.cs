/*
 * Holds the notification text and banner flags shared by the layouts, with a priority mode that
 * locks the plain notification. While SetPriorityMessaging is in force, writes through Notify and
 * NotifyUI are ignored and only NotifyPriorityUI changes the text; ClearPriorityMessaging reopens
 * Notify and makes NotifyPriorityUI do nothing.
 */
using System.Windows;
using System.Windows.Threading;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client
{
    /// <summary>
    /// Notifier and observer are reserved for messages to be added to ALL ILayouts
    /// </summary>
    public class Notifier : Normevex.Core.Client.ViewModel
    {
        object bannerNotify = string.Empty;
        object bannerStatement = string.Empty;
        object notify = string.Empty;

        /// <summary>
        /// Read by both the Notify setter and NotifyPriorityUI with opposite meanings, so exactly
        /// one of NotifyUI and NotifyPriorityUI takes effect at any time.
        /// </summary>
        bool priorityMessaging;

        // Layout Handlers
        bool showNotification;
        bool showSafeModeNotification;
        public Notifier()
        {
            
        }

        public object BannerNotify
        {
            get
            {
                return bannerNotify;
            }

            set
            {
                Set(ref bannerNotify, value);
            }
        }

        public object BannerStatement
        {
            get
            {
                return bannerStatement;
            }

            set
            {
                Set(ref bannerStatement, value);
            }
        }

        public void SetPriorityMessaging()
        {
            priorityMessaging = true;
        }

        public void ClearPriorityMessaging()
        {
            priorityMessaging = false;
        }

        /// <summary>
        /// Writes the backing field and raises the change itself, because the Notify setter would
        /// drop the value while priority mode is on.
        /// </summary>
        public void NotifyPriorityUI(string notification)
        {
            if (priorityMessaging)
            {
                UI.Update(() =>
                { 
                    notify = notification;
                    Change(nameof(Notify));
                });
            }
        }

        /// <summary>
        /// Goes through the Notify setter, so it has no effect during priority mode.
        /// </summary>
        public void NotifyUI(string notification)
        {
            UI.Update(() =>
            { 
                Notify = notification;
            });
        }

        public object Notify
        {
            get
            {
                return notify;
            }
            set
            {
                if (!priorityMessaging)
                    Set(ref notify, value);
            }  
        }

        public bool ShowNotification
        {
            get
            {
                return showNotification;
            }

            set
            {
                // Showing the general notification first hides the safe-mode banner, so this
                // setter never leaves both shown; the banner's visibility is re-raised before
                // showNotification is stored.
                if (value)
                {
                    ShowSafeModeNotification = false;
                    Change(nameof(ShowSafeModeNotification));
                }

                Change(nameof(SafeModeBannerVisibility));

                Set(ref showNotification, value, nameof(ShowNotification));
            }
        }
        [UsedImplicitly]
        public Visibility SafeModeBannerVisibility
        {
            get
            {
                if (!ShowSafeModeNotification)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
            set
            {
            }
        }
         
        public bool ShowSafeModeNotification
        {
            get
            {
                return showSafeModeNotification;
            }

            set
            {
                Set(ref showSafeModeNotification, value, nameof(ShowSafeModeNotification));
                // SafeModeBannerVisibility is computed, so its change must be raised whenever the
                // flag it reads changes.
                Change(nameof(SafeModeBannerVisibility));
            }
        }
         
        protected override void LoadData()
        {
            
        }

        protected override void ClearData()
        {
            
        }
    }
}

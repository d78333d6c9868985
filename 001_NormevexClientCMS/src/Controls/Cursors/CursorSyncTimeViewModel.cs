using System;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// Specific mode where all cursors share the same location.
    /// The reason is when the user clicks in minimum display mode then
    /// the chart does not have data to search.
    /// </summary>
    public class CursorSyncTimeViewModel : ViewModel
    {
        private readonly ITimeService timeService;

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static CursorSyncTimeViewModel Instance { get; private set; }

        /// <summary>
        /// Tracking cursors all get there sync time from here.
        /// </summary>
        public static DateTime SyncTime => Instance.timeService.GetDynamicTime();

        /// <summary>
        /// Prevents a default instance of the <see cref="CursorSyncTimeViewModel"/> class from being created.
        /// </summary>
        private CursorSyncTimeViewModel(ITimeService timeService)
        {
            NameId = "Cursors";
            this.timeService = timeService;
        }

        /// <summary>
        /// Setups the specified sync time.
        /// </summary>
        /// <param name="timeService">Time Service.</param>
        public static void Setup(ITimeService timeService)
        {
            // Each call replaces the shared instance, so cursors read the most recently supplied
            // time service.
            Instance = new CursorSyncTimeViewModel(timeService);
        }

        /// <summary>
        /// Loads the data.
        /// </summary>
        protected override void LoadData()
        {
        }

        /// <summary>
        /// Clears the data.
        /// </summary>
        protected override void ClearData()
        {
        }
    }
}

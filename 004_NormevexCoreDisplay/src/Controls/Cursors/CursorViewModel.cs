using Normevex.Core.Domain;
using Normevex.Core.Client;
using System;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Client.Display;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    /// <summary>
    /// Houses the logic surrounding cursors being turned on and off for all trackers
    /// </summary>
     
    public class CursorViewModel : ViewModel<ControlPreference>
    {
        /// <summary>
        /// The most recently constructed instance; SyncTime reads through it, so it throws until
        /// one has been constructed.
        /// </summary>
        static CursorViewModel host;
        /// <summary>
        /// Static, so every tracker shares one on/off state.
        /// </summary>
        public static bool ShowDefaultCursors { get; set; }
        ITimeService time_service;
        public static DateTime SyncTime
        {
            get
            {
                // Time used to place cursors when they are switched back on.
                return host.time_service.GetDynamicTime();
            }
        }
        public bool ShowCursor 
        { 
            get
            {
                return ShowDefaultCursors;
            }
            set // Turns on and off the cursors and tells the cursors to draw themselves one last time to make sure they are removed
            {
                ShowDefaultCursors = value;
				// Keeps the stored preference in step with the switch so the choice is saved.
				if (this.Items.Count > 0)
				{
					var cursor_preference = this.Items.FirstOrDefault() as ControlPreference;
					cursor_preference.IsSelected = value;
				}
                Notify("ShowCursor");
                if (value)
                {
                    // Switching on redraws cursors at the shared sync time.
                    UI.RaiseCommandHandlers(DisplayCommands.SetCursor, CursorViewModel.SyncTime);
                }
                else
                {
                    // Switching off clears tracking elements so cursors already drawn are removed.
                    UI.RaiseCommandHandlers(NormevexCommands.ClearTrackingElements, false);
                }
            }
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="store">The store through which to pull any settings</param>
        public CursorViewModel(IStore store, ITimeService time_service)
            : base("Cursors", store)
        {
            where = (cp, s) => cp.Name == "ShowCursors";
            this.time_service = time_service;
            // The latest instance replaces any earlier one as the SyncTime source.
            host = this;
        }

        /// <summary>
        /// Loads the ShowCursor preference from the record that contains it
        /// </summary>
        protected override void LoadData()
        {
            base.LoadData();
        }
        /// <summary>
        /// OnItemsLoaded loads the data after data has been Loaded.
        /// </summary>
        protected override void OnItemsLoaded()
        {
            var id = this.Items.FirstOrDefault() as ControlPreference;
            if (id != null)
            {
                // Goes through the setter so the loaded preference also raises the draw or clear
                // command.
                ShowCursor = id.IsSelected;
            }
        }

        protected override void ClearData()
        {

        }

    }
}

/*
 * Exposes a list of custom event views, the currently active one and a cancel flag as bindable
 * properties, each raising change notification through Set. It loads and clears no data of its
 * own.
 */
using Normevex.Core.Client;
using System.Collections.ObjectModel;

namespace Normevex.Client.CMS.PlotPlugin
{
    public class CustomEventManagerView : ViewModel, Normevex.Core.Interfaces.ICustomEvent
    {
        protected ObservableCollection<CustomEventView> customEventList = new ObservableCollection<CustomEventView>();
        protected CustomEventView activeCustomEvent;
        private bool cancel = false;

        public CustomEventManagerView()
        {
            Active = true;
        }

        public ObservableCollection<CustomEventView> CustomEvents
        {
            get { return customEventList; }
            // Replacing the whole collection notifies bindings, while adds and removes inside the
            // existing collection are reported by ObservableCollection itself.
            set { Set(ref customEventList, value, () => CustomEvents); }
        }

        public CustomEventView ActiveCustomEvent
        {
            get { return activeCustomEvent; }
            set { Set(ref activeCustomEvent, value, () => ActiveCustomEvent); }
        }

        public bool Cancel
        {
            get { return cancel; }
            set { Set(ref cancel, value, () => Cancel); }
        }

        protected override void LoadData()
        {
        }

        protected override void ClearData()
        {
        }
    }
}

using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace
 Normevex.Client.CMS.ViewModels
{
    public class GeneralPreferenceViewModel : ViewModel<GeneralPreference>, IGeneralPreferenceViewModel
    {
        public GeneralPreferenceViewModel(IStore preferencesStore) : base("GeneralPreferences", preferencesStore)
        {}

        /// <summary>
        /// Falls back to a fresh default preference when nothing is loaded, so callers never
        /// receive null.
        /// </summary>
        public GeneralPreference GlobalPreference => Items?.OfType<GeneralPreference>().FirstOrDefault() ?? new GeneralPreference();

        /// <summary>
        /// The loaded record replaces the fallback, so bindings made before the load read it again.
        /// </summary>
        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            Notify(nameof(GlobalPreference));
        }
    }
}

using System.Collections.Generic;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
	public class EventFrameViewModel : PageViewModel
	{
		public EventFrameViewModel(Plugin plugin,
				IEnumerable<PlotTypes> relevantPlotTypes,
				IStore editStore,
				IProvider provider,
				IDataStore dataStore,
				string nameId)
			: base(plugin, relevantPlotTypes, editStore, null, provider, null, dataStore, nameId)
		{
			// Set the default update interval to 300ms
			// This is overkill for a user interface but during a page "Execute" 
			// we push data through the plots as fast as possible and
			// with each comparison that pushes data we update the UI.
			// 20220920: we decided to limit the update interval to reduce
			// the amount of api traffic and UI updates.
			UIUpdateInterval = 300;
		}

		protected override void OnPagePositioned()
		{
			base.OnPagePositioned();

			// Whether reference data can be added depends on the page position, so bindings are
			// told to re-check it after positioning.
			Notify("CanAddReferenceData");
		}
	}
}

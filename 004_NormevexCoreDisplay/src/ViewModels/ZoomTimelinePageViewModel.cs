/*
 * A page view model limited to the zoom timeline plot type. It passes its arguments unchanged to
 * the base page, together with a list holding that one type, and adds no behaviour of its own.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.ViewModels;

namespace Normevex.CoreDisplay.ViewModels
{
    public class ZoomTimelinePageViewModel : PageViewModel
    {
        public ZoomTimelinePageViewModel(Plugin plugin, IStore store, IProvider provider, BreadCrumbViewModel breadCrumbs, IDataStore dataStore, string nameId)
            : base(plugin, new List<PlotTypes> {PlotTypes.ZoomTimelinePlot}, store, provider, breadCrumbs, dataStore, nameId)
        {
        }
    }
}

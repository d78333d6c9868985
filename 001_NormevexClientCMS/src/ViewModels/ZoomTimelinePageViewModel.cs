/*
 * Page view model limited to the single ZoomTimeline plot type. It passes null as the base
 * constructor's fourth argument and forwards every other dependency unchanged.
 */
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using System.Collections.Generic;

namespace Normevex.Client.CMS.ViewModels
{
    public class ZoomTimelinePageViewModel : PageViewModel
    {
        public ZoomTimelinePageViewModel(Plugin plugin, IStore store, IProvider provider,
            TreeHierarchyViewModel treeHierarchyViewModel, CoreDisplay.Interfaces.IDataStore dataStore, string nameId)
            : base(plugin, new List<PlotTypes> { PlotTypes.ZoomTimeline}, store, null, provider, treeHierarchyViewModel, dataStore, nameId)
        {
        }
    }
}

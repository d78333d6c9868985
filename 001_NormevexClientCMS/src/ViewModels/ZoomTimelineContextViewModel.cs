/*
 * Builds the plot context for zoom timelines on a new empty Plot and registers change handlers for
 * Plot, Container and Trace records that return true for every record and argument.
 */
using Normevex.Client.CMS.Commands;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    public class ZoomTimelineContextViewModel : PlotsContextViewModel
    {
        public ZoomTimelineContextViewModel(IStore editStore, IStore preferenceStore) :
            base(new Plot(), editStore, preferenceStore)
        {
            RegisterChangeHandler(typeof(Plot), (record, args) => true);
            RegisterChangeHandler(typeof(Container), (record, args) => true);
            RegisterChangeHandler(typeof(Trace), (record, args) => true);
        }
    }
}

/*
 * A zoom timeline plot context built on a new empty Plot, whose handlers return true for every
 * Plot, Container and Trace change record and argument.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.ViewModels
{
    public class ZoomTimelineContextViewModel : PlotsContextViewModel
    {
        public ZoomTimelineContextViewModel(IStore editStore, IStore preferenceStore)
            : base(new Plot(), editStore, preferenceStore)
        {
            RegisterChangeHandler(typeof(Plot), (record, args) => true);
            RegisterChangeHandler(typeof(Container), (record, args) => true);
            RegisterChangeHandler(typeof(Trace), (record, args) => true);
        }
    }
}

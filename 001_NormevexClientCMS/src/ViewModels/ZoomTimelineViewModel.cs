/*
 * Plot view model for zoom timelines that keeps the event data service only to decide whether its
 * context menu offers a marker-creation command.
 */
using Normevex.Client.CMS.Commands;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core;
using System.Collections.Generic;
using System.Windows.Input;

namespace Normevex.Client.CMS.ViewModels
{
    public class ZoomTimelineViewModel : PlotViewModel
    {
        private readonly IEventDataService eventService;
        public ZoomTimelineViewModel(Plot plot,
            IStore editStore,
            CoreDisplay.Services.ITimeService userTimeService,
            IEventDataService eventDataService)
            : base(plot, editStore, userTimeService)
        {
            this.eventService = eventDataService;
        }

        protected override IEnumerable<ICommand> GetContextMenuCommands(Plot plot)
        {
            // Because this method is an iterator, the check runs each time the menu commands are
            // enumerated. Without event management the sequence is empty; otherwise it yields one
            // AddCustomEvent command that carries this plot as its parameter.
            if (eventService.CanManageEvents())
                yield return new ContextMenuCommand<Plot>(CmsCommands.AddCustomEvent)
                {
                    Id = "CreateStateMarker",
                    Name = Strings.CreateMarker,
                    IconKey = "CreateMarker16",
                    Parameter = plot
                };
        }
    }
}

/*
 * A zoom timeline plot view model that adds a context menu command to create a custom event
 * marker, but only when the event service allows managing events.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;

namespace Normevex.CoreDisplay.ViewModels
{
    public class ZoomTimelineViewModel : PlotViewModel
    {
        private readonly IEventDataService eventService;

        public ZoomTimelineViewModel(Plot plot, IStore editStore, ITimeService userTimeService, IEventDataService eventDataService) : base(plot, editStore, userTimeService)
        {
            eventService = eventDataService;
        }

        protected override IEnumerable<ICommand> GetContextMenuCommands(Plot plot)
        {
            // This is an iterator, so CanManageEvents is checked each time the commands are
            // enumerated, not when the view model is built; if it returns false, the sequence is
            // empty.
            if (eventService.CanManageEvents())
            {
                yield return new Normevex.Client.CMS.Commands.ContextMenuCommand<Plot>(DisplayCommands.AddCustomEvent, true)
                {
                    Name = StringTable.Get("CreateMarker"),
                    IconKey = "CreateMarker16",
                    Parameter = plot
                };
            }
        }
    }
}

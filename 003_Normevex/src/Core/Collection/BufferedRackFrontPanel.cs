using System;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// The buffered rack behind the rack's own front panel; it reads the rack through the local
    /// rack buffer, as the base does.
    /// </summary>
    public class BufferedRackFrontPanel : BufferedRack
    {
        public BufferedRackFrontPanel(Guid rackId, ISetpointRackBuffer setpointRackBuffer, RackConfigurationState initialState,
            IPoller rackStatePoller)
            : base(rackId, setpointRackBuffer, initialState, rackStatePoller)
        {
        }
    }
}

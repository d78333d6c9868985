/*
 * Empty implementation: registering events and a heartbeat both do nothing.
 */
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service
{
    public class BaseClientServiceEvents : IClientEvents
    {
        public void RegisterEvents(IService serviceEvents)
        {
        }
        public void HeartBeat()
        {
        }
    }
}

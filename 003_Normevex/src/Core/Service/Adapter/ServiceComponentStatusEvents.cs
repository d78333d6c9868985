namespace Normevex.Core.Service.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Extensions;
    using Interfaces;
    using Normevex.Core.Domain.Service;

    /// <summary>
    /// Raises locally the component status notifications that arrive through the callback
    /// channel; with no subscribers a notification is dropped without error.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class ServiceComponentStatusEvents : IServiceComponentStatusEvents
    {
        public event Action<IList<RackComponentStatus>> ComponentStatusChangedEvent;

        public event Action CompressionSettingsResetNotifyEvent;

        public event Action SetTimeEvent;

        public void HeartBeat()
        {
        }

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void ComponentStatusChanged(IList<RackComponentStatus> statusList)
        {
            if (ComponentStatusChangedEvent.IsNotNull())
            {
                ComponentStatusChangedEvent(statusList);
            }
        }

        public void CompressionSettingsReset()
        {
            if (CompressionSettingsResetNotifyEvent.IsNotNull())
            {
                CompressionSettingsResetNotifyEvent();
            }
        }

        public void SyncServerTime()
        {
            if (SetTimeEvent.IsNotNull())
            {
                SetTimeEvent();
            }
        }
    }
}

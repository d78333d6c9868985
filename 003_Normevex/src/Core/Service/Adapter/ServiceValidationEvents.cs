/*
 * Client-side callback target for validation. WCF calls to ValidationChanged, ValidationCompleted
 * and ValidationCanceled are re-raised as local .NET events, each only when a handler is attached.
 * Because of ConcurrencyMode.Multiple, these callbacks may arrive on several threads at once.
 */
namespace Normevex.Core.Service.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Extensions;
    using Interfaces;
    using Normevex.Core.Domain.Service;

    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class ServiceValidationEvents : IServiceValidationEvents
    {
        public event Action<IList<ValidationStatus>> ValidationChangedEvent;

        public event Action ValidationCompletedEvent;

        public event Action ValidationCanceledEvent;

        public void HeartBeat()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Registration is delegated entirely to the given service's Register method.
        /// </summary>
        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void ValidationChanged(IList<ValidationStatus> statusList)
        {
            // The null check skips raising when no handler is attached. The status list is passed
            // on as received.
            if (ValidationChangedEvent.IsNotNull())
            {
                ValidationChangedEvent(statusList);
            }
        }

        public void ValidationCanceled()
        {
            if (ValidationCanceledEvent.IsNotNull())
            {
                ValidationCanceledEvent();
            }
        }

        public void ValidationCompleted()
        {
            if (ValidationCompletedEvent.IsNotNull())
            {
                ValidationCompletedEvent();
            }
        }
    }
}

/*
 * Callback contract for validation runs. Three operations report changed statuses, cancellation
 * and completion. Each is mirrored by an event of matching signature for local subscribers.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Domain.Service;

namespace Normevex.Core.Interfaces
{
    public interface IServiceValidationEvents : IClientEvents
    {
        event Action<IList<ValidationStatus>> ValidationChangedEvent;
        event Action ValidationCanceledEvent;
        event Action ValidationCompletedEvent;

        [OperationContract]
        void ValidationChanged( IList<ValidationStatus> statusList );

        [OperationContract]
        void ValidationCanceled();

        [OperationContract]
        void ValidationCompleted();
    }
}

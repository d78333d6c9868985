/*
 * InitializeStatuses takes a rack Guid and its component statuses; SetStatus takes only a status
 * list.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Domain.Service;

namespace Normevex.Core.Interfaces
{
    public interface IDeviceStatus
    {
        void InitializeStatuses(Guid rackId, IList<RackComponentStatus> statusList);
        void SetStatus(IList<RackComponentStatus> statusList);
    }
}

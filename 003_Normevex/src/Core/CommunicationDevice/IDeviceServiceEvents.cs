/*
 * A callback that reports progress for an operation id as a float percentage.
 */
using System;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;
using System.ServiceModel;

namespace Normevex.Core.CommunicationDevice
{
    public interface IDeviceServiceEvents : IClientEvents
    {
        [OperationContract]
        void ProgressUpdate( Guid id, float percent );
    }
}

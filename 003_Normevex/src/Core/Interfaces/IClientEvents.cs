/*
 * Declares a WCF service contract in which only HeartBeat is marked as an operation.
 */
using System.ServiceModel;
using Normevex.Core.Service;

namespace Normevex.Core.Interfaces
{
    [ServiceContract]
    public interface IClientEvents 
    {
        void RegisterEvents(IService serviceEvents);

        [OperationContract]
        void HeartBeat();
    }
}

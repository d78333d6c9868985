/*
 * Exposes navigation by startup arguments and load-status queries as a WCF service contract, each
 * marked as an operation.
 */
using System.ServiceModel;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.Services
{  
    [ServiceContract]
    public interface IApplicationNavigator : IService
    {
        [OperationContract]
        bool NavigateToStartupArgs(string[] arg);

        [OperationContract]
        bool IsLoaded();

        [OperationContract]
        bool IsLoading();
    }
}

/*
 * WCF service contract whose single operation, Start, takes a WPF Window; server-to-client
 * notifications arrive through IUpdateServiceEvents, the declared callback contract.
 */
using System.ServiceModel;
using System.Windows;

using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;

namespace Normevex.Core.Updates {
    [ServiceContract( CallbackContract = typeof( IUpdateServiceEvents ) )]
    [KnownAssembly( "Normevex.Core.Updates.IUpdateService" )]
    public interface IUpdateService : IService {
        [OperationContract]
        void Start ( Window window );
    }
}

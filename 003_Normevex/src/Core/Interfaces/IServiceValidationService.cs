/*
 * WCF contract for validation whose progress returns through IServiceValidationEvents. Initialize
 * supplies validators and a store. Validate takes no arguments, while ValidateSpecific narrows the
 * run to validator ids and records; both return an int. CancelValidation stops a run.
 */
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using Normevex.Core.Domain.Service;
using System.Collections.Generic;
using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    [KnownAssembly( "Normevex.Core.Interfaces.IServiceValidationService" )]
    [ServiceContract( CallbackContract = typeof( IServiceValidationEvents ) )]
    public interface IServiceValidationService : IService
    {
        [OperationContract]
        void Initialize( IList<IValidate> validators, IStore store );

        [OperationContract]
        void CancelValidation();

        [OperationContract]
        int Validate();

        [OperationContract]
        int ValidateSpecific( IList<string> validatorIds, IList<Record> recordsToValidate );
    }

}

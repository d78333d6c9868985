/*
 * Subclasses RemoteDataServerAuthorization with the base constructor flag set to false; the
 * front-panel variant passes true instead.
 */
using System.Net.Security;
using System.ServiceModel;
using BKVibro.Common.Wcf;
using Normevex.Core.Extensions;

namespace Normevex.Core.Service.Adapter
{
    [UsedImplicitly]
    public class AdapterRemoteDataServerAuthorization : RemoteDataServerAuthorization
    {
        [UsedImplicitly]
        public AdapterRemoteDataServerAuthorization() : base(false)
        {
        }
    }
}

/*
 * Subclasses RemoteDataServerAuthorization with the base constructor flag set to true; the adapter
 * variant passes false instead.
 */
using System.Net.Security;
using System.ServiceModel;
using BKVibro.Common.Wcf;
using Normevex.Core.Extensions;

namespace Normevex.Core.Service.Adapter
{
    [UsedImplicitly]
    public class FrontPanelRemoteDataServerAuthorization : RemoteDataServerAuthorization
    {
        [UsedImplicitly]
        public FrontPanelRemoteDataServerAuthorization() : base(true)
        {
        }
    }
}

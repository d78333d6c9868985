// Stand-in for the rack vendor's common library (BKVibro.Common.Wcf): only the members this project
// calls. Written from its callers.
using System.ServiceModel;

namespace BKVibro.Common.Wcf
{
    /// <summary>
    /// Base of the WCF authorization managers that guard the remote data server; the subclasses are
    /// created by WCF from the service configuration. Access checks are left to WCF's default.
    /// </summary>
    public abstract class RemoteDataServerAuthorization : ServiceAuthorizationManager
    {
        /// <param name="isFrontPanel">True for the front-panel variant, false for the adapter one.</param>
        protected RemoteDataServerAuthorization(bool isFrontPanel)
        {
            IsFrontPanel = isFrontPanel;
        }

        /// <summary>
        /// Which variant this is, as given to the constructor.
        /// </summary>
        protected bool IsFrontPanel { get; }

        /// <summary>
        /// Set by the host at start: true when users come from the program's own principal
        /// manager rather than from Windows accounts.
        /// </summary>
        public static bool UseSelfContainedSecurityPrincipalManager { get; set; }
    }
}

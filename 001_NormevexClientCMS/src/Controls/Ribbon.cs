/*
 * Fluent ribbon that exposes itself to UI automation through a CustomAutomationPeer built from its
 * Name.
 */
namespace Normevex.Client.CMS.Controls
{
    using System.Windows.Automation.Peers;
    using Automation;

    public class Ribbon : Fluent.Ribbon
    {
        #region Overrides

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new CustomAutomationPeer(this, this.Name, null);
        }
        #endregion
    }
}

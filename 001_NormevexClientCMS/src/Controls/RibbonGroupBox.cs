/*
 * Fluent ribbon group box whose UI automation peer is a CustomAutomationPeer created with the
 * control's Name.
 */
namespace Normevex.Client.CMS.Controls
{
    using System.Windows.Automation.Peers;
    using Automation;

    public class RibbonGroupBox : Fluent.RibbonGroupBox
    {
        #region Overrides

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new CustomAutomationPeer(this, this.Name, null);
        }
        #endregion
    }
}

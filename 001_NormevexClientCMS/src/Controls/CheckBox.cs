/*
 * Gives the Fluent check box a CustomAutomationPeer that is built from the control and its Name.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Fluent;
using Normevex.Client.CMS.Controls.Automation;

namespace Normevex.Client.CMS.Controls
{
    public class CheckBox : Fluent.CheckBox
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new CustomAutomationPeer(this, Name);
        }
    }
}

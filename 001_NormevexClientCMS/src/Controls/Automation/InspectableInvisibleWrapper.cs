/*
 * Gives a Border a CustomAutomationPeer whose class name is the element's Name.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class InspectableInvisibleWrapper : Border
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new CustomAutomationPeer(this, this.Name);
        }
    }
}

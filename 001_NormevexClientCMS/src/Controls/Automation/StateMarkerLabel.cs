/*
 * A text block whose automation peer has class "StateMarkerLabel" and uses Text as its name. Text
 * is captured when the peer is created.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class StateMarkerLabel : TextBlock
    {
        public StateMarkerLabel()
        {
            
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new CustomAutomationPeer(this, "StateMarkerLabel", this.Text);
        }
    }
}

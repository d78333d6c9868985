/*
 * Gives a toggle button a RawAutomationPeer, exposing its visual children instead of the standard
 * toggle-button peer.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class InspectableToggleButton : ToggleButton
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

/*
 * Gives the drop-down colour picker a RawAutomationPeer, so automation tools reach the controls
 * inside its visual tree.
 */
using System.Windows.Automation.Peers;
using Mindscape.WpfElements;
using Mindscape.WpfElements.Charting;
using Normevex.CoreDisplay.Controls.Automation;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class InspectableDropDownColorPicker : DropDownColorPicker
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

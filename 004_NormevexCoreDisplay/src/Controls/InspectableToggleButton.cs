/*
 * Toggle button whose automation peer lists its visual descendants, so content inside the button
 * appears as UI Automation children.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System.Windows.Automation.Peers;
    using System.Windows.Controls.Primitives;

    using Normevex.CoreDisplay.Controls.Automation;

    public class InspectableToggleButton : ToggleButton
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

/*
 * Items control whose automation peer reports its visual descendants to UI Automation, walking
 * into GroupItem containers.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System.Windows.Automation.Peers;
    using System.Windows.Controls;

    using Normevex.CoreDisplay.Controls.Automation;

    public class InspectableItemsControl : ItemsControl
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

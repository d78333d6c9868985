/*
 * Replaces ItemsControl's item-based peer with RawAutomationPeer, which reports visual children
 * instead.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class InspectableItemsControl : ItemsControl
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

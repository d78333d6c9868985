/*
 * Swaps the grouping control's peer for RawAutomationPeer, which walks its visual tree and
 * recurses into GroupItems.
 */
using System.Windows.Automation.Peers;
using Normevex.CoreDisplay.Controls;
using Normevex.CoreDisplay.Controls.Automation;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class InspectableGroupingItemsControl : GroupingItemsControl
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

/*
 * Gives the Fluent ribbon tab control a RawAutomationPeer, exposing its visual descendants rather
 * than the ribbon's standard peer children.
 */
using System.Windows.Automation.Peers;
using Fluent;
using Normevex.CoreDisplay.Controls.Automation;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class InspectableRibbonTabControl : RibbonTabControl
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

/*
 * Replaces the chart axis's automation peer with RawAutomationPeer, so automation sees its visual
 * children.
 */
using System.Windows.Automation.Peers;
using Mindscape.WpfElements.Charting;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class InspectableChartAxis : ChartAxis
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

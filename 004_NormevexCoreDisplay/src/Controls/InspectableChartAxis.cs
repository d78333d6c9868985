/*
 * Chart axis whose automation peer exposes its visual descendants, so elements drawn inside the
 * axis are reachable through UI Automation.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System.Windows;
    using System.Windows.Automation.Peers;

    using Normevex.CoreDisplay.Controls.Automation;

    using Mindscape.WpfElements.Charting;

    public class InspectableChartAxis : ChartAxis
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

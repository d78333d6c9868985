/*
 * Exposes an axis-title TextBlock to UI Automation as both a control and a content element with
 * class name "AxisTitle". RawAutomationPeer creates it for text blocks templated by SafeChartAxis.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class AxisTitleAutomationPeer : TextBlockAutomationPeer
    {
        public AxisTitleAutomationPeer(TextBlock owner) : base(owner)
        {
        }

        protected override bool IsContentElementCore()
        {
            return true;
        }
        
        protected override bool IsControlElementCore()
        {
            return true;
        }
        
        protected override string GetClassNameCore()
        {
            return "AxisTitle";
        }
    }
}

/*
 * Exposes the chart's drawing Canvas to UI Automation as a control and content element with class
 * name "ChartCanvas". RawAutomationPeer uses it only for a canvas named PART_ChartCanvas.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class ChartCanvasAutomationPeer : FrameworkElementAutomationPeer
    {
        public ChartCanvasAutomationPeer(Canvas owner) : base(owner)
        {
        }
        
        protected override bool IsControlElementCore()
        {
            return true;
        }
        
        protected override bool IsContentElementCore()
        {
            return true;
        }

        protected override string GetClassNameCore()
        {
            return "ChartCanvas";
        }
    }
}

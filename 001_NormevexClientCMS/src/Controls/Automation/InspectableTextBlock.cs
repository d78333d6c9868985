/*
 * A TextBlock whose peer keeps standard TextBlock behaviour but forces both the control-element
 * and content-element flags true. This makes it appear in both automation views, including inside
 * templates.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class InspectableTextBlock : TextBlock
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new InspectableTextBlockAutomationPeer(this);
        }

        private class InspectableTextBlockAutomationPeer : TextBlockAutomationPeer
        {
            public InspectableTextBlockAutomationPeer(InspectableTextBlock owner) : base(owner)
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
        }
    }
}

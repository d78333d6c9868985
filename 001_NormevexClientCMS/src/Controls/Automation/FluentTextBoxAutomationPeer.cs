/*
 * Gives the inner TextBox of a Fluent text box a fixed AutomationId and marks it as a control and
 * content element. RawAutomationPeer supplies the outer control's AutomationId, or an empty
 * string.
 */
using System;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class FluentTextBoxAutomationPeer : TextBoxAutomationPeer
    {
        private readonly String automationId;

        public FluentTextBoxAutomationPeer(TextBox owner, String automationId) : base(owner)
        {
            this.automationId = automationId;
        }

        protected override bool IsContentElementCore()
        {
            return true;
        }

        protected override bool IsControlElementCore()
        {
            return true;
        }

        protected override string GetAutomationIdCore()
        {
            return automationId;
        }
    }
}

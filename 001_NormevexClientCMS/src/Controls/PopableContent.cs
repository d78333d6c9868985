/*
 * A ContentControl that differs from its base only by supplying a RawAutomationPeer.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Normevex.CoreDisplay.Controls.Automation;

namespace Normevex.Client.CMS.Controls
{
    public class PopableContent : ContentControl
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}

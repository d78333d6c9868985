/*
 * Hyperlink that does not navigate inside its host but passes the target's absolute URI to
 * Process.Start.
 */
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace Normevex.Core.Client.Controls
{
    public class ExternalBrowserHyperlink : Hyperlink
    {
	    public ExternalBrowserHyperlink()
	    {
		    RequestNavigate += OnRequestNavigate;
	    }

	    private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
	    {
		    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));

		    // Marking the event handled keeps the host from also navigating.
		    e.Handled = true;
	    }
    }
}

/*
 * Plot control that turns on multiple Y axes as soon as it is constructed.
 */
using Normevex.Client.CMS.Controls;

namespace Normevex.CoreDisplay.Controls
{
	public class MultipleAxisPlotControl : PlotControl
    {
        public MultipleAxisPlotControl() : base()
        {
            HasMultipleYAxis = true;
        }
    }
}

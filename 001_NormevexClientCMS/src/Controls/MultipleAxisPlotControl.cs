/*
 * A plot control whose constructor switches on the HasMultipleYAxis flag.
 */
namespace Normevex.Client.CMS.Controls
{
    public class MultipleAxisPlotControl : PlotControl
    {

        public MultipleAxisPlotControl()
        {
            HasMultipleYAxis = true;
        }
    }


}

/*
 * Cursor that matches samples across traces by frequency instead of speed, reusing all of
 * PolarCursor's search; a null sample reads as 0.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Client.CMS.Controls.Cursors;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public class FrequencyCursor:PolarCursor
    {
        protected override double GetValue(DataSample sample)
        {
            if (sample == null)
            {
                return 0;
            }

            return sample.Frequency;
        }
    }
}

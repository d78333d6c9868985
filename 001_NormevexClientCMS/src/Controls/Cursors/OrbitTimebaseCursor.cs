/*
 * Picks orbit samples by index so that stepping wraps around the sample list in both directions.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public class OrbitTimebaseCursor : SampleBySampleCursor
    {
		protected override DataSample GetSample(IList<DataSample> samples, int nextIndex)
		{
            // Make sure the index is always positive.
            nextIndex = ((nextIndex % samples.Count) + samples.Count) % samples.Count;
			// With 100 samples, -3 becomes 97; this second wrap leaves an already wrapped index
			// unchanged.
			return samples[(samples.Count + nextIndex) % samples.Count];
		}
	}
}

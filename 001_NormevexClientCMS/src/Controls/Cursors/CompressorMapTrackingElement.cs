using Normevex.CoreDisplay.Controls;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// Tracking element for Compressor Map
    /// </summary>
    public class CompressorMapTrackingElement : TrackingElement
    {
        /// <inheritdoc />
        public CompressorMapTrackingElement()
        {
            // Add cursor without Y value, used for Compressor Map Operating Mode Chart
            // since the Tracking element is left over 3 charts 
            Cursors.Add(new SimpleCursor()
            {
                Template = "CrossHairNoToolTip"
            });
        }
    }
}

/*
 * Border whose null layout clip lets content draw past its layout slot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Normevex.Core.Client.Controls
{
    public class UnclippedBorder : Border
    {
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            return null;
        }
    }
}

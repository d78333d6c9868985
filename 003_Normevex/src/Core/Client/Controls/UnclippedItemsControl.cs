/*
 * Items control that supplies no layout clip, so items reaching past its layout slot remain drawn.
 */
using Normevex.Core.Extensions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Normevex.Core.Client.Controls
{
    [UsedImplicitly]
    public class UnclippedItemsControl : ItemsControl

	{
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            return null;
        }
    }
}

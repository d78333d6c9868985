/*
 * Content presenter that returns no layout clip, so presented content extending past its layout
 * slot is drawn.
 */
using Normevex.Core.Extensions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Normevex.Core.Client.Controls
{
    [UsedImplicitly]
    public class UnclippedContentPresenter : ContentPresenter
    {
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            return null;
        }
    }
}

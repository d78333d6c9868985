/*
 * Tracking element for ordinary (non-polar) charts. It starts with one SimpleCursor in its cursor
 * list and takes all other chart tracking behaviour from TrackingElement.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using Cursors;
    using Normevex.CoreDisplay.Controls.EventSelectionAdorner;
    using Normevex.CoreDisplay.Controls.Strategies;
    using Normevex.Core;
    using Normevex.Core.Domain.CMS;
    using Mindscape.WpfElements.Charting;

    public class LinearTrackingElement : TrackingElement
    {
        public LinearTrackingElement()
        {
            this.Cursors.Add(new SimpleCursor());
        }
    }
}

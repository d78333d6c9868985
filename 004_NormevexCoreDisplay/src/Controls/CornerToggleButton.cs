/*
 * Gives a ToggleButton subclass the same CornerRadius dependency property, with all corners
 * defaulting to zero, for its template to bind; the wrapper property only reads and writes the
 * registered value.
 */
using System.Windows;
using System.Windows.Controls.Primitives;


namespace Normevex.CoreDisplay.Controls
{
    public class CornerToggleButton : ToggleButton
    {
        /// <summary>
        /// CornerRadius for templates to bind.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
          DependencyProperty.Register("CornerRadius",
                                      typeof(CornerRadius),
                                      typeof(CornerToggleButton),
                                      new UIPropertyMetadata(new CornerRadius()));

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace Normevex.CoreDisplay.Controls
{

    public class CornerRadioButton : RadioButton
    {
        /// <summary>
        /// Same registration default problem as in CornerButton: a struct property cannot default
        /// to null.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
          DependencyProperty.Register("CornerRadius",
                                      typeof(CornerRadius),
                                      typeof(CornerRadioButton),
                                      new UIPropertyMetadata(null));

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Hides Control.BorderThickness with a separate property. Templates and setters that use
        /// Control.BorderThicknessProperty will not see values set here, and the null default
        /// cannot work for a Thickness struct.
        /// </summary>
        public new static readonly DependencyProperty BorderThicknessProperty =
          DependencyProperty.Register("BorderThickness",
                                      typeof(Thickness),
                                      typeof(CornerRadioButton),
                                      new UIPropertyMetadata(null));

        public new Thickness BorderThickness
        {
            get { return (Thickness)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }

    }
}

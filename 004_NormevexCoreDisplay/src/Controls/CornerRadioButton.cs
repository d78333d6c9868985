using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace Normevex.CoreDisplay.Controls
{

    public class CornerRadioButton : RadioButton
    {
        /// <summary>
        /// A struct property cannot default to null, so the default is an empty CornerRadius.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
          DependencyProperty.Register("CornerRadius",
                                      typeof(CornerRadius),
                                      typeof(CornerRadioButton),
                                      new UIPropertyMetadata(new CornerRadius()));

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Shares Control.BorderThickness through AddOwner. Templates and setters that use
        /// Control.BorderThicknessProperty see values set here, and the Thickness default
        /// comes from the base property.
        /// </summary>
        public new static readonly DependencyProperty BorderThicknessProperty =
          Control.BorderThicknessProperty.AddOwner(typeof(CornerRadioButton));

        public new Thickness BorderThickness
        {
            get { return (Thickness)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }

    }
}

/*
 * Gives a RadioButton subclass a CornerRadius dependency property that its template and styles can
 * bind to for rounded corners.
 */
using System.Windows;
using System.Windows.Controls;


namespace Normevex.CoreDisplay.Controls
{
public class CornerButton : RadioButton 
        {
          /// <summary>
          /// Defaults to new CornerRadius(), so all four corners stay zero until a style or setter
          /// sets them.
          /// </summary>
          public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius",
                                        typeof(CornerRadius),
                                        typeof(CornerButton),
                                        new UIPropertyMetadata(new CornerRadius()));
    
          public CornerRadius CornerRadius
          {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
          }
        }
}

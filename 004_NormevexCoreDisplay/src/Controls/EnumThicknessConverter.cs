/*
 * A one-way binding converter that turns a dock anchor side into a 1-unit border on the opposite
 * edge. For example, a pane anchored at the bottom gets a top border.
 */
using System;
using System.Windows;
using System.Windows.Data;
using AvalonDock;

namespace Normevex.CoreDisplay.Controls
{
    public class EnumThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var thickness = new Thickness();
            // Any value that is not an AnchorStyle, and any anchor not matched below, yields a
            // zero Thickness, which means no border.
            if (value is Enum && value is AnchorStyle)
            {
                var anchor = (AnchorStyle)value;
                // The border sits on the edge facing the rest of the layout, so Bottom maps to Top
                // and Left maps to Right.
                if (anchor == AnchorStyle.Bottom)
                {
                    thickness.Left = 0;
                    thickness.Right = 0;
                    thickness.Top = 1;
                    thickness.Bottom = 0;
                }
                else if (anchor == AnchorStyle.Top)
                {
                    thickness.Left = 0;
                    thickness.Right = 0;
                    thickness.Top = 0;
                    thickness.Bottom = 1;
                }
                else if (anchor == AnchorStyle.Left)
                {
                    thickness.Left = 0;
                    thickness.Right = 1;
                    thickness.Top = 0;
                    thickness.Bottom = 0;
                }
                else if (anchor == AnchorStyle.Right)
                {
                    thickness.Left = 1;
                    thickness.Right = 0;
                    thickness.Top = 0;
                    thickness.Bottom = 0;
                }
            }
            return thickness;
        }

        /// <summary>
        /// Only source-to-target binding is supported. A two-way binding would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

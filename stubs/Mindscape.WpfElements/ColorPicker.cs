// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// A colour with a display name, as shown in a colour picker palette.
    /// </summary>
    public class NamedColor
    {
        public NamedColor(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; private set; }

        public Color Color { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Lets the user pick a colour from a palette of named colours.
    /// </summary>
    public class ColorPicker : Control
    {
        public static readonly DependencyProperty PaletteProperty = DependencyProperty.Register(
            "Palette", typeof(IList<NamedColor>), typeof(ColorPicker), new PropertyMetadata(null));

        public ColorPicker()
        {
            Palette = CreateDefaultPalette();
        }

        public IList<NamedColor> Palette
        {
            get { return (IList<NamedColor>)GetValue(PaletteProperty); }
            set { SetValue(PaletteProperty, value); }
        }

        private static IList<NamedColor> CreateDefaultPalette()
        {
            return new List<NamedColor>
            {
                new NamedColor("Black", Colors.Black),
                new NamedColor("White", Colors.White),
                new NamedColor("Red", Colors.Red),
                new NamedColor("DarkRed", Colors.DarkRed),
                new NamedColor("Orange", Colors.Orange),
                new NamedColor("Yellow", Colors.Yellow),
                new NamedColor("Tan", Colors.Tan),
                new NamedColor("Green", Colors.Green),
                new NamedColor("LightGreen", Colors.LightGreen),
                new NamedColor("Blue", Colors.Blue),
                new NamedColor("DarkBlue", Colors.DarkBlue),
                new NamedColor("LightBlue", Colors.LightBlue),
                new NamedColor("Aqua", Colors.Aqua),
                new NamedColor("Purple", Colors.Purple),
            };
        }
    }

    /// <summary>
    /// A colour picker shown in a drop-down.
    /// </summary>
    public class DropDownColorPicker : ColorPicker
    {
    }
}

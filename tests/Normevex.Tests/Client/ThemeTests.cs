using System.Collections.Generic;
using System.Collections.ObjectModel;
using Moq;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// The theme toggle: when it flips, the palette is switched to the other theme's category
    /// only while it is inactive, and is active again afterwards.
    /// </summary>
    public class ThemeTests
    {
        [Fact]
        public void FlippingTheThemeChangesThePalettesCategoryOnlyOnceThePaletteIsInactive()
        {
            var palette = new ControlPalette(new Mock<IStore>().Object, new Mock<IStore>().Object, "Palette", "LightPalette", null) { UseAsyncQuery = false, Active = true };
            var categoryWhenDeactivated = new List<string>();
            palette.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(palette.Active) && !palette.Active)
                {
                    categoryWhenDeactivated.Add(palette.Category);
                }
            };
            var theme = new ThemeViewModel(new Mock<IStore>().Object, palette, new Mock<IStore>().Object)
            {
                Items = new ObservableCollection<Record> { new ControlPreference { Name = "Theme", PreferenceType = "Theme", IsSelected = false } }
            };

            theme.UpdateTheme();

            Assert.Equal(new[] { "LightPalette" }, categoryWhenDeactivated);
            Assert.Equal("Palette | TTAPalette", palette.Category);
            Assert.True(palette.Active);
        }
    }
}

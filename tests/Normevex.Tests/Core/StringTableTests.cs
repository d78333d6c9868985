using System.Globalization;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Setpoint.Core;
using Xunit;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Strings: with the table set up as the programs do, keys translate to the texts of the
    /// embedded Strings resource; unknown keys give the fixed fallback text.
    /// </summary>
    public class StringTableTests
    {
        [Fact]
        public void KeysTranslateToTheEmbeddedResourceTextsAndUnknownKeysToTheFallback()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));

            Assert.Equal("Collecting", "IsCollecting".Translate());
            Assert.Equal("Isentropic Exponent", "IsentropicExponent".Translate(CultureInfo.InvariantCulture));
            Assert.Equal("Collecting", Strings.IsCollecting);
            Assert.Equal(StringTable.DefaultValue, "NoSuchKey-7f3a".Translate());
            Assert.False(StringTable.TryGet("NoSuchKey-7f3a", CultureInfo.InvariantCulture, out _));
        }
    }
}

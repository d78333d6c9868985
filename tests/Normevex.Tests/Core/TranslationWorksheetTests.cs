using System;
using System.Collections.Generic;
using System.IO;
using Normevex.Core.Client.Translations;
using Xunit;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Translation worksheet: known translations (key=value lines) fill the translation column of
    /// the worksheet rows merged into the to-translate table; with only untranslated strings asked
    /// for, translated rows are left out.
    /// </summary>
    public class TranslationWorksheetTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-translate-" + Guid.NewGuid().ToString("N"));

        public TranslationWorksheetTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "known.txt"), new[] { "IsCollecting=Sammeln", "Speed=Drehzahl", "Speed=Tempo" });
            File.WriteAllLines(Path.Combine(folder, "worksheet.csv"), new[]
            {
                "IsCollecting,\"Collecting\",\"Strings\",",
                "Gen_Brg1X,\"Brg 1 X\",\"Channel, Template\",",
                "Speed,\"Speed\",\"Strings\",",
            });
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact(Skip = "Does not run under Mono: GetTranslatedValues and MergeTranslations report errors with System.Windows.MessageBox, so Mono's JIT loads PresentationFramework (absent) when it compiles them and the call fails.")]
        public void KnownTranslationsFillTheWorksheetRowsMergedIntoTheTable()
        {
            var builder = new BuildStringTable(null);
            var known = builder.GetTranslatedValues(folder, "known.txt");

            builder.MergeTranslations(folder, true, known, "worksheet.csv", "all.csv");
            builder.MergeTranslations(folder, false, known, "worksheet.csv", "open.csv");

            Assert.Equal(new Dictionary<string, string> { ["IsCollecting"] = "Sammeln", ["Speed"] = "Drehzahl" }, known);
            Assert.Equal(new[]
            {
                "IsCollecting,\"Collecting\",\"Sammeln\",\"Strings\",",
                "Gen_Brg1X,\"Brg 1 X\",\"\",\"Channel, Template\",",
                "Speed,\"Speed\",\"Drehzahl\",\"Strings\",",
            }, File.ReadAllLines(Path.Combine(folder, "all.csv")));
            Assert.Equal(new[] { "Gen_Brg1X,\"Brg 1 X\",\"\",\"Channel, Template\"," }, File.ReadAllLines(Path.Combine(folder, "open.csv")));
        }
    }
}

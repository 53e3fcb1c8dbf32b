/*
 * Tests for AppSettings saving and loading: a round trip through one file, lenient reading of
 * hand-written XML, the fallback to defaults, and the files the self-test needs beside the built
 * program. The assembly-wide attribute below turns off parallel runs for all test classes, because
 * the licence and trial tests share a data folder and registry key that ClearState wipes.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriLia.Optotipo.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp settings file, which Dispose deletes if it was
        /// written.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "melrilia-test-" + Guid.NewGuid().ToString("N") + ".xml");

        public void Dispose()
        {
            if (File.Exists(_path)) File.Delete(_path);
        }

        [Fact]
        public void SaveThenLoadThroughTheSameFileKeepsEveryField()
        {
            var saved = new AppSettings
            {
                DistanceMm = 6000, HorizontalPxPerMm = 5.12, VerticalPxPerMm = 5.13, Mirror = true,
                RandomLetters = true, LogMarMode = true, OptotypeSpacing = 1.25, Language = "en-US"
            };
            // The second Save over the same file must replace the first, so 2500 and not 6000 is
            // loaded back.
            saved.Save(_path);
            saved.DistanceMm = 2500;
            saved.Save(_path);

            var loaded = AppSettings.Load(_path);
            Assert.Equal(2500, loaded.DistanceMm);
            Assert.Equal(5.12, loaded.HorizontalPxPerMm);
            Assert.Equal(5.13, loaded.VerticalPxPerMm);
            Assert.True(loaded.Mirror);
            Assert.True(loaded.RandomLetters);
            Assert.True(loaded.LogMarMode);
            Assert.Equal(1.25, loaded.OptotypeSpacing);
            Assert.Equal("en-US", loaded.Language);
        }

        [Fact]
        public void LoadReadsDecimalCommaAndReplacesOutOfRangeSpacingAndUnknownLanguage()
        {
            // 4,87 with a decimal comma must read as 4.87, spacing of 0.5 is raised to 0.85, and
            // the unsupported fr-FR falls back to pt-BR.
            File.WriteAllText(_path, "<configuracoes><variaveis><correcaoHorizontal>4,87</correcaoHorizontal>" +
                "<espacamentoOptotipos>0,5</espacamentoOptotipos><idioma>fr-FR</idioma></variaveis></configuracoes>");
            var loaded = AppSettings.Load(_path);
            Assert.Equal(4.87, loaded.HorizontalPxPerMm);
            Assert.Equal(0.85, loaded.OptotypeSpacing);
            Assert.Equal("pt-BR", loaded.Language);

            // Spacing of 2.0 comes back as 1.25, the value the first test round-trips unchanged.
            File.WriteAllText(_path, "<configuracoes><variaveis><espacamentoOptotipos>2.0</espacamentoOptotipos></variaveis></configuracoes>");
            Assert.Equal(1.25, AppSettings.Load(_path).OptotypeSpacing);
        }

        [Fact]
        public void MissingOrGarbledFileGivesTheDefaults()
        {
            var defaults = new AppSettings();
            // Truncated XML and a path that does not exist must both give the values of a new
            // AppSettings.
            File.WriteAllText(_path, "<configuracoes><variaveis><distanciaDeExame>");
            foreach (var path in new[] { _path, _path + ".missing" })
            {
                var loaded = AppSettings.Load(path);
                Assert.Equal(defaults.DistanceMm, loaded.DistanceMm);
                Assert.Equal(defaults.HorizontalPxPerMm, loaded.HorizontalPxPerMm);
                Assert.Equal(defaults.OptotypeSpacing, loaded.OptotypeSpacing);
                Assert.Equal(defaults.Language, loaded.Language);
            }
        }

        [Fact]
        public void SelfTestPrerequisitesStandBesideTheBuiltChart()
        {
            var assembly = typeof(AppSettings).Assembly;
            // As in Program.Main --self-test: the folder of the running program, where the build
            // copies the chart and its files.
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // These checks pass only from the build output folder, where the program, font,
            // settings file and embedded logo must all be found.
            Assert.True(File.Exists(Path.Combine(folder, "MelriLia.Optotipo.exe")));
            Assert.True(File.Exists(Path.Combine(folder, "Optician-Sans.ttf")));
            Assert.Equal(Path.GetFullPath(Path.Combine(folder, "configuracoes.xml")), Path.GetFullPath(SharedPaths.SettingsPath));
            Assert.True(AppSettings.Load(SharedPaths.SettingsPath).HorizontalPxPerMm > 0);
            using (var logo = assembly.GetManifestResourceStream("MelriLia.Optotipo.logoinicial.png"))
                Assert.True(logo != null && logo.Length > 0);
        }
    }
}

/*
 * Checks that presets written by SettingsHelper come back by name, that an unknown name gets the
 * starting values, and that saving a name again replaces its preset. SettingsHelper.Folder is
 * static and shared, so the constructor points it at a fresh temporary folder before each test and
 * Dispose deletes that folder after.
 */
using System;
using System.IO;
using WinSnapper.Helpers;
using Xunit;

namespace WinSnapper.Tests
{
    /// <summary>
    /// Each test keeps the presets file in a temporary folder of its own.
    /// </summary>
    public class SettingsHelperTests : IDisposable
    {
        /// <summary>
        /// Format N gives 32 hex digits without hyphens, and xUnit builds a new instance per test,
        /// so each test gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "WinSnapper.Tests." + Guid.NewGuid().ToString("N"));

        public SettingsHelperTests()
        {
            SettingsHelper.Folder = _folder;
        }

        public void Dispose()
        {
            // A test that never saves leaves no folder, hence the check; the recursive delete
            // removes presets.json with it.
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void SavedPresetComesBackByItsNameWithItsValues()
        {
            SettingsHelper.SavePreset(new Preset
            {
                Name = "default",
                CornerRadius = 12,
                HorizontalPadding = 40,
                VerticalPadding = 30,
                ImageOpacity = 0.8,
                ShadowDistance = 25,
                ShadowStrength = 0.6,
                BackgroundName = "Breeze",
                BackgroundSize = "16:9",
                BackgroundScale = 0.25
            });

            var preset = SettingsHelper.GetPreset("default");

            Assert.Equal("default", preset.Name);
            Assert.Equal(12, preset.CornerRadius);
            Assert.Equal(40, preset.HorizontalPadding);
            Assert.Equal(30, preset.VerticalPadding);
            Assert.Equal(0.8, preset.ImageOpacity);
            Assert.Equal(25, preset.ShadowDistance);
            Assert.Equal(0.6, preset.ShadowStrength);
            Assert.Equal("Breeze", preset.BackgroundName);
            Assert.Equal("16:9", preset.BackgroundSize);
            Assert.Equal(0.25, preset.BackgroundScale);
            Assert.True(File.Exists(Path.Combine(_folder, "presets.json")));
        }

        [Fact]
        public void NameWithNoPresetGetsTheSlidersStartingValues()
        {
            // No file exists yet, so the lookup finds nothing and a new preset is built.
            var preset = SettingsHelper.GetPreset("default");

            Assert.Equal("default", preset.Name);
            Assert.Equal(1, preset.ImageOpacity);
            Assert.Equal(0, preset.CornerRadius);
            Assert.Equal(0, preset.HorizontalPadding);
            Assert.Equal(0, preset.ShadowStrength);
            Assert.Equal(0, preset.BackgroundScale);
            Assert.Null(preset.BackgroundSize);
        }

        [Fact]
        public void SavingReplacesThePresetOfTheSameNameAndKeepsTheOthers()
        {
            SettingsHelper.SavePreset(new Preset { Name = "default", CornerRadius = 5 });
            SettingsHelper.SavePreset(new Preset { Name = "other", CornerRadius = 7 });
            SettingsHelper.SavePreset(new Preset { Name = "default", CornerRadius = 9 });

            Assert.Equal(9, SettingsHelper.GetPreset("default").CornerRadius);
            Assert.Equal(7, SettingsHelper.GetPreset("other").CornerRadius);
            // Splitting the JSON on the quoted Name key gives one more part than there are keys,
            // so 3 parts mean 2 stored presets and the first default is gone.
            Assert.Equal(2, File.ReadAllText(Path.Combine(_folder, "presets.json")).Split("\"Name\"").Length - 1);
        }
    }
}

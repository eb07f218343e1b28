/*
 * Redirects XDG_CONFIG_HOME to a temporary folder so SettingsStore reads and writes there, then
 * tests that saved settings load back, that a missing or unparsable file gives defaults, and that
 * loading and ChromaKeyOptions.Normalize clamp out-of-range values. The variable is process-wide,
 * so the constructor sets it and Dispose restores the earlier value before removing the folder.
 */
using System;
using System.IO;
using PetDesktop.Models;
using PetDesktop.Services;
using Xunit;

namespace PetDesktop.Tests
{
    /// <summary>Points the application-data folder at a temporary one for each test.</summary>
    public class SettingsStoreTests : IDisposable
    {
        private readonly string _configHome = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Read before the constructor overrides it; if it was unset this is null, and setting null
        /// in Dispose removes the variable again.
        /// </summary>
        private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SettingsStoreTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            Directory.Delete(_configHome, true);
        }

        [Fact]
        public void SavedSettingsComeBackFromLoad()
        {
            // Every field differs from its default, so each one surviving the round trip shows it
            // was saved.
            var saved = new PetSettings
            {
                VideoPath = "/videos/猫.mp4",
                FramesDirectory = "/frames",
                FrameCount = 48,
                Anchor = AlignAnchor.Centroid,
                FirstFrameDirectionDegrees = 270,
                FollowSpeed = 2.5,
                PetSize = 300,
                PetLeft = 120,
                PetTop = 40,
                HasPetPosition = true,
                PetVisible = true,
            };
            // A new PetSettings already has ChromaKey options to edit.
            saved.ChromaKey.HueMin = 50;
            saved.ChromaKey.SuppressSpill = false;

            SettingsStore.Save(saved);
            var loaded = SettingsStore.Load();

            // The settings path follows the redirected folder.
            Assert.StartsWith(_configHome, SettingsStore.SettingsPath);
            Assert.Equal(
                new object[] { "/videos/猫.mp4", "/frames", 48, AlignAnchor.Centroid, 270.0, 2.5, 300.0, 120.0, 40.0, true, true, 50, false },
                new object[] { loaded.VideoPath, loaded.FramesDirectory, loaded.FrameCount, loaded.Anchor, loaded.FirstFrameDirectionDegrees,
                    loaded.FollowSpeed, loaded.PetSize, loaded.PetLeft, loaded.PetTop, loaded.HasPetPosition, loaded.PetVisible,
                    loaded.ChromaKey.HueMin, loaded.ChromaKey.SuppressSpill });
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{ not json")]
        public void MissingOrUnparsableFileGivesDefaults(string content)
        {
            // The null case writes no file at all.
            if (content != null)
            {
                Directory.CreateDirectory(SettingsStore.SettingsDirectory);
                File.WriteAllText(SettingsStore.SettingsPath, content);
            }

            var loaded = SettingsStore.Load();

            // Each check compares with a fresh default rather than a fixed number.
            Assert.Equal(SettingsStore.DefaultFramesDirectory, loaded.FramesDirectory);
            Assert.Equal(new PetSettings().FrameCount, loaded.FrameCount);
            Assert.Equal(new ChromaKeyOptions().HueMax, loaded.ChromaKey.HueMax);
        }

        [Fact]
        public void NormalizeBringsValuesIntoRangeAndFillsMissingChromaKey()
        {
            Directory.CreateDirectory(SettingsStore.SettingsDirectory);
            // FrameCount 500, PetSize 10, direction -5 and speed 0 are outside their ranges, and
            // ChromaKey is null.
            File.WriteAllText(SettingsStore.SettingsPath, "{\"FrameCount\":500,\"PetSize\":10,\"FirstFrameDirectionDegrees\":-5,\"FollowSpeed\":0,\"ChromaKey\":null}");

            var loaded = SettingsStore.Load();

            // Clamped to 120, 64, 0 and 0.2, with ChromaKey replaced by fresh options.
            Assert.Equal(120, loaded.FrameCount);
            Assert.Equal(64, loaded.PetSize);
            Assert.Equal(0, loaded.FirstFrameDirectionDegrees);
            Assert.Equal(0.2, loaded.FollowSpeed);
            Assert.NotNull(loaded.ChromaKey);

            // HueMin 200 clamps to 179; HueMax 10 stays 10, then rises to 179 because HueMin is
            // above it; -3 becomes 0 and 99 becomes 20.
            var options = new ChromaKeyOptions { HueMin = 200, HueMax = 10, SaturationMin = -3, FeatherRadius = 99 };
            options.Normalize();
            Assert.Equal(new[] { 179, 179, 0, 20 }, new[] { options.HueMin, options.HueMax, options.SaturationMin, options.FeatherRadius });
        }
    }
}

/*
 * Checks what the plugin sets up at start from the WAV files that Play writes: the folders, the
 * song, horn and raid choice lists and their defaults, and the sign patch. It also checks how a
 * file that is not a valid wave is treated.
 */
using System.IO;
using BepInEx.Configuration;
using Xunit;
using static ToriiTracks.Tests.Play;

namespace ToriiTracks.Tests
{
    public class StartTests
    {
        public StartTests() => Fresh();

        /// <summary>
        /// Reads an entry's allowed values; the cast throws if the entry was bound with another
        /// kind of acceptable-value list.
        /// </summary>
        private static string[] Choices(ConfigEntry<string> entry) =>
            ((AcceptableValueList<string>)entry.Description.AcceptableValues).AcceptableValues;

        [Fact]
        public void Start_ListsTheFoldersFilesBindsTheirDefaultsAndAppliesThePatches()
        {
            foreach (var folder in new[] { "BaseMusic", "HornSounds", "RaidMusic" })
                Assert.True(Directory.Exists(Path.Combine(PluginDir, folder)));
            // Sorted by path, sub/a.wav loses to a.wav, and notes.txt is left out.
            Assert.Equal(new[] { "None", "a.wav", "c.wav", "b.wav" }, Choices(ToriiTracksPlugin.SongConfig));
            // The plain file list has no None entry.
            Assert.Equal(new[] { "a.wav", "c.wav", "b.wav" }, Plugin.songFilesList);
            Assert.Equal(new[] { "None", "horn.wav" }, Choices(ToriiTracksPlugin.HornSoundConfig));
            Assert.Equal(new[] { "Random", "None", "r1.wav", "r2.wav" }, Choices(ToriiTracksPlugin.RaidSongConfig));
            // Each setting defaults to the first listed file.
            Assert.Equal("a.wav", ToriiTracksPlugin.SongConfig.Value);
            Assert.Equal("horn.wav", ToriiTracksPlugin.HornSoundConfig.Value);
            Assert.Equal("r1.wav", ToriiTracksPlugin.RaidSongConfig.Value);

            var sign = Sign(0, 0);
            Assert.Contains(sign, ToriiTracksPlugin.AllSigns);
            // A new sign is registered and given a radius marker.
            Assert.NotNull(sign.GetComponent<SignRadiusMarker>());
        }

        [Fact]
        public void AWaveFileThatDoesNotParse_IsListedButNeverLoaded()
        {
            ToriiTracksPlugin.SongConfig.Value = "c.wav";
            Sign(0, 0);
            Run(8);
            // c.wav never loads, so nothing plays and the game music stays at full. Choosing a.wav
            // then starts the song within a frame.
            Assert.False(Base.isPlaying);
            Assert.Equal(1f, GameMusic);

            ToriiTracksPlugin.SongConfig.Value = "a.wav";
            Run(0.1);
            Assert.Equal("a.wav", Base.clip.name);
            Assert.True(Base.isPlaying);
        }
    }
}

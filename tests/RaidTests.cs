/*
 * Checks how raids and sleep interact with the music. A raid started near the player is held back
 * while the base song fades and a horn plays, and then released. Raid music fades in while the
 * raid runs, and the base song returns after it. Sleeping fades the music to silence, and waking
 * fades it back. Each test starts from Fresh.
 */
using Xunit;
using static ToriiTracks.Tests.Play;

namespace ToriiTracks.Tests
{
    public class RaidTests
    {
        public RaidTests() => Fresh();

        /// <summary>
        /// Leaves the player at the origin inside a default-radius sign, with the base song already
        /// at its full 0.5.
        /// </summary>
        private static void InBase()
        {
            Sign(0, 0);
            Run(7.5);
        }

        [Fact]
        public void ARaidIsHeldBackWhileTheBaseSongFadesAndTheHornPlays()
        {
            InBase();
            // The raid is 100 m away, inside the horn's range.
            StartRaid("army", 100, 0);
            Run(0.5);
            Assert.InRange(Base.volume, 0.1f, 0.4f);
            Run(0.8);
            Assert.Equal("paused", Base.State);
            Assert.Equal("horn.wav", Horn.OneShotClip.name);
            // The horn's volume falls off with distance over 500 m: 0.8 × (1 − 100/500) = 0.64.
            Assert.Equal(0.8f * (1f - 100f / 500f), Horn.OneShotVolume, 0.001f);
            Run(2.5);
            // The event stays held until the horn has ended.
            Assert.Null(Event);
            Run(0.6); // the 3 s horn has ended
            Assert.Equal("army", Event);
        }

        [Fact]
        public void RaidWarning_Rules_RangeNoHornSleepWarningsOffAndARaidDuringTheHorn()
        {
            // At 600 m the raid is out of range, so it starts at once and no horn plays.
            StartRaid("far", 600, 0);
            Run(0.1);
            Assert.Equal("far", Event);
            Assert.Null(Horn.OneShotClip);

            // With no horn the raid is still held for about two seconds before it starts.
            ToriiTracksPlugin.HornSoundConfig.Value = "None";
            StartRaid("quiet", 10, 0);
            Run(1.8);
            Assert.Equal("far", Event);
            Run(0.3);
            Assert.Equal("quiet", Event);

            ToriiTracksPlugin.HornSoundConfig.Value = "horn.wav";
            // While the player is asleep the raid is held the same way, but the horn is not
            // played.
            Game.instance.SleepStart();
            StartRaid("asleep", 10, 0);
            Run(1.8);
            Assert.Null(Horn.OneShotClip);
            Run(0.3);
            Assert.Equal("asleep", Event);
            Game.instance.SleepStop();

            StartRaid("held", 10, 0);
            Run(0.2);
            // A second raid started while the first is held goes straight through. When the horn
            // ends, the held raid is set and replaces it.
            StartRaid("during", 10, 0);
            Assert.Equal("during", Event);
            Run(3.1);
            Assert.Equal("held", Event);

            // With warnings off, a raid starts without any hold.
            ToriiTracksPlugin.EnableRaidWarningsConfig.Value = false;
            StartRaid("off", 10, 0);
            Assert.Equal("off", Event);
        }

        [Fact]
        public void TheHornIsHeardAfterASleep()
        {
            Game.instance.SleepStart();
            Run(1.5);
            Game.instance.SleepStop();
            Run(0.1);
            StartRaid("army", 0, 0);
            Run(0.2);
            // At 0 m the horn plays at the full 0.8, so sleeping has not left it silenced.
            Assert.Equal(0.8f, Horn.OneShotVolume, 0.001f);
        }

        [Fact]
        public void RaidMusicFadesInWhileTheRaidRunsAndTheBaseSongComesBackAfter()
        {
            InBase();
            StartRaid("army", 600, 0);
            Run(1.2); // the base song's fade, then the raid starts
            Assert.Equal("army", Event);
            Run(0.8);
            // r1.wav is the default raid song, and it is fading toward the 0.7 it reaches a second
            // later.
            Assert.Equal("r1.wav", Raid.clip.name);
            Assert.InRange(Raid.volume, 0.2f, 0.6f);
            Run(1);
            Assert.Equal(0.7f, Raid.volume);

            RandEventSystem.instance.ResetRandomEvent();
            // Once the event ends, the raid music stops and the base song plays again, then fades
            // back up to 0.5.
            Run(1.7);
            Assert.False(Raid.isPlaying);
            Assert.Equal(("a.wav", "playing"), (Base.clip.name, Base.State));
            Run(5);
            Assert.Equal(0.5f, Base.volume);
        }

        [Fact]
        public void RaidSong_RandomPicksALoadedTrackAndNonePlaysNothing()
        {
            ToriiTracksPlugin.EnableRaidWarningsConfig.Value = false;
            // None plays no raid music, while Random picks one of the loaded raid tracks.
            ToriiTracksPlugin.RaidSongConfig.Value = "None";
            StartRaid("army", 0, 0);
            Run(2);
            Assert.False(Raid.isPlaying);
            RandEventSystem.instance.ResetRandomEvent();
            Run(2);

            ToriiTracksPlugin.RaidSongConfig.Value = "Random";
            StartRaid("army", 0, 0);
            Run(2);
            Assert.True(Raid.isPlaying);
            Assert.Contains(Raid.clip.name, new[] { "r1.wav", "r2.wav" });
        }

        [Fact]
        public void Sleep_FadesToSilenceAndWakingBringsTheBaseSongBack()
        {
            InBase();
            Game.instance.SleepStart();
            // Sleeping fades the base song to 0 within about a second, and waking brings it back
            // over roughly 1.5 s.
            Run(1.1);
            Assert.Equal(0f, Base.volume);
            Game.instance.SleepStop();
            Run(0.8);
            Assert.InRange(Base.volume, 0.15f, 0.35f);
            Run(0.8);
            Assert.Equal(0.5f, Base.volume);
        }

        [Fact]
        public void Sleep_DuringARaidWakesToTheRaidSong()
        {
            ToriiTracksPlugin.EnableRaidWarningsConfig.Value = false;
            StartRaid("army", 0, 0);
            Run(2);
            Game.instance.SleepStart();
            Run(1.1);
            // Sleep silences the raid song too, and waking restores its 0.7 rather than switching
            // to the base song.
            Assert.Equal(0f, Raid.volume);
            Game.instance.SleepStop();
            Run(1.6);
            Assert.Equal(0.7f, Raid.volume);
        }
    }
}

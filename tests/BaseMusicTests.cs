/*
 * Checks the base-music behaviour along Play's timeline. Each test starts from Fresh, builds
 * signs, moves the player and steps time in 0.1 s frames, then reads the base AudioSource, the
 * game music's volume and the biome banner. Entering a sign's radius starts its song after an
 * entry delay and fades it in while the game music fades out, and leaving does the reverse. Other
 * tests cover which sign counts as the base, per-sign songs, the banner's text, delay and
 * cooldown, live setting changes and logging out.
 */
using UnityEngine;
using Xunit;
using static ToriiTracks.Tests.Play;

namespace ToriiTracks.Tests
{
    public class BaseMusicTests
    {
        /// <summary>
        /// Every test gets a reset world where the base check lands 0.1 s into each second, and the
        /// timings below count on that.
        /// </summary>
        public BaseMusicTests() => Fresh();

        [Fact]
        public void EnteringFadesTheSongInAfterTheDelayAndLeavingGivesTheGameMusicBack()
        {
            Sign(0, 0);
            Run(2); // entered at 0.1 s; the delay runs to 2.1 s
            Assert.Equal(0f, Heard(Base));
            Assert.Equal(1f, GameMusic);
            Run(2.5);
            // At 4.5 s the fade that began at 2.1 s is 2.4 s into five seconds, so it is about
            // 0.48 of the default 0.5. The game music has lost about the same share.
            Assert.Equal(0.25f, Base.volume, 0.03f);
            Assert.Equal(0.5f, GameMusic, 0.05f);
            Run(3);
            Assert.Equal(("a.wav", 0.5f, "playing"), (Base.clip.name, Base.volume, Base.State));
            Assert.Equal(0f, GameMusic);

            // The default radius is 25 m (the window shows 25.0), so this point is outside the
            // base.
            Walk(100, 0);
            Run(3.1); // left at 7.6 s
            Assert.Equal(0.25f, Base.volume, 0.03f);
            Run(3);
            // The fade-out ends with the source stopped rather than paused, and the game music
            // back at full.
            Assert.Equal("stopped", Base.State);
            Assert.Equal(1f, GameMusic);
        }

        [Fact]
        public void ClosestSign_IsTheNearestOwnLiveSignThatContainsThePlayer()
        {
            // The large circle holds both points below. The small one holds only x = 28, which is
            // 2 m from its sign, so there the small sign wins as the nearest. At x = 50 the player
            // is 20 m from the small sign, past its 10 m radius, so the large sign takes over.
            var large = Sign(0, 0);
            large.SetStoredRadius(100f);
            var small = Sign(30, 0);
            small.SetStoredRadius(10f);
            Walk(28, 0);
            Assert.Same(small, Plugin.GetClosestSign());
            Walk(50, 0);
            Assert.Same(large, Plugin.GetClosestSign());

            Walk(500, 0);
            // A sign built by another player never counts as a base.
            Sign(500, 0, creator: Other);
            Assert.Null(Plugin.GetClosestSign());
            // A sign destroyed in the same frame it was built is never found, so eight seconds
            // later nothing plays.
            UnityEngine.Object.Destroy(Sign(500, 0).gameObject);
            Run(8);
            Assert.Null(Plugin.GetClosestSign());
            Assert.False(Base.isPlaying);
        }

        [Fact]
        public void ASignsStoredSongPlaysThereAndWalkingToAnotherBaseSwitches()
        {
            Sign(0, 0).SetStoredSong("b.wav");
            Run(2);
            Assert.Equal(0f, Heard(Base)); // the sign's song waits for the entry delay too
            // By 7.5 s the stored song has fully faded in, just as the default song does.
            Run(5.5);
            Assert.Equal(("b.wav", 0.5f), (Base.clip.name, Base.volume));

            Sign(60, 0);
            // This spot is 60 m from the first sign, beyond its 25 m default, so only the new sign
            // holds the player. Going straight from one base to another brings the default song in
            // at full volume within one check, with no entry delay.
            Walk(60, 0);
            Run(1);
            Assert.Equal(("a.wav", 0.5f), (Base.clip.name, Base.volume));

            // A sign that stored None (Default) plays the default Song.
            Sign(120, 0).SetStoredSong("None");
            Walk(120, 0);
            Run(1);
            Assert.Equal("a.wav", Base.clip.name);
            Assert.True(Base.isPlaying);
        }

        [Fact]
        public void Banner_ShowsTheSignsTextAfterTheDelay()
        {
            // The spaces around the text are trimmed before it is shown.
            Sign(0, 0, "  Hall  ");
            Run(5.7); // entered at 0.1 s; shown at 0.1 + 2 + 0.75 x 5
            Assert.Null(Banner);
            Run(0.2);
            Assert.Equal("Hall", Banner);
        }

        [Fact]
        public void Banner_FallsBackToBaseAndIsNotShownAfterLeavingDuringTheWait()
        {
            Sign(0, 0, "Hall");
            Run(1);
            // Leaving at 1 s, before the banner is due, cancels the banner for that visit.
            Walk(200, 0);
            Run(6);
            Assert.Null(Banner);

            // A sign with empty text and a sign whose text is only dots both give the fallback
            // name Base.
            Sign(200, 0, "");
            Assert.Equal("Base", Plugin.GetClosestBaseName());
            Walk(400, 0);
            Sign(400, 0, "...");
            Assert.Equal("Base", Plugin.GetClosestBaseName());
        }

        [Fact]
        public void Banner_ShowsAgainOnlyAfterTheCooldownOutsideOrInABaseWithAnotherName()
        {
            // With a three-second cooldown, two checks outside are too few to show the banner
            // again on return, and the longer stay further down is enough.
            ToriiTracksPlugin.BiomePopupCooldownConfig.Value = 3f;
            Sign(0, 0, "Hall");
            Run(6);
            Walk(100, 0);
            Run(2); // two checks outside
            Walk(0, 0);
            Run(7);
            Assert.Single(MessageHud.instance.m_biomeMessages);

            Walk(100, 0);
            Run(4); // three checks outside
            Walk(0, 0);
            Run(7);
            Assert.Equal(new[] { "Hall", "Hall" }, MessageHud.instance.m_biomeMessages);

            // Mill is 30 m from Hall, past the default radius, so this is a different base and its
            // name shows without waiting for the cooldown.
            Sign(30, 0, "Mill");
            Walk(30, 0);
            Run(7);
            Assert.Equal("Mill", Banner);

            // A zero cooldown lets a single second outside count, so coming back to Mill shows a
            // fourth banner.
            ToriiTracksPlugin.BiomePopupCooldownConfig.Value = 0f;
            Walk(100, 0);
            Run(1);
            Walk(30, 0);
            Run(7);
            Assert.Equal(4, MessageHud.instance.m_biomeMessages.Count);
        }

        [Fact]
        public void LiveSettings_VolumeSongAndMasterTakeEffectOnWhatPlays()
        {
            Sign(0, 0);
            Run(7.5);
            // With the song at full volume, a new volume setting applies at once, and so does a
            // new default song.
            ToriiTracksPlugin.VolumeConfig.Value = 0.8f;
            Assert.Equal(0.8f, Base.volume);
            ToriiTracksPlugin.SongConfig.Value = "b.wav";
            Assert.Equal("b.wav", Base.clip.name);
            // The master volume scales the song: 0.8 × 0.5 gives 0.4 after one frame.
            PlayerPrefs.SetFloat("MasterVolume", 0.5f);
            Run(0.1);
            Assert.Equal(0.4f, Base.volume, 0.001f);
        }

        [Fact]
        public void LiveSettings_AVolumeChangeDuringAFadeLeavesTheFadeItsTarget()
        {
            Sign(0, 0);
            Run(3);
            float fading = Base.volume;
            // During a fade the new volume is not applied, and the fade still ends at the 0.5 it
            // started toward instead of 0.8.
            ToriiTracksPlugin.VolumeConfig.Value = 0.8f;
            Assert.Equal(fading, Base.volume);
            Run(4.5);
            Assert.Equal(0.5f, Base.volume);
        }

        [Fact]
        public void LeavingTheWorld_StopsTheMusicAndTheNextWorldStartsWithTheGameMusicAtFull()
        {
            Sign(0, 0);
            Run(7.5);
            Assert.Equal(0f, GameMusic);
            // Logging out stops the base song within two frames.
            World.Logout();
            Run(0.2);
            Assert.False(Base.isPlaying);

            // Into a base with another song in the next world, then out during its entry delay.
            World.Login(Me);
            Sign(100, 0).SetStoredSong("b.wav");
            Walk(100, 0);
            Run(1);
            Assert.Equal((0f, 1f), (Heard(Base), GameMusic));
            World.Logout();
            // The player logs back in at the origin and walks far off in the same frame, so no
            // check sees a base. The entry begun before the logout must neither play its song nor
            // lower the game music.
            Run(3);
            World.Login(Me);
            Walk(300, 0);
            Run(4);
            Assert.Equal((0f, 1f), (Heard(Base), GameMusic));
        }
    }
}

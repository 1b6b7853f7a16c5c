/*
 * Checks how the plugin handles signs. It covers the hover hint, and the settings window opened
 * with LeftAlt+E on one's own sign, with its radius and song rules, Save and Cancel, and
 * placement. It also covers the radius marker shown in build mode. Play's helpers drive the window
 * by queueing clicks, text and slider values for later frames, and they return the lines the
 * window drew.
 */
using UnityEngine;
using Xunit;
using static ToriiTracks.Tests.Play;

namespace ToriiTracks.Tests
{
    public class SignTests
    {
        public SignTests() => Fresh();

        [Fact]
        public void HoverText_GainsTheConfigureHintOnOwnSignsOnly()
        {
            Assert.EndsWith("Configure Torii Track", Sign(0, 0).GetHoverText());
            // Another player's sign gets no hint.
            Assert.DoesNotContain("Torii", Sign(5, 0, creator: Other).GetHoverText());
        }

        [Fact]
        public void Window_OpensWithTheStoredValuesAndSaveStoresRadiusAndSong()
        {
            var sign = Sign(0, 0);
            var drawn = OpenWindow(sign);
            // A new sign opens with the 25 m default radius and the None entry drawn in the marked
            // text colour FFDC64, while unmarked buttons use F0EBE1.
            Assert.Contains("  text field: 25.0", drawn);
            Assert.Contains("  button: None (Default) [text FFDC64]", drawn);

            GUILayout.QueueText("40");
            // The queued text reaches the field in the next frame, before the song button is
            // clicked.
            Run(0.1);
            Click("b.wav");
            // Save closes the window, so the following frame draws nothing.
            Assert.Empty(Click("Save"));
            Assert.Equal(40f, sign.GetStoredRadius(0f));
            Assert.Equal("b.wav", sign.GetStoredSong(null));

            drawn = OpenWindow(sign);
            Assert.Contains("  text field: 40.0", drawn);
            Assert.Contains("  button: b.wav [text FFDC64]", drawn);
            Assert.Contains("  button: None (Default) [text F0EBE1]", drawn);
        }

        [Fact]
        public void Window_RadiusRules_UnparsedTextKeepsTheLastClampsAndTheSliderSets()
        {
            var sign = Sign(0, 0);
            OpenWindow(sign);
            GUILayout.QueueText("abc");
            Click("Save");
            // Text that does not parse leaves the radius at its last value, 25.
            Assert.Equal(25f, sign.GetStoredRadius(0f));

            OpenWindow(sign);
            GUILayout.QueueText("300");
            Click("Save");
            // The radius is clamped to at most 150.
            Assert.Equal(150f, sign.GetStoredRadius(0f));

            OpenWindow(sign);
            GUILayout.QueueSlider(12f);
            Click("Save");
            // The slider's value is stored as it is.
            Assert.Equal(12f, sign.GetStoredRadius(0f));
        }

        [Fact]
        public void Window_CancelStoresNothingAndOthersSignsOpenNothing()
        {
            var sign = Sign(0, 0);
            OpenWindow(sign);
            GUILayout.QueueText("60");
            Click("a.wav");
            Assert.Empty(Click("Cancel"));
            // GetStoredRadius returns its argument here because Cancel stored no radius, and no
            // song is stored either.
            Assert.Equal(25f, sign.GetStoredRadius(25f));
            Assert.Null(sign.GetStoredSong(null));

            // Another player's sign opens no window.
            Assert.Empty(OpenWindow(Sign(5, 0, creator: Other)));
        }

        [Fact]
        public void Window_AStoredSongNoLongerListedMarksNone()
        {
            var sign = Sign(0, 0);
            sign.SetStoredSong("gone.wav");
            // A stored song that is no longer in the list makes the window mark None.
            Assert.Contains("  button: None (Default) [text FFDC64]", OpenWindow(sign));
        }

        [Fact]
        public void Window_IsPlacedByScaleAndOffsets()
        {
            ToriiTracksPlugin.UIScaleConfig.Value = 2f;
            ToriiTracksPlugin.UIOffsetXConfig.Value = 10f;
            ToriiTracksPlugin.UIOffsetYConfig.Value = -20f;
            // ((1920 / 2 - 350) / 2 + 10, (1080 / 2 - 280) / 2 - 20)
            Assert.Equal("window \"Torii Track - Sign Settings\" at (315, 110) size 350x280, GUI scale 2", OpenWindow(Sign(0, 0))[0]);
        }

        [Fact]
        public void RadiusMarker_ShowsOwnSignsRadiusInBuildModeOnly()
        {
            var small = Sign(0, 0);
            small.SetStoredRadius(3f);
            var large = Sign(100, 0);
            large.SetStoredRadius(40f);
            var others = Sign(200, 0, creator: Other);
            Run(0.2);
            Assert.False(Marker(small).gameObject.activeSelf);

            Player.m_localPlayer.SetPlaceMode(true);
            Run(0.1);
            Assert.True(Marker(small).gameObject.activeSelf);
            // The expected counts fit four segments per metre of radius with a minimum of 20: 3 m
            // gives 20, 40 m gives 160 and 10 m gives 40.
            Assert.Equal((3f, 20), (Marker(small).m_radius, Marker(small).m_nrOfSegments));
            Assert.Equal((40f, 160), (Marker(large).m_radius, Marker(large).m_nrOfSegments));
            // Other players' signs show no marker.
            Assert.False(Marker(others).gameObject.activeSelf);

            // A new stored radius reaches the marker within a frame.
            large.SetStoredRadius(10f);
            Run(0.1);
            Assert.Equal((10f, 40), (Marker(large).m_radius, Marker(large).m_nrOfSegments));

            Player.m_localPlayer.SetPlaceMode(false);
            Run(0.1);
            // Putting the hammer away hides the marker again.
            Assert.False(Marker(large).gameObject.activeSelf);
        }

        /// <summary>
        /// Finds the marker as the CircleProjector among the sign's children.
        /// </summary>
        private static CircleProjector Marker(Sign sign) => sign.gameObject.GetComponentInChildren<CircleProjector>();
    }
}

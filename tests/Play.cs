using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ToriiTracks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToriiTracks.Tests
{
    /// <summary>
    /// The game's part in the tests, through the same stand-in calls as the host. The plugin starts
    /// once a run, as the loader starts it, after small WAV files are written into its folders;
    /// Fresh puts the world back between tests.
    /// </summary>
    public static class Play
    {
        public const long Me = 1, Other = 2;
        public static readonly string PluginDir = Path.GetDirectoryName(typeof(ToriiTracksPlugin).Assembly.Location);
        public static readonly ToriiTracksPlugin Plugin;
        public static readonly AudioSource Base, Horn, Raid;
        private static readonly Dictionary<ConfigEntryBase, string> Defaults;

        static Play()
        {
            foreach (var folder in new[] { "BaseMusic", "HornSounds", "RaidMusic" })
                if (Directory.Exists(Path.Combine(PluginDir, folder))) Directory.Delete(Path.Combine(PluginDir, folder), true);
            Wav("BaseMusic/a.wav", 10);
            Wav("BaseMusic/sub/a.wav", 1);
            Wav("BaseMusic/sub/b.wav", 10);
            File.WriteAllText(Path.Combine(PluginDir, "BaseMusic/c.wav"), "not a wave file");
            File.WriteAllText(Path.Combine(PluginDir, "BaseMusic/notes.txt"), "not music");
            Wav("HornSounds/horn.wav", 3);
            Wav("RaidMusic/r1.wav", 10);
            Wav("RaidMusic/r2.wav", 10);
            Plugin = Chainloader.Start<ToriiTracksPlugin>();
            World.Load(Me);
            var sources = Plugin.gameObject.GetComponents<AudioSource>();
            (Base, Horn, Raid) = (sources[0], sources[1], sources[2]);
            Defaults = Plugin.Config.Entries.ToDictionary(e => e, e => e.GetSerializedValue());
            Run(2);
        }

        private static void Wav(string path, int seconds)
        {
            path = Path.Combine(PluginDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int rate = 1000, size = rate * seconds;
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8);
            w.Write(36 + size);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1); // PCM
            w.Write((short)1); // mono
            w.Write(rate);
            w.Write(rate); // bytes a second
            w.Write((short)1);
            w.Write((short)8);
            w.Write("data"u8);
            w.Write(size);
            w.Write(new byte[size]);
        }

        /// <summary>Settings, signs, raid, sleep and master volume back to the start; the player
        /// walks away, leaves the world until every running fade is over and comes back at the origin. The
        /// plugin's base check then runs 0.1 s into each second of a test.</summary>
        public static void Fresh()
        {
            GUILayout.QueueClick("Cancel");
            Run(0.1);
            foreach (var sign in ToriiTracksPlugin.AllSigns.ToList()) UnityEngine.Object.Destroy(sign.gameObject);
            if (Game.instance.m_sleeping) Game.instance.SleepStop();
            PlayerPrefs.SetFloat("MasterVolume", 1f);
            foreach (var (entry, value) in Defaults) entry.SetSerializedValue(value);
            Walk(10000, 0);
            Run(6);
            World.Logout();
            Run(9);
            RandEventSystem.instance.ResetRandomEvent();
            World.Login(Me);
            MessageHud.instance.m_biomeMessages.Clear();
            Run(1);
        }

        public static void Run(double seconds)
        {
            for (int i = 0; i < Math.Round(seconds / 0.1); i++) Engine.Step(0.1f);
        }

        public static Sign Sign(float x, float z, string text = "Home", long creator = Me) =>
            World.BuildSign(new Vector3(x, 0f, z), text, creator);

        public static void Walk(float x, float z) => Player.m_localPlayer.transform.position = new Vector3(x, 0f, z);

        /// <summary>The volume at which the source is heard: 0 when it does not play.</summary>
        public static float Heard(AudioSource source) => source.isPlaying ? source.volume : 0f;

        public static float GameMusic => MusicMan.instance.MusicVolume;
        public static string Event => RandEventSystem.instance.CurrentEvent;
        public static string Banner => MessageHud.instance.m_biomeMessages.LastOrDefault();

        public static void StartRaid(string name, float x, float z) =>
            RandEventSystem.instance.SetRandomEventByName(name, new Vector3(x, 0f, z));

        /// <summary>Looks at the sign and presses LeftAlt+E for a frame; returns what the window drew.</summary>
        public static List<string> OpenWindow(Sign sign)
        {
            Player.m_localPlayer.SetHovering(sign.gameObject);
            Input.Press(KeyCode.LeftAlt);
            Input.Press(KeyCode.E);
            Run(0.1);
            return GUILayout.Drawn.ToList();
        }

        /// <summary>Clicks a button of the open window in the next frame; returns what the frame after drew.</summary>
        public static List<string> Click(string label)
        {
            GUILayout.QueueClick(label);
            Run(0.2);
            return GUILayout.Drawn.ToList();
        }
    }
}

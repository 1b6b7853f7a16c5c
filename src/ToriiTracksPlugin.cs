/*
 * Plays per-base background music, raid music and a raid warning horn, and shows a settings window
 * for signs the local player placed. Awake scans three folders next to the plugin for audio files,
 * binds config entries to the names it finds, adds three AudioSources and starts a coroutine that
 * loads every file into clip caches keyed by file name. Update resets state while no world is
 * loaded, watches for the raid start and end, follows the master volume and calls CheckBaseStatus
 * once per second. CheckBaseStatus picks the nearest owned sign in range and starts enter or exit
 * fades, which share the _audioTransition handle with the volume handlers. OnGUI draws the sign
 * window opened by Alt+E and writes its radius and song back to the sign on Save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace ToriiTracks
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ToriiTracksPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGuid = "velnelio.toriitracks";
        public const string PluginName = "Torii Tracks";
        public const string PluginVersion = "0.10.23";

        /// <summary>
        /// Set to this component in Awake; being public and static, it lets code outside this class
        /// reach the running plugin.
        /// </summary>
        public static ToriiTracksPlugin Instance;
        private Harmony _harmony;

        // config options
        public static ConfigEntry<string> SongConfig;
        /// <summary>
        /// All config entries are bound in Awake; the volume getters, ShowPopupAfterDelay and OnGUI
        /// fall back to literal defaults when an entry is still null.
        /// </summary>
        public static ConfigEntry<string> HornSoundConfig;
        public static ConfigEntry<string> RaidSongConfig;
        public static ConfigEntry<bool> EnableRaidWarningsConfig;
        public static ConfigEntry<float> VolumeConfig;
        public static ConfigEntry<float> HornVolumeConfig;
        public static ConfigEntry<float> HornAudibleDistanceConfig;
        public static ConfigEntry<float> RaidVolumeConfig;
        public static ConfigEntry<float> BaseRadiusConfig;
        public static ConfigEntry<float> UIScaleConfig;
        public static ConfigEntry<float> UIOffsetXConfig;
        public static ConfigEntry<float> UIOffsetYConfig;
        public static ConfigEntry<float> BiomePopupCooldownConfig;
        public static ConfigEntry<float> EntryDelayConfig;
        public static ConfigEntry<float> FadeInTimeConfig;
        public static ConfigEntry<float> FadeOutTimeConfig;

        // audio sources, clips and running coroutines
        private AudioSource _audioSource;
        /// <summary>
        /// Three sources on the plugin's own GameObject: base music (looping), horn (one-shot) and
        /// raid music (looping).
        /// </summary>
        private AudioSource _hornAudioSource;
        private AudioSource _raidAudioSource;
        /// <summary>
        /// Clips are taken from the caches filled by PreloadAllAudioFiles; null means nothing to
        /// play for that role.
        /// </summary>
        private AudioClip _currentClip;
        private AudioClip _hornClip;
        private AudioClip _raidClip;
        /// <summary>
        /// Handle of the running HandleAudioTransition; non-null means an enter or exit fade owns
        /// the base volume, so the volume handlers and LoadSong leave it alone. The coroutine
        /// clears it when it finishes.
        /// </summary>
        private Coroutine _audioTransition;
        /// <summary>
        /// The sleep fade and the wake restore share this handle, so starting one stops the other
        /// first and the two never write volumes in the same frame.
        /// </summary>
        private Coroutine _sleepFadeCoroutine;
        /// <summary>
        /// Handle of the pending ShowPopupAfterDelay; it is stopped before a new one starts, so at
        /// most one popup is pending.
        /// </summary>
        private Coroutine _popupDelayCoroutine;

        /// <summary>
        /// True from the start of PlayHornAndResumeRaid until the horn has finished or the 2 second
        /// wait has ended.
        /// </summary>
        public bool isHandlingHornRaid;

        // sign settings window state
        private static Sign _activeTargetSign;
        /// <summary>
        /// The window only draws while this is true and the target sign still exists; Alt+E is
        /// ignored while it is true.
        /// </summary>
        private static bool _showConfigWindow;
        /// <summary>
        /// Song choice in the window: 0 is "None (Default)" and n selects songFilesList[n - 1].
        /// </summary>
        private static int _uiSongIndexTemp;
        /// <summary>
        /// Placeholders; opening the window replaces both from the sign's stored radius.
        /// </summary>
        private static float _uiRadiusTemp = 25f;
        private static string _uiRadiusTextTemp = "25";
        private Vector2 _songScrollPos;

        /// <summary>
        /// Runs once on plugin load. The file scans and config binds must come before the
        /// SettingChanged handlers and the preload, since those read the maps and config entries
        /// filled here.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _harmony = new Harmony(PluginGuid);

            // setup physical directories beside the plugin assembly
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Paths.PluginPath;
            // Folders sit next to the plugin assembly; when the location gives no directory name,
            // the BepInEx plugin path is used.
            string baseMusicDir = Path.Combine(pluginDir, "BaseMusic");
            string soundsDir = Path.Combine(pluginDir, "HornSounds");
            string raidMusicDir = Path.Combine(pluginDir, "RaidMusic");

            // Creating missing folders keeps the Directory.GetFiles calls below from throwing on a
            // first run.
            if (!Directory.Exists(baseMusicDir)) Directory.CreateDirectory(baseMusicDir);
            if (!Directory.Exists(soundsDir)) Directory.CreateDirectory(soundsDir);
            if (!Directory.Exists(raidMusicDir)) Directory.CreateDirectory(raidMusicDir);

            // scan for audio files (wav, mp3, ogg), including subfolders
            string[] songFilesArray = Directory.GetFiles(baseMusicDir, "*.*", SearchOption.AllDirectories)
                .Where(s => s.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                            s.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                            s.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s)
                .ToArray();
            
            // Files are matched by file name only, so two files with the same name in different
            // subfolders keep only the first in sorted path order. songFiles starts with "None"
            // for the config list, while songFilesList leaves it out; that is why the window's
            // index is shifted by one.
            List<string> songFiles = new List<string> { "None" };
            // Cleared so that repeated Awake calls do not append duplicate names to the public
            // list.
            songFilesList.Clear();
            foreach (string file in songFilesArray)
            {
                string fileName = Path.GetFileName(file);
                if (!songFiles.Contains(fileName)) 
                {
                    songFiles.Add(fileName);
                    songFilesList.Add(fileName);
                    // The file name is the key shared by the path map, the clip cache, the config
                    // value and the sign's stored song.
                    _songPathMap[fileName] = file;
                }
            }

            // Horn sounds follow the same scan, deduplication and path-map steps, with only "None"
            // as the fixed entry.
            string[] soundFilesArray = Directory.GetFiles(soundsDir, "*.*", SearchOption.AllDirectories)
                .Where(s => s.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                            s.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                            s.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s)
                .ToArray();

            List<string> soundFiles = new List<string> { "None" };
            foreach (string file in soundFilesArray)
            {
                string fileName = Path.GetFileName(file);
                if (!soundFiles.Contains(fileName)) 
                {
                    soundFiles.Add(fileName);
                    _soundPathMap[fileName] = file;
                }
            }

            string[] raidSongFilesArray = Directory.GetFiles(raidMusicDir, "*.*", SearchOption.AllDirectories)
                .Where(s => s.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                            s.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                            s.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s)
                .ToArray();

            // Raid music has two fixed entries, "Random" and "None", ahead of the found files.
            List<string> raidSongFiles = new List<string> { "Random", "None" };
            foreach (string file in raidSongFilesArray)
            {
                string fileName = Path.GetFileName(file);
                if (!raidSongFiles.Contains(fileName)) 
                {
                    raidSongFiles.Add(fileName);
                    _raidSongPathMap[fileName] = file;
                }
            }

            // Defaults pick the first found file: index 1 after "None", or index 2 after "Random"
            // and "None" for raid music. An empty folder gives "None".
            string defaultSong = songFiles.Count > 1 ? songFiles[1] : "None";
            string defaultHornSound = soundFiles.Count > 1 ? soundFiles[1] : "None";
            string defaultRaidSong = raidSongFiles.Count > 2 ? raidSongFiles[2] : "None";

            // 1. base music
            SongConfig = Config.Bind(
                "1. Base Music",
                "Song",
                defaultSong,
                new ConfigDescription("Select the default background song to play in your base.", new AcceptableValueList<string>(songFiles.ToArray())));

            VolumeConfig = Config.Bind(
                "1. Base Music",
                "Base Music Volume",
                0.5f,
                new ConfigDescription("Maximum volume of the base music.", new AcceptableValueRange<float>(0f, 1f)));

            // Used for signs that have no stored radius; its range matches the 5 to 150 clamp of
            // the window's slider and text field.
            BaseRadiusConfig = Config.Bind(
                "1. Base Music",
                "Base Radius",
                25f,
                new ConfigDescription("Default radius around a sign to be inside.", new AcceptableValueRange<float>(5f, 150f)));

            // Applied in OnGUI through GUI.matrix, so it scales the window's position, size and
            // text together.
            UIScaleConfig = Config.Bind(
                "1. Base Music",
                "Sign Options UI Scale",
                1f,
                new ConfigDescription("Global scale of all sign configuration windows and backdrops.", new AcceptableValueRange<float>(0.5f, 2f)));

            // Offsets are added before GUI.matrix scales the window, so on screen they move it by
            // offset × scale.
            UIOffsetXConfig = Config.Bind(
                "1. Base Music",
                "Sign Options UI Offset X",
                0f,
                new ConfigDescription("Horizontal screen offset position from center for the sign configuration window.", new AcceptableValueRange<float>(-800f, 800f)));

            UIOffsetYConfig = Config.Bind(
                "1. Base Music",
                "Sign Options UI Offset Y",
                0f,
                new ConfigDescription("Vertical screen offset position from center for the sign configuration window.", new AcceptableValueRange<float>(-500f, 500f)));

            // 2. raid war horn
            HornSoundConfig = Config.Bind(
                "2. Raid War Horn",
                "War Horn Sound",
            defaultHornSound,
            new ConfigDescription("Select the war horn sound file to play when a raid triggers.", new AcceptableValueList<string>(soundFiles.ToArray())));

            EnableRaidWarningsConfig = Config.Bind(
                "2. Raid War Horn",
                "Enable Raid Warnings",
                true,
                new ConfigDescription("Enable or disable the custom war horn sound and raid delay when a raid triggers."));

            HornVolumeConfig = Config.Bind(
                "2. Raid War Horn",
                "War Horn Volume",
                0.8f,
                new ConfigDescription("Volume of the war horn sound effect.", new AcceptableValueRange<float>(0f, 1f)));

            // Horn volume falls linearly from full at the raid position to zero at this distance,
            // and no horn plays beyond it.
            HornAudibleDistanceConfig = Config.Bind(
                "2. Raid War Horn",
                "Raid Audible Distance",
                500f,
                new ConfigDescription("Maximum distance in meters players can hear the raid war horn. All players within this range can hear the horn.", new AcceptableValueRange<float>(50f, 3000f)));

            // 3. raid music
            RaidSongConfig = Config.Bind(
                "3. Raid Music",
                "Raid Song",
            defaultRaidSong,
            new ConfigDescription("Select a raid song or choose Random for a different track each raid.", new AcceptableValueList<string>(raidSongFiles.ToArray())));

            // Multiplied by the master volume in GetEffectiveRaidVolume before it is used.
            RaidVolumeConfig = Config.Bind(
                "3. Raid Music",
                "Raid Target Volume",
                0.7f,
                new ConfigDescription("Maximum volume of the raid music.", new AcceptableValueRange<float>(0f, 1f)));

            // 4. transitions and fades
            EntryDelayConfig = Config.Bind(
                "4. Audio Transitions (In Seconds)",
                "Entry Buffer Delay",
                2f,
                new ConfigDescription("Seconds to wait inside the base before music starts.", new AcceptableValueRange<float>(0f, 10f)));

            // The minimum of 0.1 keeps HandleAudioTransition's division by the fade-in time away
            // from zero. A fade-out time of 0 is allowed because that loop simply does not run.
            FadeInTimeConfig = Config.Bind(
                "4. Audio Transitions (In Seconds)",
                "Fade In Time",
                5f,
                new ConfigDescription("Seconds it takes to fade to max volume.", new AcceptableValueRange<float>(0.1f, 10f)));

            FadeOutTimeConfig = Config.Bind(
                "4. Audio Transitions (In Seconds)",
                "Fade Out Time",
                5f,
                new ConfigDescription("Seconds it takes to fade to silence when leaving.", new AcceptableValueRange<float>(0f, 10f)));

            // 5. biome popup
            BiomePopupCooldownConfig = Config.Bind(
                "5. Biome Popup",
                "Cooldown Duration (Seconds)",
                120f,
                new ConfigDescription("Duration in seconds to wait before the base biome popup can show again after leaving. Set to 0 to disable the cooldown.", new AcceptableValueRange<float>(0f, 600f)));

            // trigger real-time updates on setting change
            SongConfig.SettingChanged += (sender, args) => LoadSong(GetResolvedSong(null));

            // Re-picks the horn clip from the cache; a name that failed to load leaves no horn.
            HornSoundConfig.SettingChanged += (sender, args) => LoadHornSound();

            // The new volume applies only when no transition is running, because a running fade
            // writes the volume every frame. A fade-in already underway keeps the target it
            // computed when it started.
            VolumeConfig.SettingChanged += (sender, args) =>
            {
                if (_musicInBase && !_isSleeping && _audioTransition == null && _audioSource != null && _audioSource.isPlaying)
                {
                    _audioSource.volume = GetEffectiveVolume();
                }
            };

            // Applied only while raid music plays and the player is awake, so the wake-up restore
            // and the sleep fade are not overridden.
            RaidVolumeConfig.SettingChanged += (sender, args) =>
            {
                if (!_isSleeping && _raidAudioSource != null && _raidAudioSource.isPlaying)
                {
                    _raidAudioSource.volume = GetEffectiveRaidVolume();
                }
            };

            // Setup AudioSources
            _audioSource = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 0 makes every source fully 2D, so the listener's position has no
            // effect. All distance fall-off for the horn comes from the volume computed in
            // PlayHornAndResumeRaid.
            _audioSource.loop = true;
            _audioSource.spatialBlend = 0f;
            _audioSource.volume = 0f;

            // The horn source stays at volume 1; PlayOneShot's volume scale sets each play's
            // loudness.
            _hornAudioSource = gameObject.AddComponent<AudioSource>();
            _hornAudioSource.loop = false;
            _hornAudioSource.spatialBlend = 0f;
            _hornAudioSource.volume = 1f;

            _raidAudioSource = gameObject.AddComponent<AudioSource>();
            _raidAudioSource.loop = true;
            _raidAudioSource.spatialBlend = 0f;
            _raidAudioSource.volume = 0f;

            // Applies every Harmony patch class found in this assembly.
            _harmony.PatchAll();

            // Preload all audio files into cache
            StartCoroutine(PreloadAllAudioFiles());
        }

        /// <summary>
        /// Loads files one at a time, waiting for each request to finish. Until the whole loop ends
        /// the clip caches are incomplete, and a LoadSong call in that period finds no key and
        /// clears the clip.
        /// </summary>
        private IEnumerator PreloadAllAudioFiles()
        {
            foreach (var kvp in _songPathMap)
            {
                yield return LoadClipIntoCache(kvp.Value, _songClipMap);
            }
            foreach (var kvp in _soundPathMap)
            {
                yield return LoadClipIntoCache(kvp.Value, _soundClipMap);
            }
            foreach (var kvp in _raidSongPathMap)
            {
                yield return LoadClipIntoCache(kvp.Value, _raidSongClipMap);
            }

            // Load active clips after cache is complete
            LoadSong(GetResolvedSong(null));
            LoadHornSound();
        }

        /// <summary>
        /// Reads a local file through UnityWebRequest and stores the decoded clip under its file
        /// name in the given cache.
        /// </summary>
        private IEnumerator LoadClipIntoCache(string path, Dictionary<string, AudioClip> cache)
        {
            string url = "file:///" + path.Replace("\\", "/");
            // The scans only pass .wav, .mp3 and .ogg, so one of the three branches below always
            // sets the type.
            AudioType audioType = AudioType.UNKNOWN;
            if (path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)) audioType = AudioType.OGGVORBIS;
            else if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) audioType = AudioType.MPEG;
            else if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) audioType = AudioType.WAV;

            using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip(url, audioType))
            {
                yield return uwr.SendWebRequest();
                // A failed request or a null clip adds nothing to the cache. The name still
                // appears in the config list, but LoadSong and LoadHornSound then treat it like
                // "None".
                if (uwr.result != UnityWebRequest.Result.ConnectionError && 
                    uwr.result != UnityWebRequest.Result.ProtocolError)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(uwr);
                    if (clip != null)
                    {
                        string fileName = Path.GetFileName(path);
                        cache[fileName] = clip;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a solid-colour texture of the given size; the styles use 2×2 textures as flat
        /// backgrounds.
        /// </summary>
        private static Texture2D MakeTex(int width, int height, Color col)
        {
            Color[] pix = new Color[width * height];
            for (int i = 0; i < pix.Length; ++i)
            {
                pix[i] = col;
            }
            Texture2D result = new Texture2D(width, height);
            result.SetPixels(pix);
            result.Apply();
            return result;
        }

        /// <summary>
        /// Built once and shared by every window drawn afterwards.
        /// </summary>
        private static GUIStyle _windowStyle, _headerStyle, _labelStyle, _buttonStyle, _textFieldStyle, _boxStyle;

        /// <summary>
        /// Builds the styles lazily from GUI.skin, which Unity only allows inside OnGUI; that is
        /// why OnGUI calls this instead of Awake. Later calls return at the null check.
        /// </summary>
        private static void InitStyles()
        {
            if (_windowStyle != null) return;

            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = MakeTex(2, 2, new Color32(35, 30, 26, 250));
            // The focused (on) state reuses the normal background, so the window looks the same
            // whether or not it has focus.
            _windowStyle.onNormal.background = _windowStyle.normal.background;
            _windowStyle.normal.textColor = new Color32(240, 190, 70, 255);
            _windowStyle.fontSize = 14;
            _windowStyle.fontStyle = FontStyle.Bold;

            _headerStyle = new GUIStyle(GUI.skin.label);
            _headerStyle.normal.textColor = new Color32(240, 190, 70, 255);
            _headerStyle.fontSize = 13;
            _headerStyle.fontStyle = FontStyle.Bold;

            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.normal.textColor = new Color32(235, 230, 220, 255);
            _labelStyle.fontSize = 12;

            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.normal.background = MakeTex(2, 2, new Color32(60, 52, 45, 255));
            _buttonStyle.hover.background = MakeTex(2, 2, new Color32(85, 74, 64, 255));
            _buttonStyle.active.background = MakeTex(2, 2, new Color32(110, 96, 84, 255));
            _buttonStyle.normal.textColor = new Color32(240, 235, 225, 255);
            _buttonStyle.hover.textColor = new Color32(255, 240, 150, 255);
            _buttonStyle.fontSize = 12;

            _textFieldStyle = new GUIStyle(GUI.skin.textField);
            _textFieldStyle.normal.background = MakeTex(2, 2, new Color32(20, 18, 16, 255));
            _textFieldStyle.focused.background = MakeTex(2, 2, new Color32(30, 27, 24, 255));
            _textFieldStyle.normal.textColor = new Color32(240, 235, 225, 255);
            _textFieldStyle.focused.textColor = Color.white;
            _textFieldStyle.fontSize = 12;

            _boxStyle = new GUIStyle(GUI.skin.box);
            _boxStyle.normal.background = MakeTex(2, 2, new Color32(45, 40, 35, 255));
        }

        // get volume
        public static float GetEffectiveVolume()
        {
            // Config volume times the game's stored master volume, for example 0.5 × 0.8 = 0.4.
            // With no saved preference, the current AudioListener volume is used instead.
            float configVol = VolumeConfig != null ? VolumeConfig.Value : 0.5f;
            float masterVol = PlayerPrefs.GetFloat("MasterVolume", AudioListener.volume);
            return configVol * masterVol;
        }

        /// <summary>
        /// Same product as GetEffectiveVolume, using the horn volume; PlayHornAndResumeRaid then
        /// scales it by distance.
        /// </summary>
        public static float GetEffectiveHornVolume()
        {
            float configVol = HornVolumeConfig != null ? HornVolumeConfig.Value : 0.8f;
            float masterVol = PlayerPrefs.GetFloat("MasterVolume", AudioListener.volume);
            return configVol * masterVol;
        }

        /// <summary>
        /// Same product again, for raid music.
        /// </summary>
        public static float GetEffectiveRaidVolume()
        {
            float configVol = RaidVolumeConfig != null ? RaidVolumeConfig.Value : 0.7f;
            float masterVol = PlayerPrefs.GetFloat("MasterVolume", AudioListener.volume);
            return configVol * masterVol;
        }

        /// <summary>
        /// Returns the global song unless the sign holds a stored song other than "None". A null
        /// sign, meaning not in a base, always gives the global song.
        /// </summary>
        public string GetResolvedSong(Sign sign)
        {
            string resolved = SongConfig.Value;
            if (sign != null)
            {
                // null is passed as the fallback, so a sign with nothing stored yields null or
                // empty and the check below keeps the global song.
                string stored = sign.GetStoredSong(null);
                // "None" is what the window stores for None (Default): the default song is kept.
                if (!string.IsNullOrEmpty(stored) && stored != "None")
                {
                    resolved = stored;
                }
            }
            return resolved;
        }

        /// <summary>
        /// Moves the volume linearly from startVol to targetVol over duration seconds, one step per
        /// frame, then sets the exact target. For example, from 0 to 0.6 over 1.5 s the volume is
        /// 0.3 after 0.75 s. A duration of 0 skips the loop. The source is only null-checked once,
        /// at the start.
        /// </summary>
        private IEnumerator FadeAudio(AudioSource source, float startVol, float targetVol, float duration)
        {
            if (source == null) yield break;
            float time = 0f;
            while (time < duration)
            {
                time += Time.deltaTime;
                source.volume = Mathf.Lerp(startVol, targetVol, Mathf.Clamp01(time / duration));
                yield return null;
            }
            source.volume = targetVol;
        }

        /// <summary>
        /// Called when the player starts sleeping. The flag blocks LoadSong, StartRaidMusic and the
        /// volume handlers from raising any volume during the 1 s fade.
        /// </summary>
        public void OnSleepStart()
        {
            _isSleeping = true;
            if (_sleepFadeCoroutine != null) StopCoroutine(_sleepFadeCoroutine);
            // The horn source is faded too; OnSleepStop gives it its volume back.
            _sleepFadeCoroutine = StartCoroutine(FadeAllAudioToZero(1.0f));
        }

        /// <summary>
        /// The horn's volume is reset at once because PlayOneShot carries the real loudness; the
        /// base and raid sources fade back over 1.5 s in RestoreAudioAfterSleep.
        /// </summary>
        public void OnSleepStop()
        {
            _isSleeping = false;
            if (_sleepFadeCoroutine != null) StopCoroutine(_sleepFadeCoroutine);
            if (_hornAudioSource != null) _hornAudioSource.volume = 1f;
            _sleepFadeCoroutine = StartCoroutine(RestoreAudioAfterSleep());
        }

        /// <summary>
        /// Fades all three sources together from the volumes they had when it started, then forces
        /// them to exactly 0 in case the last frame fell short.
        /// </summary>
        private IEnumerator FadeAllAudioToZero(float duration)
        {
            float startBase = _audioSource != null ? _audioSource.volume : 0f;
            float startRaid = _raidAudioSource != null ? _raidAudioSource.volume : 0f;
            float startHorn = _hornAudioSource != null ? _hornAudioSource.volume : 0f;

            float time = 0f;
            while (time < duration)
            {
                time += Time.deltaTime;
                float norm = Mathf.Clamp01(time / duration);
                if (_audioSource != null) _audioSource.volume = Mathf.Lerp(startBase, 0f, norm);
                if (_raidAudioSource != null) _raidAudioSource.volume = Mathf.Lerp(startRaid, 0f, norm);
                if (_hornAudioSource != null) _hornAudioSource.volume = Mathf.Lerp(startHorn, 0f, norm);
                yield return null;
            }

            if (_audioSource != null) _audioSource.volume = 0f;
            if (_raidAudioSource != null) _raidAudioSource.volume = 0f;
            if (_hornAudioSource != null) _hornAudioSource.volume = 0f;
        }

        /// <summary>
        /// Raid music takes priority: during a raid the base target is 0, and base music only comes
        /// back when inside a base with no raid.
        /// </summary>
        private IEnumerator RestoreAudioAfterSleep()
        {
            float targetBase = _musicInBase && !_wasRaidActive ? GetEffectiveVolume() : 0f;
            float targetRaid = _wasRaidActive ? GetEffectiveRaidVolume() : 0f;

            // Restart playing if stopped
            if (_wasRaidActive && _raidAudioSource != null && _raidClip != null && !_raidAudioSource.isPlaying)
            {
                // A source that stopped is restarted at volume 0, so the fade below starts from
                // silence rather than jumping in.
                _raidAudioSource.clip = _raidClip;
                _raidAudioSource.volume = 0f;
                _raidAudioSource.Play();
            }
            else if (!_wasRaidActive && _musicInBase && _audioSource != null && _currentClip != null && !_audioSource.isPlaying)
            {
                _audioSource.clip = _currentClip;
                _audioSource.volume = 0f;
                _audioSource.Play();
            }

            // Start volumes are read after the possible restart, so a restarted source fades up
            // from 0.
            float startBase = _audioSource != null ? _audioSource.volume : 0f;
            float startRaid = _raidAudioSource != null ? _raidAudioSource.volume : 0f;

            float time = 0f;
            float duration = 1.5f;
            while (time < duration)
            {
                time += Time.deltaTime;
                float norm = Mathf.Clamp01(time / duration);
                if (_audioSource != null) _audioSource.volume = Mathf.Lerp(startBase, targetBase, norm);
                if (_raidAudioSource != null) _raidAudioSource.volume = Mathf.Lerp(startRaid, targetRaid, norm);
                yield return null;
            }

            if (_audioSource != null) _audioSource.volume = targetBase;
            if (_raidAudioSource != null) _raidAudioSource.volume = targetRaid;
        }

        /// <summary>
        /// Makes songKey the active base clip, or clears it when the key is empty, "None" or not in
        /// the cache. The key is recorded in _activeLoadedSongKey, which CheckBaseStatus and
        /// StopRaidMusicRoutine compare against to avoid reloading the same song.
        /// </summary>
        private void LoadSong(string songKey)
        {
            if (string.IsNullOrEmpty(songKey) || songKey == "None" || !_songClipMap.ContainsKey(songKey))
            {
                _currentClip = null;
                _activeLoadedSongKey = "";
                if (_audioSource.isPlaying) _audioSource.Stop();
                // Clearing the song inside a base gives the game's music back, but only when no
                // transition is running, since a running fade moves the multiplier itself.
                if (_musicInBase && _audioTransition == null)
                {
                    vanillaMusicMultiplier = 1f;
                }
            }
            else
            {
                _activeLoadedSongKey = songKey;
                _currentClip = _songClipMap[songKey];

                // The song starts right away only inside a base, awake and with no raid; otherwise
                // the clip is just stored for the next enter transition, wake-up or raid end.
                if (_musicInBase && !_isSleeping && _currentClip != null && !_wasRaidActive)
                {
                    _audioSource.clip = _currentClip;
                    // During a transition the fade owns the volume, so only playback is started
                    // here.
                    if (_audioTransition == null) _audioSource.volume = GetEffectiveVolume();
                    if (!_audioSource.isPlaying) _audioSource.Play();
                }
            }
        }

        /// <summary>
        /// Any name that is "None" or missing from the cache leaves _hornClip null;
        /// PlayHornAndResumeRaid then plays no horn and waits 2 seconds instead.
        /// </summary>
        private void LoadHornSound()
        {
            if (HornSoundConfig.Value == "None" || !_soundClipMap.ContainsKey(HornSoundConfig.Value))
            {
                _hornClip = null;
            }
            else
            {
                _hornClip = _soundClipMap[HornSoundConfig.Value];
            }
        }

        public void StartRaidMusic()
        {
            // Returns before choosing a clip when raid music is off or no raid track loaded. The
            // last raid's clip is forgotten first, so waking from sleep does not restart it then.
            _raidClip = null;
            if (RaidSongConfig.Value == "None" || _raidSongClipMap.Count == 0) return;

            // "Random" picks evenly among the loaded raid clips. A fixed name that failed to load
            // leaves clip null, so no raid music plays.
            AudioClip clip = null;
            if (RaidSongConfig.Value == "Random")
            {
                var keys = _raidSongClipMap.Keys.ToList();
                if (keys.Count > 0)
                {
                    // Next(n) returns 0 to n - 1; with three clips each has a one-in-three chance.
                    string randomKey = keys[_random.Next(keys.Count)];
                    clip = _raidSongClipMap[randomKey];
                }
            }
            else if (_raidSongClipMap.ContainsKey(RaidSongConfig.Value))
            {
                clip = _raidSongClipMap[RaidSongConfig.Value];
            }

            if (clip != null)
            {
                _raidClip = clip;
                // While sleeping the clip is only stored; RestoreAudioAfterSleep starts it on
                // waking, as long as the raid is still active.
                if (_raidAudioSource != null && !_isSleeping)
                {
                    _raidAudioSource.clip = _raidClip;
                    _raidAudioSource.volume = 0f;
                    _raidAudioSource.Play();
                    StartCoroutine(FadeAudio(_raidAudioSource, 0f, GetEffectiveRaidVolume(), 1.5f));
                }
            }
        }

        /// <summary>
        /// Called from Update when the raid ends; the work happens in a coroutine so the fades can
        /// run over several frames.
        /// </summary>
        public void StopRaidMusic()
        {
            StartCoroutine(StopRaidMusicRoutine());
        }

        /// <summary>
        /// Fades raid music out over 1.5 s and stops it, then brings back base music if the player
        /// is still in a base.
        /// </summary>
        private IEnumerator StopRaidMusicRoutine()
        {
            if (_raidAudioSource != null && _raidAudioSource.isPlaying)
            {
                yield return StartCoroutine(FadeAudio(_raidAudioSource, _raidAudioSource.volume, 0f, 1.5f));
                _raidAudioSource.Stop();
            }

            // make sure active song logic is respected when leaving raid
            Sign closestSign = GetClosestSign();
            // The song is resolved again from the current closest sign, since the player's base
            // may have changed during the raid.
            string desiredSong = GetResolvedSong(closestSign);

            // A desired "None" never reaches LoadSong here, so the loaded song stays as it is in
            // that case.
            if (desiredSong != _activeLoadedSongKey && desiredSong != "None")
            {
                LoadSong(desiredSong);
            }

            // The base song always restarts its fade from volume 0 over the fade-in time, even if
            // the source was already playing.
            if (_musicInBase && !_isSleeping && _audioSource != null && _currentClip != null)
            {
                _audioSource.clip = _currentClip;
                _audioSource.volume = 0f;
                if (!_audioSource.isPlaying)
                {
                    _audioSource.Play();
                }
                yield return StartCoroutine(FadeAudio(_audioSource, 0f, GetEffectiveVolume(), FadeInTimeConfig.Value));
            }
        }

        /// <summary>
        /// Public entry point that runs the horn sequence as a coroutine; the raid itself is
        /// started again at the end of it.
        /// </summary>
        public void HandleDelayedRaid(RandEventSystem eventSystem, string eventName, Vector3 pos)
        {
            StartCoroutine(PlayHornAndResumeRaid(eventSystem, eventName, pos));
        }

        /// <summary>
        /// Fades out base music, plays the horn and waits for it to finish, then starts the named
        /// event at the same position.
        /// </summary>
        private IEnumerator PlayHornAndResumeRaid(RandEventSystem eventSystem, string eventName, Vector3 pos)
        {
            isHandlingHornRaid = true;

            // fade out and pause music if playing
            if (_audioSource != null && _audioSource.isPlaying)
            {
                yield return StartCoroutine(FadeAudio(_audioSource, _audioSource.volume, 0f, 1.0f));
                // Pause keeps the playback position, and base music stays silent while the horn
                // plays.
                _audioSource.Pause();
            }

            // play spatial war horn warning if in audible range
            if (_hornClip != null && _hornAudioSource != null && !_isSleeping && Player.m_localPlayer != null)
            {
                // Distance is measured from the local player to the raid position.
                float distance = Vector3.Distance(Player.m_localPlayer.transform.position, pos);
                float maxDistance = HornAudibleDistanceConfig != null ? HornAudibleDistanceConfig.Value : 500f;

                if (distance <= maxDistance)
                {
                    // calculate linear volume attenuation based on distance
                    float distanceFactor = 1f - (distance / maxDistance);
                    // Linear fall-off: at 125 m with a 500 m limit the factor is 0.75, so with a
                    // horn volume of 0.8 and master volume 1 the horn plays at 0.6.
                    float finalHornVol = GetEffectiveHornVolume() * distanceFactor;

                    _hornAudioSource.PlayOneShot(_hornClip, finalHornVol);
                }
                
                // One frame passes before the source's isPlaying is checked for the one-shot just
                // started.
                yield return null;
                // Out of range no one-shot starts, so the loop normally exits at once and the
                // event follows without delay.
                while (_hornAudioSource.isPlaying)
                {
                    yield return null;
                }
            }
            else
            {
                // With no horn clip, while sleeping or with no player, a fixed 2 s pause replaces
                // the horn.
                yield return new WaitForSeconds(2.0f);
            }

            isHandlingHornRaid = false;
            // The static flag on RandEventSystemRaidPatch is set just before the event is started
            // again, so it applies to that call.
            RandEventSystemRaidPatch.SkipNextPatch = true;

            if (eventSystem != null)
            {
                eventSystem.SetRandomEventByName(eventName, pos);
            }
        }

        /// <summary>
        /// Moves opposite to the base music: it falls to 0 as base music fades in and returns to 1
        /// on fade-out, on reset or when the song is cleared in a base.
        /// </summary>
        public float vanillaMusicMultiplier = 1f;

        /// <summary>
        /// File name → full path, filled by the scans in Awake.
        /// </summary>
        private Dictionary<string, string> _songPathMap = new Dictionary<string, string>();
        private Dictionary<string, string> _soundPathMap = new Dictionary<string, string>();
        private Dictionary<string, string> _raidSongPathMap = new Dictionary<string, string>();
        /// <summary>
        /// File name → decoded clip, filled by PreloadAllAudioFiles; a name missing here is treated
        /// as unloaded.
        /// </summary>
        private Dictionary<string, AudioClip> _songClipMap = new Dictionary<string, AudioClip>();
        private Dictionary<string, AudioClip> _soundClipMap = new Dictionary<string, AudioClip>();
        private Dictionary<string, AudioClip> _raidSongClipMap = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Found base-music names without "None", in the same order as the window's list.
        /// </summary>
        public List<string> songFilesList = new List<string>();

        /// <summary>
        /// Adds up frame time until it reaches 1 s, then CheckBaseStatus runs and the timer goes
        /// back to 0.
        /// </summary>
        private float _checkTimer = 0f;
        /// <summary>
        /// _musicInBase drives the audio transitions, while _popupInBase drives the popup and stays
        /// true through the cooldown after leaving.
        /// </summary>
        private bool _musicInBase = false;
        private bool _popupInBase = false;
        private bool _wasPlayerNull = true;
        /// <summary>
        /// Name of the last base the popup was shown for; a different name shows the popup again at
        /// once.
        /// </summary>
        private string _lastBaseName = "";
        /// <summary>
        /// The raid state seen on the last frame; a change in it starts or stops raid music.
        /// </summary>
        private bool _wasRaidActive = false;
        private bool _isSleeping = false;
        /// <summary>
        /// Starts at -1 so the first frame always counts as a master-volume change.
        /// </summary>
        private float _lastMasterVolume = -1f;
        /// <summary>
        /// Number of once-per-second checks made outside a base while _popupInBase is still true.
        /// </summary>
        private int _exitSecondsCount = 0;
        private System.Random _random = new System.Random();
        /// <summary>
        /// Key of the loaded base song, or "" when none is loaded.
        /// </summary>
        private string _activeLoadedSongKey = "";

        /// <summary>
        /// Runs every frame: resets state with no world, opens the sign window, follows the raid
        /// state and master volume, and schedules the base check.
        /// </summary>
        private void Update()
        {
            // With no player or network, all base, raid and popup state is reset and playback
            // stops, so a new world or character starts clean.
            if (Player.m_localPlayer == null || ZNet.instance == null)
            {
                _wasPlayerNull = true;
                _musicInBase = false;
                _popupInBase = false;
                _wasRaidActive = false;
                _isSleeping = false;
                _exitSecondsCount = 0;
                _lastBaseName = "";
                vanillaMusicMultiplier = 1f;

                if (_popupDelayCoroutine != null)
                {
                    StopCoroutine(_popupDelayCoroutine);
                    _popupDelayCoroutine = null;
                }
                if (_audioTransition != null)
                {
                    StopCoroutine(_audioTransition);
                    _audioTransition = null;
                }

                // Base music is stopped and set to 0; the next enter transition fades it up again.
                if (_audioSource != null && _audioSource.isPlaying) _audioSource.Stop();
                if (_audioSource != null) _audioSource.volume = 0f;
                if (_raidAudioSource != null && _raidAudioSource.isPlaying) _raidAudioSource.Stop();
                return;
            }

            // handle delays and resets upon loading into world
            if (_wasPlayerNull)
            {
                // Setting the timer to 0.9 makes the first base check run about 0.1 s after the
                // player appears instead of a full second later.
                _wasPlayerNull = false;
                _musicInBase = false;
                _popupInBase = false;
                _wasRaidActive = false;
                _isSleeping = false;
                _exitSecondsCount = 0;
                _lastBaseName = "";
                _checkTimer = 0.9f;
            }

            // Alt+E opens the window for the sign under the crosshair, but not while a window is
            // already open.
            bool altDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (altDown && Input.GetKeyDown(KeyCode.E) && !_showConfigWindow)
            {
                // check hovering piece directly on player (no patch)
                var hovering = Traverse.Create(Player.m_localPlayer).Field("m_hovering").GetValue<GameObject>();
                // The hovered object comes from the player's private m_hovering field, read
                // through Harmony's Traverse.
                if (hovering != null)
                {
                    var hoveringSign = hovering.GetComponentInParent<Sign>();
                    if (hoveringSign != null)
                    {
                        var piece = hoveringSign.GetComponent<Piece>();
                        // Only the player who placed the sign can open its settings.
                        if (piece != null && piece.GetCreator() == Player.m_localPlayer.GetPlayerID())
                        {
                            _activeTargetSign = hoveringSign;
                            // The sign's stored radius, or the global base radius when it has
                            // none.
                            _uiRadiusTemp = hoveringSign.GetStoredRadius(BaseRadiusConfig.Value);
                            _uiRadiusTextTemp = _uiRadiusTemp.ToString("F1");

                            // The stored song is matched without regard to case against the found
                            // names; for example a stored "Theme.ogg" at songFilesList[2] gives
                            // index 3. An unknown name or "None" gives 0.
                            string currentSongValue = hoveringSign.GetStoredSong("None");
                            _uiSongIndexTemp = 0;
                            for (int i = 0; i < songFilesList.Count; i++)
                            {
                                if (songFilesList[i].Equals(currentSongValue, StringComparison.OrdinalIgnoreCase))
                                {
                                    _uiSongIndexTemp = i + 1;
                                    break;
                                }
                            }

                            _showConfigWindow = true;
                        }
                    }
                }
            }

            // monitor raid activation
            bool isRaidActive = RandEventSystem.instance != null && Traverse.Create(RandEventSystem.instance).Field("m_randomEvent").GetValue() != null;
            // Raid music starts and stops only on the frame the raid state changes, not on every
            // frame.
            if (isRaidActive && !_wasRaidActive)
            {
                _wasRaidActive = true;
                StartRaidMusic();
            }
            else if (!isRaidActive && _wasRaidActive)
            {
                _wasRaidActive = false;
                StopRaidMusic();
            }

            // react to global volume slider changes
            float currentMasterVolume = PlayerPrefs.GetFloat("MasterVolume", AudioListener.volume);
            // Applied only while awake; a running base transition keeps the volume for itself, and
            // the fade's own target was fixed when it started.
            if (!Mathf.Approximately(currentMasterVolume, _lastMasterVolume))
            {
                _lastMasterVolume = currentMasterVolume;
                if (!_isSleeping)
                {
                    if (_audioSource != null && _audioSource.isPlaying && _audioTransition == null && _musicInBase)
                    {
                        _audioSource.volume = GetEffectiveVolume();
                    }
                    if (_raidAudioSource != null && _raidAudioSource.isPlaying)
                    {
                        _raidAudioSource.volume = GetEffectiveRaidVolume();
                    }
                }
            }

            // base status check timer
            _checkTimer += Time.deltaTime;
            // Because of this once-per-second timer, each call to CheckBaseStatus counts as one
            // second in the popup cooldown.
            if (_checkTimer >= 1.0f)
            {
                _checkTimer = 0f;
                CheckBaseStatus();
            }
        }

        // registry of known signs
        public static List<Sign> AllSigns = new List<Sign>();

        /// <summary>
        /// Returns the nearest sign placed by the local player whose own radius contains the
        /// player. For example, sign A is 10 m away with radius 25 and sign B is 8 m away with
        /// radius 5: B is out of range, so A is returned. Signs come from the static AllSigns list,
        /// which is cleaned in CheckBaseStatus.
        /// </summary>
        public Sign GetClosestSign()
        {
            if (Player.m_localPlayer == null) return null;

            long playerId = Player.m_localPlayer.GetPlayerID();
            Vector3 playerPos = Player.m_localPlayer.transform.position;
            float baseRadius = BaseRadiusConfig.Value;

            float closestDistance = float.MaxValue;
            Sign closestSign = null;

            foreach (var sign in AllSigns)
            {
                var signView = sign.GetComponent<ZNetView>();
                // Signs without a valid network view are skipped, since their stored values cannot
                // be read.
                if (signView == null || !signView.IsValid()) continue;

                var piece = sign.GetComponent<Piece>();
                if (piece == null || piece.GetCreator() != playerId) continue;

                float signRadius = sign.GetStoredRadius(baseRadius);
                float distance = Vector3.Distance(playerPos, sign.transform.position);

                if (distance <= signRadius && distance < closestDistance)
                {
                    closestDistance = distance;
                    closestSign = sign;
                }
            }

            return closestSign;
        }

        /// <summary>
        /// The base name is the sign's trimmed text; blank text or "..." gives "Base".
        /// </summary>
        public string GetClosestBaseName()
        {
            var sign = GetClosestSign();
            if (sign != null && !string.IsNullOrWhiteSpace(sign.GetText()))
            {
                string name = sign.GetText().Trim();
                if (!string.IsNullOrEmpty(name) && name != "...")
                {
                    return name;
                }
            }
            return "Base";
        }

        /// <summary>
        /// Decides whether the player is in a base, starts the matching fade when that changes,
        /// switches songs between bases and runs the popup cooldown.
        /// </summary>
        private void CheckBaseStatus()
        {
            // Destroyed Unity objects compare equal to null, so signs that were removed from the
            // world leave the list here.
            AllSigns.RemoveAll(s => s == null);

            var closestSign = GetClosestSign();
            bool isInBase = closestSign != null;

            string desiredSong = GetResolvedSong(closestSign);

            // Handle entering/exiting
            if (isInBase)
            {
                // On entry the fade starts before LoadSong. _audioTransition is then non-null, so
                // LoadSong sets the clip without setting the volume and the entry delay still
                // applies.
                if (!_musicInBase)
                {
                    _musicInBase = true;

                    // The transition starts first, so a song loaded here is left to its entry
                    // delay and fade instead of starting at full volume.
                    if (_audioTransition != null) StopCoroutine(_audioTransition);
                    _audioTransition = StartCoroutine(HandleAudioTransition(true));

                    if (desiredSong != _activeLoadedSongKey && desiredSong != "None")
                    {
                        LoadSong(desiredSong);
                    }
                }
                else
                {
                    // Moving between bases with different songs swaps the clip without running a
                    // new transition.
                    if (desiredSong != _activeLoadedSongKey && desiredSong != "None")
                    {
                        LoadSong(desiredSong);
                    }
                }
            }
            else
            {
                // Leaving a base stops any entry fade and starts the exit fade from the current
                // volume.
                if (_musicInBase)
                {
                    _musicInBase = false;

                    if (_audioTransition != null) StopCoroutine(_audioTransition);
                    _audioTransition = StartCoroutine(HandleAudioTransition(false));
                }
            }

            // Handle biome popup logic
            if (isInBase)
            {
                // A new base name shows the popup again at once, with no cooldown.
                string detectedBaseName = GetClosestBaseName();
                if (detectedBaseName != _lastBaseName)
                {
                    _lastBaseName = detectedBaseName;
                    _exitSecondsCount = 0;
                    _popupInBase = true;
                    if (_popupDelayCoroutine != null) StopCoroutine(_popupDelayCoroutine);
                    _popupDelayCoroutine = StartCoroutine(ShowPopupAfterDelay());
                }
                else
                {
                    // Staying in, or coming back to, the same base resets the exit count; the
                    // popup shows again only if the cooldown had already run out.
                    _exitSecondsCount = 0;
                    if (!_popupInBase)
                    {
                        _popupInBase = true;
                        if (_popupDelayCoroutine != null) StopCoroutine(_popupDelayCoroutine);
                        _popupDelayCoroutine = StartCoroutine(ShowPopupAfterDelay());
                    }
                }
            }
            else
            {
                // A cooldown of 0 or less re-arms the popup as soon as the player leaves.
                float cooldown = BiomePopupCooldownConfig != null ? BiomePopupCooldownConfig.Value : 120f;
                if (cooldown <= 0f)
                {
                    _popupInBase = false;
                    _exitSecondsCount = 0;
                }
                else
                {
                    if (_popupInBase)
                    {
                        // With a cooldown of 120, the popup re-arms after 120 checks in a row
                        // outside a base, about two minutes; a pending popup is cancelled then.
                        _exitSecondsCount++;
                        if (_exitSecondsCount >= cooldown)
                        {
                            _exitSecondsCount = 0;
                            _popupInBase = false;
                            if (_popupDelayCoroutine != null)
                            {
                                StopCoroutine(_popupDelayCoroutine);
                                _popupDelayCoroutine = null;
                            }
                        }
                    }
                    else
                    {
                        _exitSecondsCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Waits the entry delay plus three quarters of the fade-in time, so the popup shows near
        /// the end of the music fade-in; the defaults give 2 + 5 × 0.75 = 5.75 s.
        /// </summary>
        private IEnumerator ShowPopupAfterDelay()
        {
            float entryDelay = EntryDelayConfig != null ? EntryDelayConfig.Value : 2f;
            float fadeIn = FadeInTimeConfig != null ? FadeInTimeConfig.Value : 5f;
            float totalDelay = entryDelay + (fadeIn * 0.75f);
            yield return new WaitForSeconds(totalDelay);

            // Checked again after the wait, so leaving the base in the meantime suppresses the
            // popup.
            if (GetClosestSign() != null && MessageHud.instance != null)
            {
                MessageHud.instance.ShowBiomeFoundMsg(GetClosestBaseName(), false);
            }
            _popupDelayCoroutine = null;
        }

        /// <summary>
        /// Handles entering and leaving a base. On entry it waits, then fades the base song up
        /// while the game-music multiplier goes to 0. On exit it fades the song down, stops it and
        /// brings the multiplier back to 1.
        /// </summary>
        private IEnumerator HandleAudioTransition(bool entering)
        {
            if (entering)
            {
                // Leaving during this wait stops the coroutine in CheckBaseStatus, so no music
                // starts.
                yield return new WaitForSeconds(EntryDelayConfig.Value);

                // With no clip, during a raid or while sleeping, only the wait happens; the raid's
                // end or waking up brings music back later.
                if (_currentClip != null && !_wasRaidActive && !_isSleeping)
                {
                    if (!_audioSource.isPlaying)
                    {
                        _audioSource.clip = _currentClip;
                        _audioSource.volume = 0f;
                        _audioSource.Play();
                    }

                    float t = 0f;
                    // The fade starts from the current volume, so re-entering during an exit fade
                    // continues from where it was instead of jumping to 0.
                    float startVol = _audioSource.volume;
                    float targetVol = GetEffectiveVolume();
                    float startVanilla = vanillaMusicMultiplier;

                    // Mathf.Lerp clamps its t to 0 to 1, so the last frame's overshoot past the
                    // fade time stays at the target.
                    while (t < FadeInTimeConfig.Value)
                    {
                        t += Time.deltaTime;
                        float normalizedTime = t / FadeInTimeConfig.Value;
                        _audioSource.volume = Mathf.Lerp(startVol, targetVol, normalizedTime);
                        vanillaMusicMultiplier = Mathf.Lerp(startVanilla, 0f, normalizedTime);
                        yield return null;
                    }

                    _audioSource.volume = targetVol;
                    vanillaMusicMultiplier = 0f;
                }
            }
            else
            {
                // The exit fade also starts from the current volume; with a fade-out time of 0 the
                // loop is skipped and the source stops at once.
                float t = 0f;
                float startVol = _audioSource.volume;
                float startVanilla = vanillaMusicMultiplier;

                while (t < FadeOutTimeConfig.Value)
                {
                    t += Time.deltaTime;
                    float normalizedTime = t / FadeOutTimeConfig.Value;
                    _audioSource.volume = Mathf.Lerp(startVol, 0f, normalizedTime);
                    vanillaMusicMultiplier = Mathf.Lerp(startVanilla, 1f, normalizedTime);
                    yield return null;
                }

                _audioSource.volume = 0f;
                _audioSource.Stop();
                vanillaMusicMultiplier = 1f;
            }

            // Clearing the handle lets the volume handlers and LoadSong set the base volume
            // directly again.
            _audioTransition = null;
        }

        // sign settings window
        private void OnGUI()
        {
            // A window whose sign is gone closes, so Alt+E can open one again.
            if (_activeTargetSign == null) _showConfigWindow = false;
            // Draws the sign window every GUI event while it is open.
            if (!_showConfigWindow || _activeTargetSign == null) return;

            InitStyles();

            // Scale and offsets are read every call, so config changes move the open window at
            // once.
            float scale = UIScaleConfig != null ? UIScaleConfig.Value : 1f;
            float offsetX = UIOffsetXConfig != null ? UIOffsetXConfig.Value : 0f;
            float offsetY = UIOffsetYConfig != null ? UIOffsetYConfig.Value : 0f;

            float windowWidth = 350f;
            float windowHeight = 280f;
            // The window is centred in scaled units before scaling: with a 1920-pixel-wide screen
            // and scale 2, x = (960 - 350) / 2 = 305, which GUI.matrix turns into 610 to 1310 on
            // screen, centred at 960.
            float windowX = (Screen.width / scale - windowWidth) / 2f + offsetX;
            float windowY = (Screen.height / scale - windowHeight) / 2f + offsetY;
            Rect windowRect = new Rect(windowX, windowY, windowWidth, windowHeight);

            // The matrix is put back after drawing so other OnGUI code is not scaled.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // 9999 is the GUI window id; DrawSignConfigWindow is called to lay out its contents.
            GUI.Window(9999, windowRect, DrawSignConfigWindow, "Torii Track - Sign Settings", _windowStyle);
            GUI.matrix = Matrix4x4.identity;
        }

        /// <summary>
        /// Edits the temporary radius and song fields and only writes them to the sign on Save.
        /// </summary>
        private void DrawSignConfigWindow(int windowID)
        {
            GUILayout.BeginVertical();
            GUILayout.Space(10f);

            // radius slider with text entry
            GUILayout.Label("Radius (m):", _headerStyle);
            GUILayout.BeginHorizontal();

            // When the slider moves it rewrites the text field with one decimal, for example 37.5.
            float sliderValue = GUILayout.HorizontalSlider(_uiRadiusTemp, 5f, 150f);
            if (!Mathf.Approximately(sliderValue, _uiRadiusTemp))
            {
                _uiRadiusTemp = sliderValue;
                _uiRadiusTextTemp = _uiRadiusTemp.ToString("F1");
            }

            string radiusText = GUILayout.TextField(_uiRadiusTextTemp, _textFieldStyle, GUILayout.Width(60f));
            if (radiusText != _uiRadiusTextTemp)
            {
                _uiRadiusTextTemp = radiusText;
                // Text that does not parse leaves the radius unchanged; parsed values are clamped,
                // so "200" saves as 150 even though the text still shows 200. Parsing follows the
                // current culture's number format.
                if (float.TryParse(_uiRadiusTextTemp, out float parsedRadius))
                {
                    _uiRadiusTemp = Mathf.Clamp(parsedRadius, 5f, 150f);
                }
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(10f);

            // song selection list
            GUILayout.Label("Assigned Song:", _headerStyle);
            _songScrollPos = GUILayout.BeginScrollView(_songScrollPos, _boxStyle, GUILayout.Height(100f));

            // The selected entry is drawn with a copy of the button style that has a gold text
            // colour.
            GUIStyle noneStyle = _buttonStyle;
            if (_uiSongIndexTemp == 0)
            {
                noneStyle = new GUIStyle(_buttonStyle);
                noneStyle.normal.textColor = new Color32(255, 220, 100, 255);
            }
            if (GUILayout.Button("None (Default)", noneStyle))
            {
                _uiSongIndexTemp = 0;
            }

            // Buttons follow songFilesList, so button i sets index i + 1, matching the offset used
            // when the window is opened.
            for (int i = 0; i < songFilesList.Count; i++)
            {
                string songName = songFilesList[i];
                GUIStyle songStyle = _buttonStyle;
                if (_uiSongIndexTemp == i + 1)
                {
                    songStyle = new GUIStyle(_buttonStyle);
                    songStyle.normal.textColor = new Color32(255, 220, 100, 255);
                }
                if (GUILayout.Button(songName, songStyle))
                {
                    _uiSongIndexTemp = i + 1;
                }
            }

            GUILayout.EndScrollView();
            GUILayout.Space(15f);

            // save / cancel
            GUILayout.BeginHorizontal();
            // Save writes both values through the sign's stored-radius and stored-song setters,
            // then closes the window; the next base check picks up the new radius and song.
            if (GUILayout.Button("Save", _buttonStyle))
            {
                _activeTargetSign.SetStoredRadius(_uiRadiusTemp);
                // Index 0 is saved as "None", which GetResolvedSong treats as using the global
                // song.
                string selectedSong = _uiSongIndexTemp == 0 ? "None" : songFilesList[_uiSongIndexTemp - 1];
                _activeTargetSign.SetStoredSong(selectedSong);
                _showConfigWindow = false;
            }
            // Cancel only closes the window; the temporary values are replaced the next time it
            // opens.
            if (GUILayout.Button("Cancel", _buttonStyle))
            {
                _showConfigWindow = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            // Lets the whole window act as a drag handle.
            GUI.DragWindow();
        }
    }

}

// Stand-in for the Unity engine's audio and its web requests for local files, which cannot be had
// here. There is no sound device: what plays is state that the host reads. A clip's length comes
// from its WAV header; .mp3 and .ogg files load with length 0.
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }

    public sealed class AudioClip : Object
    {
        public float length { get; }

        internal AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        public static float GetFloat(string key, float defaultValue) => Floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetFloat(string key, float value) => Floats[key] = value;
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public float spatialBlend;
        private bool _playing, _paused;
        private double _endsAt, _oneShotEndsAt;
        private AudioClip _oneShot;
        private float _oneShotScale;

        // A play that does not loop ends after the clip's length; a one-shot plays beside it.
        public bool isPlaying => _playing && (loop || Engine.now < _endsAt) || Engine.now < _oneShotEndsAt;

        public void Play()
        {
            _playing = true;
            _paused = false;
            _endsAt = Engine.now + (clip != null ? clip.length : 0f);
        }

        public void Stop() => _playing = _paused = false;

        public void Pause()
        {
            _paused = isPlaying;
            _playing = false;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            _oneShot = clip;
            _oneShotScale = volumeScale;
            _oneShotEndsAt = Engine.now + clip.length;
        }

        /// <summary>Host: "playing", "paused" or "stopped".</summary>
        public string State => _playing && (loop || Engine.now < _endsAt) ? "playing" : _paused ? "paused" : "stopped";

        /// <summary>Host: the one-shot that is heard now, or null.</summary>
        public AudioClip OneShotClip => Engine.now < _oneShotEndsAt ? _oneShot : null;

        /// <summary>Host: a one-shot is heard at the source's volume times its scale.</summary>
        public float OneShotVolume => volume * _oneShotScale;
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    /// <summary>Done once sent: the local file is read at once.</summary>
    public sealed class UnityWebRequestAsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string _uri;
        internal AudioClip clip;
        public Result result { get; private set; }

        public UnityWebRequest(string uri) => _uri = uri;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // "file:///" + an absolute path; on Linux the path keeps its leading slash.
            string path = _uri.Substring("file:///".Length);
            float length = 0f;
            if (!File.Exists(path)) result = Result.ConnectionError;
            else if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && !TryReadWavLength(File.ReadAllBytes(path), out length))
                result = Result.DataProcessingError;
            else
            {
                clip = new AudioClip(Path.GetFileName(path), length);
                result = Result.Success;
            }
            return new UnityWebRequestAsyncOperation();
        }

        private static bool TryReadWavLength(byte[] b, out float length)
        {
            length = 0f;
            int byteRate = 0;
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return false;
            for (int pos = 12; pos + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (size < 0) return false;
                if (id == "fmt " && size >= 16) byteRate = BitConverter.ToInt32(b, pos + 16);
                else if (id == "data" && byteRate > 0)
                {
                    length = (float)size / byteRate;
                    return true;
                }
                pos += 8 + size + (size & 1);
            }
            return false;
        }

        public void Dispose() { }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}

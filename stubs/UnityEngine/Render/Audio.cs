// Stand-in for Unity's audio (AudioSource, AudioClip, AudioMixerGroup, AnimationCurve): plays nothing, but keeps clips' samples and tracks play time.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Custom = 2 }

    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public enum AudioClipLoadType { DecompressOnLoad = 0 }

    public enum AudioDataLoadState { Loaded = 2 }

    // Held by sound settings and handed to AudioSource.SetCustomCurve; never evaluated here.
    public class AnimationCurve
    {
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip()
        {
        }

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // Samples live in memory from the start.
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;

        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        // Interleaved samples from frame offsetSamples; past the end reads as silence.
        public bool GetData(float[] data, int offsetSamples)
        {
            // Unity wraps a read that runs past the end back to the clip's start; this stub
            // zero-fills the rest instead and always returns true.
            int start = offsetSamples * channels;
            int n = Math.Clamp(_data.Length - start, 0, data.Length);
            Array.Copy(_data, start, data, 0, n);
            Array.Clear(data, n, data.Length - n);
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            // Samples that would land past the end are dropped here, while Unity wraps them around
            // to the clip's start.
            int start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Clamp(_data.Length - start, 0, data.Length));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private AnimationCurve _customRolloff;
        private float _startedAt;          // Time.unscaledTime at which time 0 played
        private bool _playing;

        public AudioClip clip { get; set; }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public float spatialBlend { get; set; }

        public AudioRolloffMode rolloffMode { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        private float Rate => Mathf.Max(0.01f, Mathf.Abs(pitch));

        // Playback position in seconds of the clip; back to 0 once a clip has played out.
        public float time
        {
            get
            {
                if (!_playing || clip == null) return 0f;
                float t = (Time.unscaledTime - _startedAt) * Rate;
                if (loop && clip.length > 0f) return t % clip.length;
                return t < clip.length ? t : 0f;
            }
            set => _startedAt = Time.unscaledTime - value / Rate;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _customRolloff = curve;

        public void Play()
        {
            if (!isActiveAndEnabled || clip == null) return;
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Empty: the clip and volumeScale are ignored, whereas Unity plays the clip once on this
        /// source.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

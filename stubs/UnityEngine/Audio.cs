// Stand-in for UnityEngine's audio (AudioClip, AudioSource): not the real engine, no sound. Clips
// hold their samples; a source records what it was asked to play.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds clip samples in memory and lets sources record their state; nothing is mixed or heard.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset)); return true; }
        public bool GetData(float[] data, int offset) { Array.Copy(_data, offset, data, 0, Math.Min(data.Length, _data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>The last clip started and its volume, so a run can show what would be heard.</summary>
        public string LastPlayed { get; private set; }
        public void Play() { isPlaying = clip != null; LastPlayed = clip?.name; }
        public float time { get; set; }
        /// <summary>
        /// Starts at once and ignores the delay, unlike Unity, which waits that many seconds.
        /// </summary>
        public void PlayDelayed(float delay) => Play();
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) LastPlayed = c.name; }
    }
}

/*
 * Plays named WAV clips embedded in the assembly as one-shot positioned sounds. The first request
 * for a name parses the resource's RIFF chunks, accepts only 16-bit PCM, converts the samples to
 * floats and caches the resulting AudioClip; later calls reuse it. Each call creates a child
 * GameObject with an AudioSource that is destroyed when playback should have ended. Any failure is
 * logged and returns null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MonsterLure
{
    internal static class SpellAudio
    {
        /// <summary>
        /// Cache keyed by clip name; failed loads are never added, so they are retried on every
        /// call.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        internal static AudioSource Play(GameObject owner, string name, Vector3 position, bool global = false,
            float volume = 1f, float delay = 0f, float offset = 0f)
        {
            try
            {
                if (!Clips.TryGetValue(name, out AudioClip clip))
                {
                    using var stream = typeof(SpellAudio).Assembly.GetManifestResourceStream("MonsterLure.Audio." + name + ".wav")
                        ?? throw new System.IO.InvalidDataException("Missing audio " + name);
                    using var reader = new System.IO.BinaryReader(stream);
                    if (new string(reader.ReadChars(4)) != "RIFF") throw new System.IO.InvalidDataException(name);
                    reader.ReadInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE") throw new System.IO.InvalidDataException(name);
                    ushort channels = 0; int rate = 0; byte[] pcm = null;
                    while (stream.Position + 8 <= stream.Length)
                    {
                        string id = new string(reader.ReadChars(4));
                        int size = reader.ReadInt32();
                        // Chunks are padded to an even length, so a 5-byte chunk advances 6 bytes.
                        // Negative sizes, or chunks that run past the end of the stream, abort the
                        // load.
                        long next = stream.Position + size + (size & 1);
                        if (size < 0 || next > stream.Length) throw new System.IO.InvalidDataException(name);
                        if (id == "fmt ")
                        {
                            if (reader.ReadUInt16() != 1) throw new System.IO.InvalidDataException("Expected PCM");
                            // Byte rate and block align are read and discarded to reach bits per
                            // sample.
                            channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadUInt16();
                            if (reader.ReadUInt16() != 16) throw new System.IO.InvalidDataException("Expected 16-bit audio");
                        }
                        else if (id == "data") pcm = reader.ReadBytes(size);
                        // Seeking to the computed end skips unknown chunks and any unread fmt
                        // extension.
                        stream.Position = next;
                    }
                    if (pcm == null || channels == 0 || rate <= 0) throw new System.IO.InvalidDataException(name);
                    float[] samples = new float[pcm.Length / 2];
                    for (int i = 0; i < samples.Length; i++)
                        samples[i] = unchecked((short)(pcm[i * 2] | pcm[i * 2 + 1] << 8)) / 32768f;
                    // Length is counted in frames: 88200 stereo samples at 44100 Hz make 44100
                    // frames, one second.
                    clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    Clips.Add(name, clip);
                }
                // An offset at or past the end leaves nothing to play.
                if (offset >= clip.length) return null;
                var source = new GameObject(name);
                source.transform.SetParent(owner.transform, false);
                source.transform.position = position;
                AudioSource player = source.AddComponent<AudioSource>();
                // Local sounds are mostly 3D with some 2D mixed in; global ones are fully 2D.
                player.spatialBlend = global ? 0f : 0.65f;
                float amount = Mathf.Clamp01(volume);
                // Spell sounds are scaled by the configured spell volume. Orb_Song is also scaled
                // by its own setting, which defaults to 0.4 when there is no plugin instance.
                if (name.StartsWith("Orb_", System.StringComparison.Ordinal) || name.StartsWith("Spider_Web_", System.StringComparison.Ordinal))
                {
                    amount *= MonsterLure.Instance?.SpellSoundVolume ?? 1f;
                    if (name == "Orb_Song") amount *= MonsterLure.Instance?.OrbActiveSoundVolume ?? .4f;
                }
                player.volume = amount;
                player.rolloffMode = AudioRolloffMode.Linear;
                player.minDistance = 8f;
                player.maxDistance = 40f;
                player.dopplerLevel = 0f;
                player.clip = clip;
                player.time = Mathf.Max(0f, offset);
                if (delay > 0f) player.PlayDelayed(delay); else player.Play();
                // Lifetime covers the delay, the rest of the clip and 0.1 s of slack: a delay of
                // 0.5, a 2 s clip and an offset of 0.5 give 2.1 s.
                Object.Destroy(source, Mathf.Max(0f, delay) + clip.length - Mathf.Max(0f, offset) + .1f);
                return player;
            }
            catch (System.Exception error)
            {
                MonsterLure.Logger.LogWarning("MonsterLure audio: " + error.Message);
                return null;
            }
        }
    }
}

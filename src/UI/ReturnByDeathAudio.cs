using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace LethalZero.UI
{
    /// <summary>
    /// The plug-in's own sounds, read at start from 16-bit PCM WAV files beside LethalZero.dll:
    /// Return by Death as the screen goes black and as it comes back, and the Witch's hand.
    /// A missing or unreadable file only loses that one sound.
    /// </summary>
    internal static class ReturnByDeathAudio
    {
        private static AudioClip death;
        private static AudioClip comeBack;
        private static AudioClip hand;

        private static GameObject speaker;
        /// <summary>Death and return never overlap: the return comes after the whole rewind.</summary>
        private static AudioSource cue;
        private static AudioSource handSource;

        internal static bool HasWitchHand => hand != null;

        internal static float WitchHandLength => hand != null ? hand.length : 0f;

        internal static void Load()
        {
            death = Read("rbd_death.wav");
            comeBack = Read("rbd_return.wav");
            hand = Read("witch_hand.wav");
        }

        internal static void StopAll()
        {
            if (cue != null) cue.Stop();
            if (handSource != null) handSource.Stop();
        }

        /// <summary>False when there is no hand sound to play.</summary>
        internal static bool PlayWitchHand()
        {
            if (hand == null) return false;
            Prepare();
            Play(handSource, hand);
            return true;
        }

        /// <summary>
        /// Where the hand's sound is while it plays, so the hand moves with what is heard even if
        /// the sound started late or stalled; otherwise the time the caller counted.
        /// </summary>
        internal static float WitchHandTime(float elapsed)
        {
            if (handSource != null && handSource.isPlaying && handSource.clip == hand) return handSource.time;
            return elapsed;
        }

        internal static void PlayDeath()
        {
            if (death == null) return;
            Prepare();
            Play(cue, death);
        }

        internal static void PlayReturn()
        {
            if (comeBack == null) return;
            Prepare();
            Play(cue, comeBack);
        }

        private static void Play(AudioSource source, AudioClip clip)
        {
            source.clip = clip;
            // The listener's volume is WorldAudio's dial, turned down while the screen is black;
            // these sounds skip it and play at the volume the player set instead.
            source.volume = WorldAudio.MasterVolume;
            source.Play();
        }

        /// <summary>The sources are made on first use, and again if something destroyed them.</summary>
        private static void Prepare()
        {
            if (speaker != null) return;
            speaker = new GameObject("LethalZero.ReturnByDeathAudio");
            UnityEngine.Object.DontDestroyOnLoad(speaker);
            cue = Source(speaker);
            handSource = Source(speaker);
        }

        private static AudioSource Source(GameObject host)
        {
            AudioSource source = host.AddComponent<AudioSource>();
            // Still heard while a time stop pauses the listener: the hand's sound is the stop.
            source.ignoreListenerPause = true;
            source.ignoreListenerVolume = true;
            return source;
        }

        private static AudioClip Read(string fileName)
        {
            string path = Path.Combine(Plugin.PluginDir ?? "", fileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"'{fileName}' is not next to LethalZero.dll; that sound will not play.");
                return null;
            }

            try
            {
                float[] samples = ReadWav(File.ReadAllBytes(path), out int channels, out int frequency);
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(fileName),
                    samples.Length / channels, channels, frequency, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read '{fileName}' ({e.Message}); that sound will not play.");
                return null;
            }
        }

        /// <summary>
        /// The samples of a 16-bit PCM WAV file, interleaved, as floats from -1 to 1. Chunks other
        /// than "fmt " and "data" are skipped.
        /// </summary>
        private static float[] ReadWav(byte[] data, out int channels, out int frequency)
        {
            channels = 0;
            frequency = 0;
            using BinaryReader r = new BinaryReader(new MemoryStream(data));
            if (Tag(r) != "RIFF") throw new InvalidDataException("not a RIFF file");
            r.ReadInt32();
            if (Tag(r) != "WAVE") throw new InvalidDataException("not a WAVE file");

            // Every chunk is an id, a little-endian length and the body, padded to an even length.
            while (r.BaseStream.Length - r.BaseStream.Position >= 8)
            {
                string id = Tag(r);
                long size = r.ReadUInt32();
                long body = r.BaseStream.Position;

                if (id == "fmt ")
                {
                    int format = r.ReadUInt16();
                    channels = r.ReadUInt16();
                    frequency = r.ReadInt32();
                    r.ReadInt32();  // bytes per second
                    r.ReadUInt16(); // block size
                    int bits = r.ReadUInt16();
                    if (format != 1 || bits != 16)
                        throw new InvalidDataException($"format {format} at {bits} bits (16-bit PCM is read)");
                    if (channels < 1 || frequency < 1) throw new InvalidDataException("no channels");
                }
                else if (id == "data")
                {
                    if (channels < 1) throw new InvalidDataException("data before format");
                    // A length past the end of the file (left by some writers) reads what is there.
                    long bytes = Math.Min(size, r.BaseStream.Length - body);
                    int count = (int)(bytes / 2 / channels) * channels;
                    if (count == 0) throw new InvalidDataException("no samples");
                    float[] samples = new float[count];
                    for (int i = 0; i < count; i++) samples[i] = r.ReadInt16() / 32768f;
                    return samples;
                }

                r.BaseStream.Position = body + size + (size & 1);
            }
            throw new InvalidDataException("no sound data");
        }

        /// <summary>A four-letter chunk id, read as bytes so no text decoding can take more.</summary>
        private static string Tag(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));
    }
}

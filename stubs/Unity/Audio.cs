// Stand-in for UnityEngine's audio (the engine can't be had here): clips holding samples, sources
// whose play position follows the simulated DSP clock, the listener's volume and pause, the low-pass filter.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class AudioSettings
    {
        /// <summary>
        /// This clock follows the simulated Time.real, whereas Unity counts the samples the audio
        /// device has processed.
        /// </summary>
        public static double dspTime => Time.real;
    }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int frequency { get; private set; } = 44100;
        public int channels { get; private set; } = 1;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > this.data.Length) return false;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> All = new List<AudioSource>();

        AudioClip clipField;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool ignoreListenerVolume;

        bool playing, paused, ignorePause;
        float position;     // while running, the position at anchorDsp
        double anchorDsp;
        bool running;
        bool seeked;

        public AudioSource() => All.Add(this);

        internal override void ResetCopy()
        {
            base.ResetCopy();
            All.Add(this);
        }

        // Giving a source another clip stops it, as the engine does.
        public AudioClip clip
        {
            get => clipField;
            set
            {
                if (ReferenceEquals(value, clipField)) return;
                Stop();
                clipField = value;
            }
        }

        public bool ignoreListenerPause { get => ignorePause; set { Resync(); ignorePause = value; Rerun(); } }

        public bool isPlaying { get { Resync(); return playing && !paused && clip != null; } }

        public float time
        {
            get { Resync(); return position; }
            set
            {
                Resync();
                float len = clip != null ? clip.length : 0f;
                position = Mathf.Clamp(value, 0f, len);
                seeked = true;
            }
        }

        public void Play()
        {
            Resync();
            if (playing && !seeked) position = 0f; // a restart, unless time was just set
            seeked = false;
            playing = true;
            paused = false;
            Rerun();
        }

        public void Stop()
        {
            Resync();
            playing = paused = seeked = false;
            position = 0f;
            Rerun();
        }

        // Brings the position up to the DSP clock; a clip that ran out stops (or wraps when looping).
        internal void Resync()
        {
            double now = AudioSettings.dspTime;
            if (running)
            {
                position += (float)((now - anchorDsp) * pitch);
                float len = clip != null ? clip.length : 0f;
                if (position >= len)
                {
                    if (loop && len > 0f) position %= len;
                    else { playing = running = false; position = 0f; }
                }
            }
            anchorDsp = now;
        }

        internal void Rerun() => running = playing && !paused && clip != null && !(AudioListener.pause && !ignorePause);
    }

    public class AudioListener : Behaviour
    {
        static bool paused;
        public static float volume { get; set; } = 1f;

        public static bool pause
        {
            get => paused;
            set
            {
                AudioSource.All.RemoveAll(s => s.destroyed);
                foreach (var s in AudioSource.All) s.Resync();
                paused = value;
                foreach (var s in AudioSource.All) s.Rerun();
            }
        }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }
}

// Stand-in for the Unity engine: audio, silent (not Unity itself; see README).
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>A sound clip: its size and rate only; the stand-in keeps no samples.</summary>
    public sealed class AudioClip : Object
    {
        private int samples;
        private int frequency;

        private AudioClip()
        {
        }

        /// <summary>Length in seconds (samples per channel / frequency).</summary>
        public float length
        {
            get { return frequency > 0 ? samples / (float)frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    /// <summary>Plays nothing; holds its settings and whether it would be playing.</summary>
    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private bool paused;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public int priority { get; set; } = 128;

        public bool ignoreListenerPause { get; set; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Playback position in seconds; it does not advance, as nothing is heard.</summary>
        public float time { get; set; }

        /// <summary>True from Play to Stop, false while paused.</summary>
        public bool isPlaying
        {
            get { return playing && !paused; }
        }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }

            playing = true;
            paused = false;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            time = 0f;
        }

        public void Pause()
        {
            paused = true;
        }

        public void UnPause()
        {
            paused = false;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }

    public static class AudioListener
    {
        /// <summary>Pauses every source that does not ignore the listener pause (nothing is heard anyway).</summary>
        public static bool pause { get; set; }
    }
}

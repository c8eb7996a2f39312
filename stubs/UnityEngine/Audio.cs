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

    /// <summary>
    /// Plays nothing; holds its settings, whether it would be playing and where in its clip.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private bool paused;
        private float position;
        private float positionTime;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public int priority { get; set; } = 128;

        public bool ignoreListenerPause { get; set; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>
        /// Playback position in seconds: it advances with the frames' unscaled time while the
        /// source plays, up to the clip's length, where the source stops or, looping, wraps.
        /// </summary>
        public float time
        {
            get
            {
                Advance();
                return position;
            }
            set
            {
                Advance();
                position = value;
            }
        }

        /// <summary>True from Play to Stop or the clip's end, false while paused.</summary>
        public bool isPlaying
        {
            get
            {
                Advance();
                return playing && !paused;
            }
        }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }

            Advance();
            playing = true;
            paused = false;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            position = 0f;
        }

        public void Pause()
        {
            Advance();
            paused = true;
        }

        public void UnPause()
        {
            Advance();
            paused = false;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        // Moves the position on by the unscaled time since the last look.
        private void Advance()
        {
            float now = Time.unscaledTime;
            if (playing && !paused && clip != null)
            {
                position += now - positionTime;
                float length = clip.length;
                if (position >= length)
                {
                    if (loop && length > 0f)
                    {
                        position %= length;
                    }
                    else
                    {
                        playing = false;
                        position = 0f;
                    }
                }
            }

            positionTime = now;
        }
    }

    public static class AudioListener
    {
        /// <summary>Pauses every source that does not ignore the listener pause (nothing is heard anyway).</summary>
        public static bool pause { get; set; }
    }
}

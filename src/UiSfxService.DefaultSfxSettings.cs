/*
 * Builds the default sound settings from one clip, a switch for random clips with its clip list,
 * and a volume, storing each argument in the matching property.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed partial class UiSfxService
    {
        public readonly partial struct DefaultSfxSettings
        {
            public DefaultSfxSettings(
                AudioClip clip,
                bool useRandomClips,
                IReadOnlyList<AudioClip> randomClips,
                float volume)
            {
                Clip = clip;
                UseRandomClips = useRandomClips;
                RandomClips = randomClips;
                Volume = volume;
            }
        }
    }
}

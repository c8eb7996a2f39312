/*
 * Defines the serializable settings record, grouped into game preferences, display, CRT effect and
 * sound sections. On the root, Normalize replaces missing sections with defaults and stamps the
 * current version. Each section then clamps or resets its own values, so a partially loaded object
 * becomes usable. Clone copies every section field by field, so edits to the copy never reach the
 * original, and a missing section becomes a fresh default.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class GameSettingsData
    {
        /// <summary>
        /// Normalize writes this into version whatever was loaded, so an older number is
        /// overwritten and no migration happens here.
        /// </summary>
        public const int CurrentVersion = 4;

        public int version = CurrentVersion;
        public GamePreferencesData game = new GamePreferencesData();
        public DisplaySettingsData video = new DisplaySettingsData();
        public CrtSettingsData crt = new CrtSettingsData();
        public SoundSettingsData sound = new SoundSettingsData();

        /// <summary>
        /// Null sections must be replaced before their Normalize calls, or those calls would throw
        /// on null.
        /// </summary>
        public void Normalize()
        {
            version = CurrentVersion;
            game ??= new GamePreferencesData();
            video ??= new DisplaySettingsData();
            crt ??= new CrtSettingsData();
            sound ??= new SoundSettingsData();

            game.Normalize();
            video.Normalize();
            crt.Normalize();
            sound.Normalize();
        }

        /// <summary>
        /// Clone does not normalize: values and the version number are copied exactly as they are.
        /// </summary>
        public GameSettingsData Clone()
        {
            return new GameSettingsData
            {
                version = version,
                game = game?.Clone() ?? new GamePreferencesData(),
                video = video?.Clone() ?? new DisplaySettingsData(),
                crt = crt?.Clone() ?? new CrtSettingsData(),
                sound = sound?.Clone() ?? new SoundSettingsData()
            };
        }
    }

    [Serializable]
    public sealed class GamePreferencesData
    {
        public GameLanguage language;
        public NumberNotation numberNotation;
        public CursorAppearance cursorAppearance;
        public bool keepBuildPartsSelected;
        public bool reduceMotion;
        public bool biosSeen;

        public void Normalize()
        {
            // The language is reset to English on every normalize, whatever was stored.
            language = GameLanguage.English;
            // Any value other than the two known notations, including an unknown number, falls
            // back to Standard.
            if (numberNotation != NumberNotation.Standard && numberNotation != NumberNotation.Scientific)
            {
                numberNotation = NumberNotation.Standard;
            }

            cursorAppearance = NormalizeCursorAppearance(cursorAppearance);
        }

        /// <summary>
        /// ClassicBlack and HighDefinition both become ClassicBlack. Every other value, including
        /// an unknown number, becomes Classic.
        /// </summary>
        public static CursorAppearance NormalizeCursorAppearance(CursorAppearance appearance)
        {
            return appearance == CursorAppearance.ClassicBlack || appearance == CursorAppearance.HighDefinition
                ? CursorAppearance.ClassicBlack
                : CursorAppearance.Classic;
        }

        public GamePreferencesData Clone()
        {
            return new GamePreferencesData
            {
                language = language,
                numberNotation = numberNotation,
                cursorAppearance = cursorAppearance,
                keepBuildPartsSelected = keepBuildPartsSelected,
                reduceMotion = reduceMotion,
                biosSeen = biosSeen
            };
        }
    }

    [Serializable]
    public sealed class DisplaySettingsData
    {
        public int width;
        public int height;
        public DisplayModeSetting displayMode;
        /// <summary>
        /// -1 is a special value that Normalize leaves untouched.
        /// </summary>
        public int targetFrameRate = -1;
        public bool vSync = true;

        public void Normalize()
        {
            // Negative sizes become 0, and 0 is kept as it is.
            width = Mathf.Max(0, width);
            height = Mathf.Max(0, height);
            // The check relies on the enum's numeric order from Windowed to Fullscreen, and any
            // value outside that range resets to Windowed.
            if (displayMode < DisplayModeSetting.Windowed || displayMode > DisplayModeSetting.Fullscreen)
            {
                displayMode = DisplayModeSetting.Windowed;
            }

            if (targetFrameRate != -1)
            {
                // Only -1 escapes the clamp. For example, 15 gives 30, 2000 gives 1000, and -5
                // gives 30.
                targetFrameRate = Mathf.Clamp(targetFrameRate, 30, 1000);
            }
        }

        public DisplaySettingsData Clone()
        {
            return new DisplaySettingsData
            {
                width = width,
                height = height,
                displayMode = displayMode,
                targetFrameRate = targetFrameRate,
                vSync = vSync
            };
        }
    }

    [Serializable]
    public sealed class CrtSettingsData
    {
        /// <summary>
        /// These percentages may go above 100, up to this cap.
        /// </summary>
        public const int MaximumPercent = 125;

        public int intensity = 100;
        public int scanlines = 100;
        public int curvature = 100;
        public bool flicker = true;

        public void Normalize()
        {
            // For example, 200 gives 125 and -10 gives 0. The flicker flag needs no normalizing.
            intensity = Mathf.Clamp(intensity, 0, MaximumPercent);
            scanlines = Mathf.Clamp(scanlines, 0, MaximumPercent);
            curvature = Mathf.Clamp(curvature, 0, MaximumPercent);
        }

        public CrtSettingsData Clone()
        {
            return new CrtSettingsData
            {
                intensity = intensity,
                scanlines = scanlines,
                curvature = curvature,
                flicker = flicker
            };
        }
    }

    [Serializable]
    public sealed class SoundSettingsData
    {
        /// <summary>
        /// Master volume defaults to half, and the other channels default to full.
        /// </summary>
        public int masterVolume = 50;
        public int musicVolume = 100;
        public int soundEffectsVolume = 100;
        public int ambianceVolume = 100;
        public bool muteInBackground = true;
        public int cdPlayerTrack;
        public bool cdPlayerRepeat = true;

        public void Normalize()
        {
            masterVolume = Mathf.Clamp(masterVolume, 0, 100);
            musicVolume = Mathf.Clamp(musicVolume, 0, 100);
            soundEffectsVolume = Mathf.Clamp(soundEffectsVolume, 0, 100);
            ambianceVolume = Mathf.Clamp(ambianceVolume, 0, 100);
            // The track only has a lower bound here: negative values become 0 and there is no
            // upper limit.
            cdPlayerTrack = Mathf.Max(0, cdPlayerTrack);
        }

        public SoundSettingsData Clone()
        {
            return new SoundSettingsData
            {
                masterVolume = masterVolume,
                musicVolume = musicVolume,
                soundEffectsVolume = soundEffectsVolume,
                ambianceVolume = ambianceVolume,
                muteInBackground = muteInBackground,
                cdPlayerTrack = cdPlayerTrack,
                cdPlayerRepeat = cdPlayerRepeat
            };
        }
    }
}

/*
 * Collects the sound requests raised during a frame. Build turns every clip name in a game
 * definition into an index into Names, per shell sound, loadout slot and enemy kind. Play then
 * queues clip indexes and merges repeats until Clear empties the queue. VolumeAt converts a
 * listener-relative offset into a permille volume to pass to Play.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class Shooter98GameSoundBoard
    {
        public const int Capacity = 16;
        public const float FullVolumeMetres = 4f;
        public const float SilentMetres = 40f;

        public readonly Shooter98GameSoundRequest[] Requests = new Shooter98GameSoundRequest[Capacity];
        public int Count;
        public string[] Names = new string[0];
        public int Total;
        public readonly int[] ShellClips = new int[18];
        public int[] WeaponFire = new int[0];
        public int[] EnemyFire = new int[0];
        public int[] EnemyPain = new int[0];
        public int[] EnemyDeath = new int[0];
        public int[] EnemyWake = new int[0];

        /// <summary>
        /// Interns each name once: a clip held by two slots is one entry.
        /// </summary>
        public void Build(Shooter98GameDefinition def)
        {
            List<string> names = new List<string>();
            Shooter98GameSoundTable shell = def.Sounds ?? new Shooter98GameSoundTable();
            // The loop covers all 18 shell slots, and a null or empty token becomes -1, which Play
            // ignores.
            for (int a = 0; a < ShellClips.Length; a++) ShellClips[a] = Intern(names, shell.Shell[a]);
            Shooter98GameWeaponSlot[] loadout = def.Loadout ?? new Shooter98GameWeaponSlot[0];
            WeaponFire = new int[loadout.Length];
            for (int a = 0; a < loadout.Length; a++)
                WeaponFire[a] = Intern(names, loadout[a]?.FireSound);
            Shooter98GameEnemyKind[] enemies = def.Enemies ?? new Shooter98GameEnemyKind[0];
            EnemyFire  = new int[enemies.Length];
            EnemyPain  = new int[enemies.Length];
            EnemyDeath = new int[enemies.Length];
            EnemyWake  = new int[enemies.Length];
            for (int a = 0; a < enemies.Length; a++)
            {
                EnemyFire[a]  = Intern(names, enemies[a]?.FireSound);
                EnemyPain[a]  = Intern(names, enemies[a]?.PainSound);
                EnemyDeath[a] = Intern(names, enemies[a]?.DeathSound);
                EnemyWake[a]  = Intern(names, enemies[a]?.WakeSound);
            }
            Names = names.ToArray();
        }

        public void Clear() { Count = 0; }

        /// <summary>Full-volume request for a shell sound; Shell[] decides the clip.</summary>
        public void Play(Shooter98GameSound id) { Play(ShellClips[(int)id], 1000); }

        /// <summary>Duplicate clips in one frame merge at the stronger volume.</summary>
        public void Play(int clip, int volumePermille)
        {
            // Build gives unset names a negative clip, so requests for them are ignored here, as
            // are silent ones.
            if (clip < 0 || volumePermille <= 0) return;
            for (int a = 0; a < Count; a++)
            {
                if (Requests[a].Clip != clip) continue;
                // Example: clip 3 queued at 400 and then at 900 leaves a single request at 900,
                // and Total counts it once.
                Requests[a].VolumePermille = Math.Max(Requests[a].VolumePermille, volumePermille);
                return;
            }
            if (Count >= Capacity) return;      // dropped when full, not an error
            Requests[Count].Clip = clip;
            Requests[Count].VolumePermille = Math.Min(1000, volumePermille);
            Count++;
            // Total keeps growing across Clear calls, because Clear resets only Count.
            Total++;
        }

        /// <summary>Linear falloff: full within 4m, silent beyond 40m, linear between.</summary>
        public static int VolumeAt(float dx, float dz)
        {
            float distance = (float)Math.Sqrt((double)(dx * dx + dz * dz));
            if (distance <= FullVolumeMetres) return 1000;
            if (distance >= SilentMetres) return 0;
            // Example: at 22 metres, 1000 * 18 / 36 gives 500.
            return (int)(1000f * (SilentMetres - distance) / (SilentMetres - FullVolumeMetres));
        }

        private static int Intern(List<string> names, string clip)
        {
            if (string.IsNullOrEmpty(clip)) return -1;
            // IndexOf matches exact strings, so names that differ only in case become separate
            // clips.
            int at = names.IndexOf(clip);
            if (at >= 0) return at;
            names.Add(clip);
            return names.Count - 1;
        }
    }
}

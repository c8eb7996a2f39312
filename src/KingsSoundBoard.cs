/*
 * Calls from the screen play a clip at once. AfterTick scans each tick's events, filtering world
 * events by distance to the view and personal news by owner. Each voice keeps the clock time its
 * clip ends and whether it is a world sound. Play uses the end times to choose a voice, and the
 * two pause switches use the world flag to decide which voices to hold or release. SetView must
 * track the camera for Heard to test the right area.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Turns the KINGS screen's steps and each tick's events into one-shots on the voice pool.
    /// World sounds are heard only near the view; the player's own news (a unit ready, a
    /// building done, an alarm) is heard anywhere. A voice is free once its clip has run out; with
    /// none free, the one closest to its end is cut off.
    /// </summary>
    internal sealed class KingsSoundBoard : IKingsSoundHook
    {
        /// <summary>The clip names, matched by KingsSoundVoices against the theme's clips; a clip's index is its Sfx value.</summary>
        public static readonly string[] ClipNames =
        {
            "kings_sfx_ui_click",
            "kings_sfx_menu_move",
            "kings_sfx_menu_confirm",
            "kings_sfx_menu_back",
            "kings_sfx_select",
            "kings_sfx_ack",
            "kings_sfx_error",
            "kings_sfx_error_gold",
            "kings_sfx_error_wood",
            "kings_sfx_error_housing",
            "kings_sfx_sword",
            "kings_sfx_bow",
            "kings_sfx_siege",
            "kings_sfx_tower",
            "kings_sfx_impact",
            "kings_sfx_death",
            "kings_sfx_collapse",
            "kings_sfx_build_placed",
            "kings_sfx_build_done",
            "kings_sfx_unit_ready",
            "kings_sfx_under_attack",
            "kings_sfx_upgrade",
            "kings_sfx_depleted",
            "kings_sfx_victory",
            "kings_sfx_defeat",
            "kings_sfx_draw",
        };

        /// <summary>
        /// The enum order must match ClipNames, since Play uses the value directly as the index
        /// into lengths.
        /// </summary>
        private enum Sfx
        {
            UiClick, MenuMove, MenuConfirm, MenuBack, Select, Ack, Error, ErrorGold, ErrorWood, ErrorHousing,
            Sword, Bow, Siege, Tower, Impact, Death, Collapse, BuildPlaced, BuildDone, UnitReady, UnderAttack,
            Upgrade, Depleted, Victory, Defeat, Draw
        }

        /// <summary>How far outside the view, in pixels, a world sound is still heard.</summary>
        private const int HearingMargin = 64;
        /// <summary>
        /// View height in pixels for the hearing box. Its width comes from KingsConsole.ViewWidth.
        /// </summary>
        private const int ViewHeight = 356;

        private readonly ISpaceRtsVoiceOutput voices;
        /// <summary>
        /// Clip lengths, indexed by Sfx value, in the same units as clock. A missing entry or a
        /// non-positive length makes that clip silent.
        /// </summary>
        private readonly float[] lengths;
        private readonly Func<float> clock;
        /// <summary>
        /// Clock time at which each voice's clip ends. A voice is free once this is at or before
        /// now.
        /// </summary>
        private readonly float[] voiceEnd;
        /// <summary>
        /// Marks voices started by world sounds, so SetWorldPaused holds only those.
        /// </summary>
        private readonly bool[] voiceWorld;
        private bool paused;
        private bool worldPaused;
        private int viewX;
        private int viewY;

        public KingsSoundBoard(ISpaceRtsVoiceOutput voices, float[] lengths, Func<float> clock)
        {
            this.voices = voices;
            this.lengths = lengths;
            this.clock = clock;
            voiceEnd = new float[voices.VoiceCount];
            voiceWorld = new bool[voices.VoiceCount];
        }

        /// <summary>
        /// The camera's top-left world pixel, where world sounds are heard. Both kingdoms share
        /// one set of clips, so the faction heard for changes nothing.
        /// </summary>
        public void SetView(KingsFaction faction, int cameraX, int cameraY)
        {
            viewX = cameraX;
            viewY = cameraY;
        }

        public void UiClick() { Play(Sfx.UiClick, false); }
        public void MenuMove() { Play(Sfx.MenuMove, false); }
        public void MenuConfirm() { Play(Sfx.MenuConfirm, false); }
        public void MenuBack() { Play(Sfx.MenuBack, false); }

        public void SelectionChanged(int count)
        {
            // Clearing the selection makes no sound.
            if (count > 0) Play(Sfx.Select, false);
        }

        /// <summary>
        /// Every accepted order gives the same acknowledgement, whatever its kind.
        /// </summary>
        public void OrderAcknowledged(SpaceRtsSimCommandKind kind) { Play(Sfx.Ack, false); }

        public void OrderRejected(KingsCommandResult result)
        {
            switch (result)
            {
                case KingsCommandResult.NotEnoughCrystals: Play(Sfx.ErrorGold, false); break;
                case KingsCommandResult.NotEnoughWood: Play(Sfx.ErrorWood, false); break;
                case KingsCommandResult.SupplyCapped: Play(Sfx.ErrorHousing, false); break;
                default: Play(Sfx.Error, false); break;
            }
        }

        public void AfterTick(KingsSim sim, int player)
        {
            // While either pause holds, this tick's events are skipped, and they are not played
            // later.
            if (paused || worldPaused) return;
            for (int i = 0; i < sim.EventCount; i++)
            {
                ref readonly KingsSimEvent ev = ref sim.Event(i);
                bool mine = ev.Player == player;
                switch (ev.Kind)
                {
                    case SpaceRtsSimEventKind.ShotFired:
                        if (Heard(in ev)) Play(WeaponOf(ev.Effect), true);
                        break;
                    case SpaceRtsSimEventKind.Impact:
                        // Plain hit sparks make no impact sound.
                        if (ev.Effect != KingsEffectKind.HitSpark && Heard(in ev)) Play(Sfx.Impact, true);
                        break;
                    case SpaceRtsSimEventKind.UnitDied:
                        if (Heard(in ev)) Play(Sfx.Death, true);
                        break;
                    case SpaceRtsSimEventKind.BuildingDestroyed:
                        if (Heard(in ev)) Play(Sfx.Collapse, true);
                        break;
                    case SpaceRtsSimEventKind.BuildingPlaced:
                        if (mine) Play(Sfx.BuildPlaced, true);
                        break;
                    case SpaceRtsSimEventKind.BuildingCompleted:
                        if (mine) Play(Sfx.BuildDone, true);
                        break;
                    case SpaceRtsSimEventKind.UnitTrained:
                        if (mine) Play(Sfx.UnitReady, true);
                        break;
                    case SpaceRtsSimEventKind.UnderAttack:
                        if (mine) Play(Sfx.UnderAttack, true);
                        break;
                    case SpaceRtsSimEventKind.UpgradeCompleted:
                        if (mine) Play(Sfx.Upgrade, true);
                        break;
                    case SpaceRtsSimEventKind.CrystalsDepleted:
                        if (mine) Play(Sfx.Depleted, true);
                        break;
                    case SpaceRtsSimEventKind.MatchOver:
                        // The match result is played as a screen sound, so the world pause does
                        // not hold it. A negative Winner means a draw.
                        Play(sim.Winner < 0 ? Sfx.Draw : sim.Winner == player ? Sfx.Victory : Sfx.Defeat, false);
                        break;
                }
            }
        }

        public void SetPaused(bool paused)
        {
            if (this.paused == paused) return;
            this.paused = paused;
            for (int v = 0; v < voiceEnd.Length; v++)
            {
                // On resume, a world voice stays held while the world pause is still on.
                if (paused) voices.Pause(v);
                else if (!worldPaused || !voiceWorld[v]) voices.UnPause(v);
            }
        }

        /// <summary>Holds the world's sounds, and lets the screen's own go on.</summary>
        public void SetWorldPaused(bool paused)
        {
            if (worldPaused == paused) return;
            worldPaused = paused;
            for (int v = 0; v < voiceEnd.Length; v++)
            {
                if (!voiceWorld[v]) continue;
                if (paused) voices.Pause(v);
                else if (!this.paused) voices.UnPause(v);
            }
        }

        public void StopAll()
        {
            for (int v = 0; v < voiceEnd.Length; v++)
            {
                voices.Stop(v);
                // Resetting the end time frees the voice for the next Play.
                voiceEnd[v] = 0f;
            }
        }

        /// <summary>
        /// Any effect not listed here, including the plain shot, plays the sword clip.
        /// </summary>
        private static Sfx WeaponOf(KingsEffectKind effect)
        {
            switch (effect)
            {
                case KingsEffectKind.ShotHeavy: return Sfx.Bow;
                case KingsEffectKind.ShotSiege: return Sfx.Siege;
                case KingsEffectKind.ShotTurret: return Sfx.Tower;
                default: return Sfx.Sword;
            }
        }

        /// <summary>Whether a world event lies in or near the view.</summary>
        private bool Heard(in KingsSimEvent ev)
        {
            // Event coordinates are fixed point, 256 per pixel. The test is inclusive at the low
            // edge and exclusive at the high edge. For example, viewX 100 accepts x from 36 up to
            // 100 + ViewWidth + 63.
            int x = ev.X >> 8, y = ev.Y >> 8;
            return x >= viewX - HearingMargin && x < viewX + KingsConsole.ViewWidth + HearingMargin
                && y >= viewY - HearingMargin && y < viewY + ViewHeight + HearingMargin;
        }

        private void Play(Sfx sfx, bool world)
        {
            int clip = (int)sfx;
            // A clip the theme did not supply has no length and stays silent.
            if (paused || clip >= lengths.Length || lengths[clip] <= 0f) return;
            float now = clock();
            int voice = 0;
            // The loop takes the first free voice. If none is free, it takes the one ending
            // soonest. For example, ends 5, 3 and 7 at now 2 give voice 1, whose clip is cut off.
            for (int v = 0; v < voiceEnd.Length; v++)
            {
                if (voiceEnd[v] <= now) { voice = v; break; }
                if (voiceEnd[v] < voiceEnd[voice]) voice = v;
            }
            // The voice counts as busy until the clip's full length has passed.
            voiceEnd[voice] = now + lengths[clip];
            voiceWorld[voice] = world;
            voices.Play(voice, clip, 1f, 1f);
        }
    }
}

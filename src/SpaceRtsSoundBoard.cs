using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Turns GLXY's menu steps, orders and tick events into cues on the voice pool. Voice 0 is
    /// kept for the interface; the world plays on the rest, ranged from the camera, and falls
    /// silent while the match sits behind an overlay.
    /// </summary>
    internal sealed class SpaceRtsSoundBoard : ISpaceRtsSoundHook
    {
        /// <summary>Clip file names, indexed by <see cref="SpaceRtsSoundCue"/>.</summary>
        public static readonly string[] ClipNames =
        {
            "glxy_sfx_fire_light_thalassin", "glxy_sfx_fire_skimmer_thalassin", "glxy_sfx_fire_heavy_thalassin",
            "glxy_sfx_fire_siege_thalassin", "glxy_sfx_fire_turret_thalassin",
            "glxy_sfx_fire_light_veiled", "glxy_sfx_fire_skimmer_veiled", "glxy_sfx_fire_heavy_veiled",
            "glxy_sfx_fire_siege_veiled", "glxy_sfx_fire_turret_veiled",
            "glxy_sfx_hit", "glxy_sfx_explosion_small", "glxy_sfx_explosion_large", "glxy_sfx_building_destroyed",
            "glxy_sfx_death_infantry_thalassin", "glxy_sfx_death_infantry_veiled",
            "glxy_sfx_construction_placed", "glxy_sfx_construction_complete_thalassin", "glxy_sfx_construction_complete_veiled",
            "glxy_sfx_unit_ready_thalassin", "glxy_sfx_unit_ready_veiled",
            "glxy_sfx_ack_thalassin", "glxy_sfx_ack_veiled", "glxy_sfx_select_thalassin", "glxy_sfx_select_veiled",
            "glxy_sfx_error_denied", "glxy_sfx_error_crystals", "glxy_sfx_error_supply",
            "glxy_sfx_under_attack", "glxy_sfx_upgrade_complete", "glxy_sfx_crystals_depleted",
            "glxy_sfx_menu_move", "glxy_sfx_menu_select", "glxy_sfx_menu_back",
            "glxy_sfx_stinger_victory", "glxy_sfx_stinger_defeat", "glxy_sfx_stinger_draw",
        };

        /// <summary>World sounds further than this from the view's centre, in pixels, are not heard.</summary>
        private const int HearingPx = 640;
        /// <summary>The same cue is not started again within this many seconds.</summary>
        private const float RepeatGap = 0.08f;

        private readonly ISpaceRtsVoiceOutput voices;
        private readonly float[] lengths;
        private readonly Func<float> clock;
        private readonly float[] voiceEnds;
        /// <summary>
        /// One entry per cue: the clock time it last started, shared by all voices.
        /// </summary>
        private readonly float[] cueLast = new float[(int)SpaceRtsSoundCue.Count];
        private SpaceRtsFaction faction;
        private int viewX, viewY;
        private bool paused, worldPaused;

        public SpaceRtsSoundBoard(ISpaceRtsVoiceOutput voices, float[] lengths, Func<float> clock)
        {
            this.voices = voices;
            this.lengths = lengths;
            this.clock = clock;
            voiceEnds = new float[voices.VoiceCount];
            // Negative infinity lets each cue's first start pass the repeat-gap check.
            for (int i = 0; i < cueLast.Length; i++) cueLast[i] = float.NegativeInfinity;
        }

        /// <summary>The listener's faction (for acknowledgements) and the camera's top-left, in world pixels.</summary>
        public void SetView(SpaceRtsFaction listener, int cameraX, int cameraY)
        {
            faction = listener;
            viewX = cameraX + SpaceRtsConsole.ViewWidth / 2;
            // Stored as the view's centre in pixels, the point World measures distance from.
            viewY = cameraY + 350 / 2;
        }

        public void UiClick() { Ui(SpaceRtsSoundCue.MenuSelect); }
        public void MenuMove() { Ui(SpaceRtsSoundCue.MenuMove); }
        public void MenuConfirm() { Ui(SpaceRtsSoundCue.MenuSelect); }
        public void MenuBack() { Ui(SpaceRtsSoundCue.MenuBack); }

        public void SelectionChanged(int count)
        {
            if (count > 0) Ui(Sided(SpaceRtsSoundCue.SelectThalassin, SpaceRtsSoundCue.SelectVeiled, faction));
        }

        public void OrderAcknowledged(SpaceRtsSimCommandKind kind)
        {
            Ui(Sided(SpaceRtsSoundCue.AckThalassin, SpaceRtsSoundCue.AckVeiled, faction));
        }

        public void OrderRejected(SpaceRtsCommandResult result)
        {
            Ui(Refusal(result));
        }

        public void AfterTick(SpaceRtsSim sim, int player)
        {
            // Events from ticks run while paused are dropped, not kept for later.
            if (paused || worldPaused) return;
            for (int i = 0; i < sim.EventCount; i++)
            {
                ref readonly SpaceRtsSimEvent e = ref sim.Event(i);
                bool own = e.Player == player;
                // A player index out of range, such as a draw's negative winner, takes the
                // listener's faction.
                SpaceRtsFaction side = e.Player >= 0 && e.Player < SpaceRtsSim.Players ? sim.Player(e.Player).Faction : faction;
                switch (e.Kind)
                {
                    case SpaceRtsSimEventKind.ShotFired:
                        World(Fire(e, side), e.X, e.Y);
                        break;
                    case SpaceRtsSimEventKind.Impact:
                        World(e.Effect == SpaceRtsEffectKind.ExplosionSmall ? SpaceRtsSoundCue.ExplosionSmall : SpaceRtsSoundCue.Hit, e.X, e.Y);
                        break;
                    case SpaceRtsSimEventKind.UnitDied:
                        // Only these three kinds get a death cry; every other unit plays the large
                        // explosion.
                        bool infantry = e.Unit == SpaceRtsUnitKind.Worker || e.Unit == SpaceRtsUnitKind.Trooper || e.Unit == SpaceRtsUnitKind.Heavy;
                        World(infantry ? Sided(SpaceRtsSoundCue.DeathInfantryThalassin, SpaceRtsSoundCue.DeathInfantryVeiled, side)
                            : SpaceRtsSoundCue.ExplosionLarge, e.X, e.Y);
                        break;
                    case SpaceRtsSimEventKind.BuildingDestroyed:
                        World(SpaceRtsSoundCue.BuildingDestroyed, e.X, e.Y);
                        break;
                    case SpaceRtsSimEventKind.BuildingPlaced:
                        if (own) Alert(SpaceRtsSoundCue.ConstructionPlaced);
                        break;
                    case SpaceRtsSimEventKind.BuildingCompleted:
                        if (own) Alert(Sided(SpaceRtsSoundCue.ConstructionCompleteThalassin, SpaceRtsSoundCue.ConstructionCompleteVeiled, side));
                        break;
                    case SpaceRtsSimEventKind.UnitTrained:
                        if (own) Alert(Sided(SpaceRtsSoundCue.UnitReadyThalassin, SpaceRtsSoundCue.UnitReadyVeiled, side));
                        break;
                    case SpaceRtsSimEventKind.UnderAttack:
                        if (own) Alert(SpaceRtsSoundCue.UnderAttack);
                        break;
                    case SpaceRtsSimEventKind.UpgradeCompleted:
                        if (own) Alert(SpaceRtsSoundCue.UpgradeComplete);
                        break;
                    case SpaceRtsSimEventKind.CrystalsDepleted:
                        if (own) Alert(SpaceRtsSoundCue.CrystalsDepleted);
                        break;
                    case SpaceRtsSimEventKind.CommandFailed:
                        if (own) Alert(Refusal((SpaceRtsCommandResult)e.Value));
                        break;
                    case SpaceRtsSimEventKind.MatchOver:
                        // The event's player is the winner, or below zero for a draw.
                        Alert(e.Player < 0 ? SpaceRtsSoundCue.StingerDraw
                            : own ? SpaceRtsSoundCue.StingerVictory : SpaceRtsSoundCue.StingerDefeat);
                        break;
                }
            }
        }

        public void SetPaused(bool paused)
        {
            // Repeated calls with the same state send nothing to the voices.
            if (this.paused == paused) return;
            this.paused = paused;
            for (int v = 0; v < voiceEnds.Length; v++)
            {
                if (paused) voices.Pause(v);
                else voices.UnPause(v);
            }
        }

        public void SetWorldPaused(bool paused)
        {
            if (worldPaused == paused) return;
            worldPaused = paused;
            // Starts at 1: voice 0 keeps playing, so menu sounds still work behind the overlay.
            for (int v = 1; v < voiceEnds.Length; v++)
            {
                if (paused) voices.Pause(v);
                else voices.UnPause(v);
            }
        }

        public void StopAll()
        {
            for (int v = 0; v < voiceEnds.Length; v++)
            {
                voices.Stop(v);
                // A zero end time lets FreeVoice take the voice again once the clock is at or past
                // zero.
                voiceEnds[v] = 0f;
            }
        }

        private static SpaceRtsSoundCue Sided(SpaceRtsSoundCue thalassin, SpaceRtsSoundCue veiled, SpaceRtsFaction f)
        {
            return f == SpaceRtsFaction.Thalassin ? thalassin : veiled;
        }

        private static SpaceRtsSoundCue Refusal(SpaceRtsCommandResult result)
        {
            switch (result)
            {
                case SpaceRtsCommandResult.NotEnoughCrystals: return SpaceRtsSoundCue.ErrorCrystals;
                case SpaceRtsCommandResult.SupplyCapped: return SpaceRtsSoundCue.ErrorSupply;
                default: return SpaceRtsSoundCue.ErrorDenied;
            }
        }

        // Light, skimmer, heavy, siege and turret shots, by the shot and the firing unit.
        private static SpaceRtsSoundCue Fire(in SpaceRtsSimEvent e, SpaceRtsFaction side)
        {
            // Order matters: turret and siege effects beat the unit check, and a skimmer beats the
            // heavy effect, so a skimmer firing a heavy shot uses the skimmer sound.
            int weapon = e.Effect == SpaceRtsEffectKind.ShotTurret ? 4
                : e.Effect == SpaceRtsEffectKind.ShotSiege ? 3
                : e.Unit == SpaceRtsUnitKind.Skimmer ? 1
                : e.Effect == SpaceRtsEffectKind.ShotHeavy ? 2 : 0;
            // Relies on the cue order: five Thalassin fire cues, then five Veiled. A Veiled
            // skimmer gives 5 + 1 = 6, the Veiled skimmer clip.
            return (SpaceRtsSoundCue)((side == SpaceRtsFaction.Thalassin ? 0 : 5) + weapon);
        }

        private void Ui(SpaceRtsSoundCue cue)
        {
            Start(0, cue);
        }

        private void Alert(SpaceRtsSoundCue cue)
        {
            // Alerts skip the range check and take a world voice, never voice 0.
            Start(FreeVoice(), cue);
        }

        // Positions are in sim units, 256 to the pixel.
        private void World(SpaceRtsSoundCue cue, int x, int y)
        {
            // The shift turns sim units into pixels, and squaring in long keeps large distances
            // from overflowing int. At exactly 640 px, 409600 is not greater than 409600, so the
            // sound is still heard.
            int dx = (x >> 8) - viewX, dy = (y >> 8) - viewY;
            if (dx * (long)dx + dy * (long)dy > HearingPx * (long)HearingPx) return;
            Start(FreeVoice(), cue);
        }

        // The first idle world voice, else the one nearest its end.
        private int FreeVoice()
        {
            float now = clock();
            // With a single voice the loop never runs and 1 comes back, which Start then rejects.
            int best = 1;
            for (int v = 1; v < voiceEnds.Length; v++)
            {
                // An idle voice wins at once; otherwise the earliest-ending one is cut off.
                if (voiceEnds[v] <= now) return v;
                if (voiceEnds[v] < voiceEnds[best]) best = v;
            }
            return best;
        }

        private void Start(int voice, SpaceRtsSoundCue cue)
        {
            int id = (int)cue;
            float now = clock();
            // Out-of-range voices are ignored, so a pool with no world voices just skips world and
            // alert cues. A cue blocked by the gap keeps its old time.
            if (voice >= voiceEnds.Length || now - cueLast[id] < RepeatGap) return;
            cueLast[id] = now;
            // A cue with no length entry ends now, so its voice counts as free straight away.
            voiceEnds[voice] = now + (id < lengths.Length ? lengths[id] : 0f);
            voices.Play(voice, id, 0.9f, 1f);
        }
    }
}

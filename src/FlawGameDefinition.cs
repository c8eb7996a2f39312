/*
 * Adapts the Flaw game data to the Shooter98 engine's game definition, exposing palette, skin,
 * loadout, enemies, levels, difficulties, sounds and view tuning through overridden properties.
 * Load must run first: it builds the palette-dependent views and tables and turns each
 * FlawLevelDef into an engine level whose grid building and world population are deferred lambdas.
 * When a level's world is populated, PopulateWorld adds movers, switches and triggers to the sim
 * and records that sim and level index. MessageKey later reads those records on each sim event to
 * feed weapon effects and to apply the level's goal flag once. The title, backdrop, HUD and world
 * draw calls delegate to the Flaw views built in Load.
 */
namespace InternetCafeIdle
{
    public sealed class FlawGameDefinition : Shooter98GameDefinition
    {
        public const string Prefix = "flaw";
        public override string Id { get { return Prefix; } }
        public override string PrizeKey { get { return "Flaw"; } }
        public override string StringsPrefix { get { return Prefix; } }
        public override bool HasShellText { get { return true; } }
        public override string WeaponPickupKey { get { return "flaw.msg.weapon"; } }

        public const string MsgKey = "flaw.msg.key";
        public const string MsgLocked = "flaw.msg.locked";
        public override int MinWidth { get { return 320; } }
        public override int SwitchCutPoseTicks { get { return 4; } }

        public override Shooter98Palette Palette { get { return pal.Palette; } }
        public override Shooter98GameSkin Skin { get { return skin; } }
        public override Shooter98GameWeaponSlot[] Loadout { get { return loadout; } }
        public override Shooter98GameEnemyKind[] Enemies { get { return enemies; } }
        public override Shooter98GameLevel[] Levels { get { return levels; } }
        public override Shooter98GameDifficulty[] Difficulties { get { return difficulties; } }
        public override Shooter98GameSoundTable Sounds { get { return sounds; } }
        public override string KeyPickupKey { get { return MsgKey; } }
        public override string LockedKey { get { return MsgLocked; } }
        public override string ControlsHudKey { get { return "flaw.controls.hud"; } }
        public override string ControlsUseKey { get { return "flaw.controls.use"; } }
        public override string TargetSightKey { get { return "flaw.msg.flaw_seen"; } }
        public override string TargetDeathKey { get { return "flaw.msg.flaw_dead"; } }
        /// <summary>
        /// Rebuilt on every read from the width stored by Load, so it reflects the last frame width
        /// passed to Load.
        /// </summary>
        public override Shooter98GameHudLayout HudLayout { get { return FlawHud.Layout(width); } }

        public const float PlayerRadius = 0.4f;
        public const float PlayerHeight = 1.8f;
        public const float PlayerEye = 1.5f;
        public const float PlayerSpeed = 6.5f;
        public const float PlayerRunSpeed = 9f;
        public const int PlayerFlags = 55;

        private FlawPalette pal;
        private FlawTextures tex;
        private FlawHud hud;
        private FlawWeaponView weapons;
        private FlawEnemyView enemyView;
        private Shooter98GameSkin skin;
        private Shooter98GameWeaponSlot[] loadout;
        private Shooter98GameEnemyKind[] enemies;
        private Shooter98GameLevel[] levels;
        private Shooter98GameDifficulty[] difficulties;
        private readonly Shooter98GameSoundTable sounds = new Shooter98GameSoundTable();
        private int width;

        /// <summary>
        /// Indexed by difficulty Skill (0 to 2), giving easy 1500, normal 1000 and hard 750
        /// permille pickup amounts.
        /// </summary>
        public static readonly int[] PickupPermilleBySkill = { 1500, 1000, 750 };

        /// <summary>
        /// Order matters: tex, hud and the views all take the palette, so pal is created first, and
        /// ShellLevel captures tex for BuildGrid. ConfigureRenderer, HudLayout and the draw calls
        /// rely on fields set here.
        /// </summary>
        public override void Load(int frameWidth)
        {
            width = frameWidth;
            pal = FlawPalette.Create();
            tex = new FlawTextures(pal);
            hud = new FlawHud(pal);
            hud.Load(frameWidth);
            weapons = new FlawWeaponView(pal);
            enemyView = new FlawEnemyView(pal);
            skin = FlawTitle.Skin(pal);
            loadout = FlawWeaponTable.Loadout();
            enemies = FlawEnemyTable.GameKinds();

            // Each level keeps its index so PopulateWorld can later find its FlawLevelDef again
            // for ApplyGoalFlag.
            levels = new Shooter98GameLevel[FlawLevels.All.Length];
            for (int i = 0; i < levels.Length; i++) levels[i] = ShellLevel(FlawLevels.All[i], i);

            // SkillBit values 1, 2 and 4 are single bits, so a spawn's Skills mask picks the
            // difficulties that place it; a mask of 7 covers all three.
            difficulties = new[]
            {
                Difficulty("easy", 0, 1), Difficulty("normal", 1, 2), Difficulty("hard", 2, 4),
            };

            sounds
                .Set(Shooter98GameSound.MenuMove, "flaw_menu_move_v2").Set(Shooter98GameSound.MenuSelect, "flaw_menu_select_v2")
                .Set(Shooter98GameSound.MenuBack, "flaw_menu_back_v2").Set(Shooter98GameSound.Pause, "flaw_pause")
                .Set(Shooter98GameSound.Unpause, "flaw_unpause").Set(Shooter98GameSound.PlayerHurt, "flaw_player_hurt")
                .Set(Shooter98GameSound.PlayerDeath, "flaw_player_death").Set(Shooter98GameSound.Pickup, "flaw_pickup")
                .Set(Shooter98GameSound.WeaponPickup, "flaw_weapon_pickup").Set(Shooter98GameSound.WeaponSwitch, "flaw_weapon_switch")
                .Set(Shooter98GameSound.NoAmmo, "flaw_no_ammo").Set(Shooter98GameSound.Door, "flaw_door")
                .Set(Shooter98GameSound.Switch, "flaw_switch").Set(Shooter98GameSound.Explode, "flaw_explode")
                .Set(Shooter98GameSound.LevelEnd, "flaw_level_end").Set(Shooter98GameSound.Shareware, "flaw_shareware")
                .Set(Shooter98GameSound.Locked, "flaw_locked").Set(Shooter98GameSound.Step, "flaw_step");
        }

        /// <summary>
        /// PickupPermilleBySkill has three entries, so skill must be 0, 1 or 2. The name and
        /// description keys share the id, e.g. "normal" gives flaw.difficulty.normal and
        /// flaw.difficulty.normal_note.
        /// </summary>
        private static Shooter98GameDifficulty Difficulty(string id, int skill, int bit)
        {
            return new Shooter98GameDifficulty
            {
                NameKey = "flaw.difficulty." + id, DescriptionKey = "flaw.difficulty." + id + "_note",
                Skill = skill, SkillBit = bit, PlayerHealth = 100,
                PickupPermille = PickupPermilleBySkill[skill], StartAmmoPermille = 1000,
            };
        }

        /// <summary>
        /// Converts grid columns and rows into world X and Z through def.X and def.Z. Enemy ids are
        /// looked up in FlawEnemyTable.Rows to get the engine kind id.
        /// </summary>
        private Shooter98GameLevel ShellLevel(FlawLevelDef def, int index)
        {
            var spawns = new Shooter98GameSpawn[def.Spawns.Length];
            for (int i = 0; i < spawns.Length; i++)
            {
                FlawSpawn s = def.Spawns[i];
                spawns[i] = new Shooter98GameSpawn
                {
                    Enemy = FlawEnemyTable.Rows[s.EnemyId].Id,
                    X = def.X(s.Col), Z = def.Z(s.Row), YawDeg = s.YawDeg,
                    Skills = s.Mask, Ambush = s.Ambush,
                };
            }

            var pickups = new Shooter98GamePickupSpawn[def.Pickups.Length];
            for (int i = 0; i < pickups.Length; i++)
            {
                FlawPickupSpec p = def.Pickups[i];
                // Skills is fixed at 7, all three skill bits, so every pickup appears on every
                // difficulty; only its amount varies by PickupPermille.
                pickups[i] = new Shooter98GamePickupSpawn { Kind = p.Kind, Amount = p.Amount, Arg = p.Arg, X = def.X(p.Col), Z = def.Z(p.Row), Skills = 7 };
            }

            // BuildGrid and Populate are closures over def and index and run only when the engine
            // builds this level, not during Load.
            return new Shooter98GameLevel
            {
                Id = def.Id,
                BuildGrid = () => def.BuildLevel(tex.All),
                StartX = def.StartX, StartZ = def.StartZ, StartYawDeg = def.StartYawDeg,
                Spawns = spawns, Pickups = pickups,
                Populate = (w) => PopulateWorld(w, def, index),
                Objectives = def.ShellObjectives(), Things = def.Things,
            };
        }

        /// <summary>
        /// Sets the state MessageKey depends on: the current sim, the level index, and a reset
        /// goalApplied so the goal flag can be applied once more for this level. Fx is cleared so
        /// effects from a previous world do not carry over.
        /// </summary>
        private void PopulateWorld(Shooter98GameWorld w, FlawLevelDef def, int index)
        {
            Shooter98Sim sim = w.Sim;
            worldSim = sim;
            worldLevel = index;
            goalApplied = false;
            weapons.Fx.Clear();
            for (int i = 0; i < def.Movers.Length; i++)
            {
                FlawMoverSpec m = def.Movers[i];
                // The first corner pairs Col0 with Cz(Row1) and the second pairs Col1 with
                // Cz(Row0); triggers below use the same pairing.
                Shooter98Mover mv = sim.AddMover(m.Kind == FlawMoverKind.Door ? Shooter98MoverKind.Door : Shooter98MoverKind.Lift,
                    m.Col0, def.Cz(m.Row1), m.Col1, def.Cz(m.Row0), m.Low, m.High, m.Home, m.Tag);
                mv.Speed = m.Speed; mv.WaitTicks = m.WaitTicks; mv.AutoReturn = m.AutoReturn; mv.KeyMask = m.KeyMask; mv.UseActivated = m.UseActivated;
            }

            for (int i = 0; i < def.Switches.Length; i++)
            {
                FlawSwitchSpec s = def.Switches[i];
                // Only the first action is given; the second is left as the default action.
                // Triggers follow the same pattern.
                Shooter98Switch sw = sim.AddSwitch(s.Col, def.Cz(s.Row), new Shooter98Action(s.Action, s.Arg), default(Shooter98Action));
                sw.Once = s.Once;
            }

            for (int i = 0; i < def.Triggers.Length; i++)
            {
                FlawTriggerSpec t = def.Triggers[i];
                Shooter98Trigger tr = sim.AddTrigger(t.Col0, def.Cz(t.Row1), t.Col1, def.Cz(t.Row0), new Shooter98Action(t.Action, t.Arg), default(Shooter98Action));
                tr.Once = t.Once;
            }

            // Set before Level.Build so the exit rule is in place when the level is built.
            // ClearDirty runs last so the setup done here does not count as changes.
            sim.ExitRequiresFlags = def.ExitRequiresFlags;
            w.Level.Build();
            sim.ClearDirty();
        }

        /// <summary>
        /// Written by PopulateWorld and read by MessageKey. worldSim stays null until a level has
        /// been populated.
        /// </summary>
        private Shooter98Sim worldSim;
        private int worldLevel;
        private bool goalApplied;

        private const int CoverScale = 5;

        public override void ConfigureRenderer(Shooter98Renderer r)
        {
            r.Sky = tex.Sky;
            r.SkyTop = 0;
            r.SkyTexelsPer360 = 512;
            r.Background = pal.Pu(7);
            // Renderer settings come from the first level definition, whichever level is later
            // played.
            FlawLevels.All[0].ConfigureRenderer(r);
        }

        public override Shooter98SimConfig SimConfig()
        {
            return new Shooter98SimConfig
            {
                StepHeight = 0.6f, WeaponSwitchTicks = 19,
                MoveAccelTicks = 6, MoveStopTicks = 11, TurnRampTicks = 5,
            };
        }

        public override void SetupSim(Shooter98Sim sim, Shooter98GameDifficulty d)
        {
            FlawWeaponTable.Fill(sim);
            FlawBrains.Setup(sim, d.Skill);
        }

        public override Shooter98Actor SpawnPlayer(Shooter98Sim sim, Shooter98GameLevel level, Shooter98GameDifficulty d)
        {
            // Yaw is converted from degrees to radians (pi/180); e.g. a start yaw of 90 gives
            // about 1.5708.
            Shooter98Actor p = sim.SpawnActor(level.StartX, level.StartZ, level.StartYawDeg * 0.017453292f, PlayerRadius, PlayerHeight, PlayerFlags);
            p.Team = 1; p.EyeHeight = PlayerEye; p.Speed = PlayerSpeed; p.RunSpeed = PlayerRunSpeed;
            return p;
        }

        /// <summary>
        /// Used as a per-event hook rather than for text: it always returns null. Each event goes
        /// to the weapon effects with the current tick. The first event seen with goal bit 2 set
        /// triggers the level's ApplyGoalFlag, and goalApplied keeps that to once per populated
        /// level.
        /// </summary>
        public override string MessageKey(in Shooter98SimEvent e)
        {
            Shooter98Sim sim = worldSim;
            // Events arriving before any level was populated are ignored.
            if (sim == null) return null;
            weapons.Fx.OnEvent(in e, sim.Tick);
            if (!goalApplied && (sim.GoalFlags & 2) != 0)
            {
                goalApplied = true;
                FlawLevels.All[worldLevel].ApplyGoalFlag(sim, 1, -1);
            }
            return null;
        }

        // --- title: the cover art drawn beside the menu column ---

        public override void DrawTitle(Shooter98Raster raster, int tick)
        {
            Shooter98TitleCover cover = pal.Cover;
            int x, w, e;
            // Beside places the cover next to the menu column for this raster width, and x is its
            // left edge. The cover is centred in a 240-row field: a cover 200 rows high at scale 5
            // starts at y = 20.
            Shooter98TitleCover.Beside(raster.Width, cover.Width(CoverScale), false, out x, out w, out e);
            cover.DrawOnField(raster, x, (240 - cover.Height(CoverScale)) / 2, CoverScale);
        }

        public override Shooter98GameTitleLayout TitleLayout(int frameWidth)
        {
            int x, w, cw;
            // The out arguments are in a different order from DrawTitle: the first value (the
            // cover's x there) goes into cw, and the second and third become the menu column's x
            // and width.
            Shooter98TitleCover.Beside(frameWidth, pal.Cover.Width(CoverScale), false, out cw, out x, out w);
            return new Shooter98GameTitleLayout { Words = Shooter98GameTitleWords.Column, ColumnX = x, ColumnW = w };
        }

        public override void DrawBackdrop(Shooter98Raster raster, int tick)
        {
            // Fills the full width and the 240 rows the cover is centred in with the cover's field
            // colour.
            raster.FillRect(0, 0, raster.Width, 240, pal.Cover.Field);
        }

        public override void DrawHud(Shooter98Raster raster, in Shooter98GameHudState s)
        {
            hud.DrawHud(raster, in s);
        }

        public override void DrawWorld(Shooter98GameFrame f)
        {
            // Drawn in layers: pickups, then actors and projectiles, then effects, with the view
            // weapon last so it overlays everything in the world.
            weapons.DrawPickups(f);
            enemyView.DrawActors(f.Renderer, f.World.Sim, f.World.Level);
            enemyView.DrawProjectiles(f.Renderer, f.World.Sim, f.World.Level, f.PoseTick);
            weapons.DrawEffects(f);
            weapons.DrawViewWeapon(f);
        }

        /// <summary>
        /// Head bob, step sound and landing and death camera tuning, created once per definition
        /// instance.
        /// </summary>
        public override Shooter98GameViewTable View { get; } = new Shooter98GameViewTable
        {
            BobHeight = 0.07f, StepLength = 2.8f, StepVolume = 600,
            StepUpRate = 0.12f,
            LandDip = 0.16f, LandRecover = 0.02f, DeathDrop = 0.05f, DeathEye = 0.25f,
        };
    }
}

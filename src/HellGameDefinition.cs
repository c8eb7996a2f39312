/*
 * Sets up a one-level Shooter98 game: Load builds the palette, textures, level data, HUD, weapon
 * view, enemy models, tables and sounds, so it must run before any other member is used. BoreLevel
 * turns the level definition's grid cells into world-space spawns and pickups, and PopulateWorld
 * resets the per-level state each time a world is filled. MessageKey is used as a per-event hook:
 * it runs the level actions for newly raised goal flags and passes the event to the weapon
 * effects. DrawWorld steps the level flicker once per simulated tick, then draws pickups, enemies,
 * effects and the held weapon.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// Hell - a self-contained Shooter98 game: one level and three
    /// difficulties, drawn with its own palette, HUD, weapons and models.
    /// </summary>
    public sealed class HellGameDefinition : Shooter98GameDefinition
    {
        public const string Prefix = "hell";

        public const string MsgKey = "hell.msg.key";
        public const string MsgLocked = "hell.msg.locked";
        public const string LevelId = "bore";

        /// <summary>
        /// Used by both DrawTitle and TitleLayout, so the cover width given to
        /// Shooter98TitleCover.Beside matches the scale the cover is drawn at.
        /// </summary>
        const int CoverScale = 3;

        public override string Id => Prefix;
        public override string PrizeKey => "Hell";
        public override string StringsPrefix => Prefix;
        public override bool HasShellText => true;
        public override string WeaponPickupKey => "hell.msg.weapon";
        public override int MinWidth => HellHud.MinWidth;
        public override int SwitchCutPoseTicks => 4;

        /// <summary>
        /// pal is null until Load has run, so the palette is unavailable before then.
        /// </summary>
        public override Shooter98Palette Palette => pal.Palette;
        HellPalette pal;
        HellTextures textures;
        HellLevelDef levelDef;
        HellHud hud;
        HellWeaponView weapons;
        HellEnemyModels models;
        HellFlicker flicker;

        public override Shooter98GameSkin Skin => skin;
        Shooter98GameSkin skin;

        public override Shooter98GameWeaponSlot[] Loadout => loadout;
        Shooter98GameWeaponSlot[] loadout;
        public override Shooter98GameEnemyKind[] Enemies => enemies;
        Shooter98GameEnemyKind[] enemies;
        public override Shooter98GameLevel[] Levels => levels;
        Shooter98GameLevel[] levels;
        public override Shooter98GameDifficulty[] Difficulties => difficulties;
        Shooter98GameDifficulty[] difficulties;

        // The running sim, and the goal flags whose actions have already run.
        Shooter98Sim activeSim;
        /// <summary>
        /// Bit mask of goal flags whose level actions have already run; MessageKey compares it with
        /// the sim's current GoalFlags so each flag's actions run once.
        /// </summary>
        int lastGoalFlags;

        public override Shooter98GameSoundTable Sounds => sounds;
        readonly Shooter98GameSoundTable sounds = new Shooter98GameSoundTable();

        public override string KeyPickupKey => MsgKey;
        public override string LockedKey => MsgLocked;
        public override string ControlsHudKey => "hell.controls.hud";
        public override string TargetSightKey => "hell.msg.maw_seen";
        public override string TargetDeathKey => "hell.msg.maw_dead";

        /// <summary>
        /// Built from the width recorded by Load; before Load it uses the default 320.
        /// </summary>
        public override Shooter98GameHudLayout HudLayout => HellHud.Layout(width);

        int width = 320;

        // Level-brightness flicker - stepped exactly once per simulated tick
        // however many frames are drawn.
        int lastFlickerTick = -1;

        public override Shooter98GameViewTable View { get; } = new Shooter98GameViewTable
        {
            BobHeight = 0.06f,
            StepLength = 2.7f,
            StepVolume = 500,
            StepUpRate = 0.18f,
            LandDip = 0.14f,
            LandRecover = 0.03f,
            DeathDrop = 0.1f,
            DeathEye = 0.25f,
        };

        public HellLevelDef LevelDef => levelDef;

        public override void Load(int frameWidth)
        {
            // Recorded for HudLayout, which sizes the message column from it.
            width = frameWidth;
            // The palette is created first because textures, HUD, weapon view, enemy models and
            // title skin all take it.
            pal = new HellPalette();
            textures = new HellTextures(pal);
            levelDef = HellLevelBore.Create();
            hud = new HellHud(pal);
            weapons = new HellWeaponView(pal);
            models = new HellEnemyModels(pal);
            skin = HellTitle.Skin(pal);

            loadout = HellWeaponTable.Loadout();

            // Built in the same order as HellBrains.Enemies; BoreLevel looks up a spawn's Enemy
            // index in that same array to get the Id, so the two must stay aligned.
            enemies = new Shooter98GameEnemyKind[HellBrains.Enemies.Length];
            for (int i = 0; i < enemies.Length; i++)
            {
                var s = HellBrains.Enemies[i];
                enemies[i] = new Shooter98GameEnemyKind
                {
                    Kind = s.Kind,
                    Id = s.Id,
                    FinalTarget = s.FinalTarget,
                    Spawn = new Shooter98GameSpawnFn(s.Spawn),
                    FireSound = s.FireSound,
                    PainSound = s.PainSound,
                    DeathSound = s.DeathSound,
                    WakeSound = s.WakeSound,
                };
            }

            // levelDef must already be set, because BoreLevel reads its spawns, pickups and start
            // cell.
            levels = new[] { BoreLevel(levelDef) };

            // SkillBit values are distinct bits (1, 2, 4) and PopulateWorld passes the chosen one
            // to HellLevelBuilder.Populate, while spawns and pickups carry the level's Skills
            // masks. The permille fields scale relative to 1000, so easy's 1500 is 150% and hard's
            // 750 is 75%.
            difficulties = new[]
            {
                new Shooter98GameDifficulty
                {
                    NameKey = "hell.difficulty.easy", DescriptionKey = "hell.difficulty.easy_note",
                    Skill = 0, SkillBit = 1, PlayerHealth = 100,
                    PickupPermille = 1500, StartAmmoPermille = 1500,
                },
                new Shooter98GameDifficulty
                {
                    NameKey = "hell.difficulty.normal", DescriptionKey = "hell.difficulty.normal_note",
                    Skill = 1, SkillBit = 2, PlayerHealth = 100,
                    PickupPermille = 1000, StartAmmoPermille = 1000,
                },
                new Shooter98GameDifficulty
                {
                    NameKey = "hell.difficulty.hard", DescriptionKey = "hell.difficulty.hard_note",
                    Skill = 2, SkillBit = 4, PlayerHealth = 100,
                    PickupPermille = 750, StartAmmoPermille = 750,
                },
            };

            // Set returns the table, which allows the chain; the table object exists from
            // construction, and this call fills in the asset name for each game sound.
            sounds.Set(Shooter98GameSound.MenuMove, "hell_menu_move_v2")
                .Set(Shooter98GameSound.MenuSelect, "hell_menu_select_v2")
                .Set(Shooter98GameSound.MenuBack, "hell_menu_back_v2")
                .Set(Shooter98GameSound.Pause, "hell_pause")
                .Set(Shooter98GameSound.Unpause, "hell_unpause")
                .Set(Shooter98GameSound.PlayerHurt, "hell_player_hurt")
                .Set(Shooter98GameSound.PlayerDeath, "hell_player_death")
                .Set(Shooter98GameSound.Pickup, "hell_pickup")
                .Set(Shooter98GameSound.WeaponPickup, "hell_weapon_pickup")
                .Set(Shooter98GameSound.WeaponSwitch, "hell_weapon_switch")
                .Set(Shooter98GameSound.NoAmmo, "hell_no_ammo")
                .Set(Shooter98GameSound.Door, "hell_door")
                .Set(Shooter98GameSound.Switch, "hell_switch")
                .Set(Shooter98GameSound.Explode, "hell_explode")
                .Set(Shooter98GameSound.LevelEnd, "hell_level_end")
                .Set(Shooter98GameSound.Shareware, "hell_shareware")
                .Set(Shooter98GameSound.Locked, "hell_locked")
                .Set(Shooter98GameSound.Step, "hell_step");
        }

        /// <summary>
        /// Converts the level definition into the engine's level record; every grid column and row
        /// passes through d.X and d.Z to become a world coordinate.
        /// </summary>
        Shooter98GameLevel BoreLevel(HellLevelDef d)
        {
            var spawns = new Shooter98GameSpawn[d.Spawns.Length];
            for (int i = 0; i < spawns.Length; i++)
            {
                var s = d.Spawns[i];
                spawns[i] = new Shooter98GameSpawn
                {
                    Enemy = HellBrains.Enemies[s.Enemy].Id,
                    X = d.X(s.Col), Z = d.Z(s.Row),
                    YawDeg = s.YawDeg, Skills = s.Mask, Ambush = s.Ambush,
                };
            }

            var pickups = new Shooter98GamePickupSpawn[d.Pickups.Length];
            for (int i = 0; i < pickups.Length; i++)
            {
                var p = d.Pickups[i];
                pickups[i] = new Shooter98GamePickupSpawn
                {
                    Kind = p.Kind, Amount = p.Amount, Arg = p.Arg,
                    X = d.X(p.Col), Z = d.Z(p.Row), Skills = p.Mask,
                };
            }

            return new Shooter98GameLevel
            {
                Id = LevelId,
                BuildGrid = () => HellLevelBuilder.BuildLevel(d, textures),
                StartX = d.X(d.StartCol), StartZ = d.Z(d.StartRow), StartYawDeg = d.StartYawDeg,
                Spawns = spawns, Pickups = pickups,
                Populate = PopulateWorld,
                Objectives = d.ShellObjectives(LevelId),
                Things = d.Things,
            };
        }

        /// <summary>
        /// Installed as the level's Populate callback, so it runs whenever a world for this level
        /// is filled.
        /// </summary>
        void PopulateWorld(Shooter98GameWorld w)
        {
            // Runs again on every retry, so everything level-scoped resets here.
            activeSim = w.Sim;
            // The difficulty's SkillBit is what the level builder receives here.
            HellLevelBuilder.Populate(w.Sim, levelDef, w.Difficulty.SkillBit, false);
            flicker = new HellFlicker(w.Level, levelDef.Flicker);
            // Reset so the next DrawWorld steps the freshly built flicker at once.
            lastFlickerTick = -1;
            // Cleared so goal flags raised again after a retry run their actions again.
            lastGoalFlags = 0;
            weapons.Fx.Clear();
        }

        public override void ConfigureRenderer(Shooter98Renderer r)
        {
            r.FadeLevelsPerMetre = levelDef.FadeLevelsPerMetre;
            r.FadeStart = levelDef.FadeStart;
            r.MinLevel = levelDef.MinLevel;
            r.Background = pal.Black;
        }

        public override Shooter98SimConfig SimConfig() => new Shooter98SimConfig
        {
            StepHeight = 0.6f,
            WeaponSwitchTicks = 19,
            MoveAccelTicks = 3,
            MoveStopTicks = 14,
            TurnRampTicks = 3,
        };

        public override void SetupSim(Shooter98Sim sim, Shooter98GameDifficulty d)
        {
            // Kept so MessageKey can read the goal flags; PopulateWorld sets it again from the
            // world.
            activeSim = sim;
            // The brains receive the difficulty's Skill (0 to 2) and a fresh weapon table, and
            // HellWeaponTable.Fill then runs on the same sim.
            HellBrains.Setup(sim, d.Skill, HellWeaponTable.Create());
            HellWeaponTable.Fill(sim);
        }

        public override Shooter98Actor SpawnPlayer(Shooter98Sim sim, Shooter98GameLevel level, Shooter98GameDifficulty d)
        {
            // The level's start yaw is stored in degrees and converted to radians here.
            var p = sim.SpawnActor(level.StartX, level.StartZ, level.StartYawDeg * Shooter98Util.DegToRad,
                radius: 0.4f, height: 1.8f, flags: 55);
            p.Team = 1;
            p.EyeHeight = 1.5f;
            p.Speed = 7.0f;
            p.RunSpeed = 10.0f;
            p.MaxArmour = 100;
            return p;
        }

        /// <summary>
        /// Runs the level actions of every goal flag raised since the last
        /// event, then hands the event to the weapon effects. Hell adds no
        /// message of its own.
        /// </summary>
        public override string MessageKey(in Shooter98SimEvent e)
        {
            // Before any sim is set up, events only produce a null key and no actions run.
            var sim = activeSim;
            if (sim == null)
                return null;
            // Only bits set now but not yet recorded pass. Example: lastGoalFlags 0b0001 and
            // GoalFlags 0b0101 give newly 0b0100, so only bit 2's actions run and bit 0's are not
            // repeated.
            int newly = sim.GoalFlags & ~lastGoalFlags;
            if (newly != 0)
            {
                lastGoalFlags |= newly;
                // Bits are handled from lowest to highest, so when flags rise together,
                // lower-numbered flag actions run first.
                for (int bit = 0; bit < 32; bit++)
                    if ((newly & (1 << bit)) != 0)
                        HellLevelBuilder.RunFlagActions(sim, levelDef, bit);
            }
            // Runs after the flag actions, so effects see the sim with those actions applied; the
            // method itself always returns null.
            weapons.Fx.OnEvent(in e, sim.Tick, sim);
            return null;
        }

        public override void DrawTitle(Shooter98Raster r, int tick)
        {
            var c = pal.Cover;
            // Only the first output, the cover's x, is used here; TitleLayout uses the other two
            // outputs of the same call.
            Shooter98TitleCover.Beside(r.Width, c.Width(CoverScale),
                true, out int x, out _, out _);
            // Centres the scaled cover vertically in a 240-line field; for example, a cover 180
            // pixels tall at this scale is drawn at y = (240 - 180) / 2 = 30.
            c.DrawOnField(r, x, (240 - c.Height(CoverScale)) / 2, CoverScale);
        }

        public override Shooter98GameTitleLayout TitleLayout(int frameWidth)
        {
            var c = pal.Cover;
            // Same inputs as in DrawTitle, so the word column is placed beside the cover that
            // DrawTitle draws.
            Shooter98TitleCover.Beside(frameWidth, c.Width(CoverScale),
                true, out _, out int x, out int w);
            return new Shooter98GameTitleLayout
            {
                Words = Shooter98GameTitleWords.Column,
                ColumnX = x, ColumnW = w,
            };
        }

        public override void DrawBackdrop(Shooter98Raster r, int tick)
        {
            // Fills the full 240-line field with the cover's field colour, whatever the frame
            // width.
            r.FillRect(0, 0, r.Width, 240, pal.Cover.Field);
        }

        public override void DrawHud(Shooter98Raster r, in Shooter98GameHudState s)
        {
            hud.Draw(r, in s);
        }

        public override void DrawWorld(Shooter98GameFrame f)
        {
            // One flicker step per simulated tick, at any frame rate.
            if (flicker != null && f.PoseTick != lastFlickerTick)
            {
                lastFlickerTick = f.PoseTick;
                // PoseTick is passed through, so the flicker pattern follows simulated time rather
                // than frame count.
                flicker.Step(f.PoseTick);
            }

            // Draw order sets the overlap: pickups, then enemies, then effects, then the held
            // weapon last, on top.
            weapons.DrawPickups(f);
            HellEnemyView.DrawAll(f.Renderer, models, f.World.Sim);
            weapons.DrawEffects(f);
            weapons.DrawViewWeapon(f);
        }

    }
}

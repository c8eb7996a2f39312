/*
 * Binds Part Way's content to the shared shooter engine. Load has to run first: it builds the
 * palette, then every content pack from it, and fills the loadout, foe kinds, the single level,
 * three difficulties and the sound table that the overridden properties return. The level's
 * BuildGrid callback creates a PartWayLevel into a field, and its Populate callback adds that same
 * object's world to the sim, so the grid must be built before the world is populated. SetupSim
 * keeps the sim so that MessageKey can inspect actors, movers and goal flags. MessageKey also
 * forwards every event to the weapon effects.
 */
using InternetCafeIdle;

namespace InternetCafeIdle
{
    /// <summary>Part Way as a <see cref="Shooter98GameDefinition"/>: its own palette, skin,
    /// strings and sounds over the shared Shooter '98 mechanics. The content packs are
    /// <see cref="PartWayPalette"/> (colours), <see cref="PartWayTitle"/> (the skin),
    /// <see cref="PartWayTextures"/> (the world's textures), <see cref="PartWayLevelSky"/> (the sky),
    /// <see cref="PartWayWeaponTable"/> (the weapons), <see cref="PartWayBrains"/> (the foes),
    /// <see cref="PartWayLevelRules"/> (the level's rules), <see cref="PartWayHud"/> (the HUD) and
    /// <see cref="PartWayWeaponView"/> (pickups, effects and the view weapon).</summary>
    public sealed class PartWayGameDefinition : Shooter98GameDefinition
    {
        public const string Prefix = "partway";
        public const string LevelId = "ridge_annex";
        public const string MsgNoPower = "partway.msg.no_power";
        public const string MsgPowerOn = "partway.msg.power_on";
        public const string MsgSecurityLocked = "partway.msg.security_locked";
        public const string MsgSecurityOpen = "partway.msg.security_open";

        /// <summary>
        /// The cover is drawn at four times its size, 20 rows below the top; the tagline sits at
        /// row 6.
        /// </summary>
        const int CoverScale = 4;
        const int CoverTop = 20;
        const int TaglineTop = 6;

        PartWayPalette pal;
        PartWayHud hud;
        PartWayWeaponView weapons;
        PartWayEnemyArt enemyArt;
        PartWayTextures textures;
        Shooter98Texture sky;
        PartWayLevel level;
        Shooter98GameSkin skin;
        Shooter98GameWeaponSlot[] loadout;
        Shooter98GameEnemyKind[] enemies;
        Shooter98GameLevel[] levels;
        Shooter98GameDifficulty[] difficulties;
        /// <summary>
        /// The frame width passed to Load. HudLayout reads it, so the layout matches the frame only
        /// after Load has run.
        /// </summary>
        int width;

        public override string Id { get { return Prefix; } }
        public override string PrizeKey { get { return "PartWay"; } }
        public override string StringsPrefix { get { return Prefix; } }
        public override bool HasShellText { get { return true; } }

        readonly Shooter98GameSoundTable sounds = new Shooter98GameSoundTable();
        public override string WeaponPickupKey { get { return "partway.msg.weapon"; } }
        public override int MinWidth => 320;
        /// <summary>
        /// Until Load runs, the backing fields are unset: Palette would dereference a null pal, and
        /// the array and skin getters return null.
        /// </summary>
        public override Shooter98Palette Palette { get { return pal.Palette; } }
        public override Shooter98GameSkin Skin { get { return skin; } }
        public override Shooter98GameWeaponSlot[] Loadout { get { return loadout; } }
        public override Shooter98GameEnemyKind[] Enemies { get { return enemies; } }
        public override Shooter98GameLevel[] Levels { get { return levels; } }
        public override Shooter98GameDifficulty[] Difficulties { get { return difficulties; } }
        public override Shooter98GameSoundTable Sounds { get { return sounds; } }
        public override Shooter98GameViewTable View { get; } = new Shooter98GameViewTable
        {
            BobHeight = 0.08f, StepLength = 3.2f, StepVolume = 650, StepUpRate = 0.14f,
            LandDip = 0.20f, LandRecover = 0.015f, DeathDrop = 0.06f, DeathEye = 0.25f,
        };
        public override Shooter98GameHudLayout HudLayout { get { return PartWayHud.Layout(width); } }
        public override int SwitchCutPoseTicks => 4;
        public override string LockedKey => MsgNoPower;
        public override string ControlsHudKey => "partway.controls.hud";
        public override string TargetSightKey => "partway.msg.sample_seen";
        public override string TargetDeathKey => "partway.msg.sample_dead";

        public override void Load(int frameWidth)
        {
            width = frameWidth;
            pal = PartWayPalette.Create();
            hud = new PartWayHud(pal);
            weapons = new PartWayWeaponView(pal);
            enemyArt = new PartWayEnemyArt(pal);
            textures = new PartWayTextures(pal);
            sky = PartWayLevelSky.Build(pal);
            skin = PartWayTitle.Skin(pal);
            loadout = PartWayWeaponTable.Loadout();
            enemies = PartWayBrains.EnemyKinds();
            levels = new[] { RidgeAnnexLevel() };
            // Index i lines up with the name and note keys. 1500 per mille scales amounts by 1.5
            // on easy, 1000 leaves them unchanged, and 750 gives three quarters on hard.
            int[] pickupPermille = { 1500, 1000, 750 };
            int[] ammoPermille = { 1500, 1000, 750 };
            string[] nameKeys = { "partway.difficulty.easy", "partway.difficulty.normal", "partway.difficulty.hard" };
            string[] noteKeys = { "partway.difficulty.easy_note", "partway.difficulty.normal_note", "partway.difficulty.hard_note" };
            difficulties = new Shooter98GameDifficulty[3];
            // Skill is the index 0..2 and SkillBit is 1, 2 or 4, so a mask of 7 matches every
            // difficulty.
            for (int i = 0; i < 3; i++)
                difficulties[i] = new Shooter98GameDifficulty
                {
                    NameKey = nameKeys[i], DescriptionKey = noteKeys[i],
                    Skill = i, SkillBit = 1 << i, PlayerHealth = 100,
                    PickupPermille = pickupPermille[i], StartAmmoPermille = ammoPermille[i],
                };
            // The calls chain. Each one maps an engine sound slot to a Part Way asset name;
            // rerunning Load maps the same names again.
            sounds
                .Set(Shooter98GameSound.MenuMove, "partway_menu_move_v2")
                .Set(Shooter98GameSound.MenuSelect, "partway_menu_select_v2")
                .Set(Shooter98GameSound.MenuBack, "partway_menu_back_v2")
                .Set(Shooter98GameSound.Pause, "partway_pause")
                .Set(Shooter98GameSound.Unpause, "partway_unpause")
                .Set(Shooter98GameSound.PlayerHurt, "partway_player_hurt")
                .Set(Shooter98GameSound.PlayerDeath, "partway_player_death")
                .Set(Shooter98GameSound.Pickup, "partway_pickup")
                .Set(Shooter98GameSound.WeaponPickup, "partway_weapon_pickup")
                .Set(Shooter98GameSound.WeaponSwitch, "partway_weapon_switch")
                .Set(Shooter98GameSound.NoAmmo, "partway_no_ammo")
                .Set(Shooter98GameSound.Door, "partway_door")
                .Set(Shooter98GameSound.Switch, "partway_switch")
                .Set(Shooter98GameSound.Explode, "partway_explode")
                .Set(Shooter98GameSound.LevelEnd, "partway_level_end")
                .Set(Shooter98GameSound.Shareware, "partway_shareware")
                .Set(Shooter98GameSound.Locked, "partway_locked")
                .Set(Shooter98GameSound.Step, "partway_step");
        }

        Shooter98GameLevel RidgeAnnexLevel()
        {
            // Spawns and pickups are copied from the level definition into engine records, one for
            // one and in the same order.
            PartWayLevelDef def = PartWayLevels.RidgeAnnex;
            Shooter98GameSpawn[] spawns = new Shooter98GameSpawn[def.Spawns.Length];
            for (int i = 0; i < spawns.Length; i++)
            {
                PartWaySpawn s = def.Spawns[i];
                // The definition stores yaw in radians. Dividing by pi/180 gives the degrees the
                // engine record holds, and SpawnPlayer multiplies back for the start yaw.
                spawns[i] = new Shooter98GameSpawn
                {
                    Enemy = PartWayBrains.Stats(s.Enemy).Id,
                    X = s.X, Z = s.Z, YawDeg = s.Yaw / 0.017453292f,
                    Skills = s.Mask, Ambush = s.Ambush,
                };
            }
            Shooter98GamePickupSpawn[] pickups = new Shooter98GamePickupSpawn[def.Pickups.Length];
            for (int i = 0; i < pickups.Length; i++)
            {
                PartWayPickupDef p = def.Pickups[i];
                // Pickups are placed by cell column and row, which the definition turns into world
                // X and Z. Skills 7 covers all three skill bits, so every pickup appears at every
                // difficulty.
                pickups[i] = new Shooter98GamePickupSpawn
                {
                    Kind = p.Kind, Amount = p.Amount, Arg = p.Arg,
                    X = def.X(p.Col), Z = def.Z(p.Row), Skills = 7,
                };
            }
            // Populate reads the level field rather than a captured object, so it adds whichever
            // PartWayLevel the latest BuildGrid call created. Calling Populate before any
            // BuildGrid would find the field null.
            return new Shooter98GameLevel
            {
                Id = LevelId, BuildGrid = BuildGrid, StartX = def.StartX, StartZ = def.StartZ,
                StartYawDeg = def.StartYaw / 0.017453292f, Spawns = spawns, Pickups = pickups,
                Populate = w => { level.AddWorld(w.Sim, false); },
                Objectives = def.ShellObjectives(LevelId), Things = def.Things,
            };
        }

        Shooter98Level BuildGrid()
        {
            // Each call builds a fresh PartWayLevel and replaces the one that Populate and the
            // renderer setup depend on.
            level = new PartWayLevel(pal, PartWayLevels.RidgeAnnex, textures, sky);
            return level.Level;
        }

        public override void ConfigureRenderer(Shooter98Renderer r)
        {
            PartWayLevelDef def = PartWayLevels.RidgeAnnex;
            r.Sky = sky;
            r.SkyTop = 0;
            // The sky texture spans 1536 texels over a full turn, and its top is pinned to row 0.
            // The fade values come from the level definition.
            r.SkyTexelsPer360 = 1536;
            r.FadeLevelsPerMetre = def.FadeLevelsPerMetre;
            r.FadeStart = def.FadeStart;
            r.MinLevel = def.MinLevel;
        }

        public override Shooter98SimConfig SimConfig()
        {
            // Step height follows the level definition. The switch, acceleration, stop and turn
            // values are counts of sim ticks.
            return new Shooter98SimConfig
            {
                StepHeight = PartWayLevels.RidgeAnnex.StepHeight,
                WeaponSwitchTicks = 19, MoveAccelTicks = 9, MoveStopTicks = 13, TurnRampTicks = 7,
            };
        }

        /// <summary>Install this map's weapons and foe brains, and run <see cref="PartWayLevelRules"/>
        /// once per tick ahead of the actors' thinking.</summary>
        public override void SetupSim(Shooter98Sim s, Shooter98GameDifficulty d)
        {
            // The weapons and brains are installed before Think is wrapped, so the wrapper
            // captures the callback that is in place after PartWayBrains.Setup.
            PartWayWeaponTable.Fill(s);
            PartWayBrains.Setup(s, d.Skill);
            // Clears effects left from an earlier sim so they don't carry into this one.
            weapons.Fx.Clear();
            sim = s;
            Shooter98ActorThink brains = s.Think;
            // Think may be called many times in a tick. Comparing against lastRulesTick makes
            // Apply run only on the first call of each tick: with several actors on tick 40, Apply
            // runs once, then the brains run for each actor. The start value of -1 lets tick 0
            // run. Each SetupSim call gets its own counter.
            int lastRulesTick = -1;
            s.Think = (self, a) =>
            {
                if (self.Tick != lastRulesTick) { lastRulesTick = self.Tick; PartWayLevelRules.Apply(self); }
                brains(self, a);
            };
        }

        public const int PlayerFlags = 183;
        public const float PlayerRadius = 0.4f, PlayerHeight = 1.8f, PlayerEye = 1.5f;
        public const float PlayerSpeed = 7f, PlayerRunSpeed = 10f;

        public override Shooter98Actor SpawnPlayer(Shooter98Sim s, Shooter98GameLevel lv, Shooter98GameDifficulty d)
        {
            // The start yaw is kept in degrees on the level, so it is multiplied by pi/180 to give
            // the radians SpawnActor takes.
            Shooter98Actor p = s.SpawnActor(lv.StartX, lv.StartZ, lv.StartYawDeg * 0.017453292f,
                PlayerRadius, PlayerHeight, PlayerFlags);
            p.Team = 1;
            p.EyeHeight = PlayerEye;
            p.Speed = PlayerSpeed;
            p.RunSpeed = PlayerRunSpeed;
            return p;
        }

        /// <summary>
        /// Set by SetupSim; while it is null, MessageKey returns no message and forwards nothing to
        /// the effects.
        /// </summary>
        Shooter98Sim sim;

        /// <summary>Message keys for the power and security goal flags, and for the player's failed
        /// use on the still locked security shutter.</summary>
        public override string MessageKey(in Shooter98SimEvent e)
        {
            if (sim == null) { return null; }
            // Every event reaches the effects with the current tick before any filtering,
            // including events that produce no message.
            weapons.Fx.OnEvent(in e, sim.Tick);
            if (e.Kind == Shooter98EventKind.GoalFlag && e.Arg == 2) { return MsgPowerOn; }
            if (e.Kind == Shooter98EventKind.GoalFlag && e.Arg == 3) { return MsgSecurityOpen; }
            // The locked message is returned only when all of these hold: a failed use by a player
            // that hit no other actor (Other below 0), goal flag bit 8 still clear, and the use
            // point inside a cell of a mover tagged 7.
            if (e.Kind == Shooter98EventKind.UseFail && e.Other < 0 && IsPlayer(e.Actor)
                && (sim.GoalFlags & 8) == 0 && HitsSecurityShutter(e.X, e.Z))
            {
                return MsgSecurityLocked;
            }
            return null;
        }

        bool IsPlayer(int actor)
        {
            // Bounds-checks the index first, so event actor values of -1 or beyond the array count
            // as not the player.
            return actor >= 0 && actor < sim.Actors.Length && sim.Actors[actor].Has(Shooter98Actor.FlagPlayer);
        }

        /// <summary>
        /// Checks every mover tagged 7, cell by cell. A cell index maps to column index % Width and
        /// row index / Width, times the cell size. The box is widened by 0.01 on each side so
        /// points on an edge still hit. Example: Width 32, cell 70, size 2 gives column 6, row 2,
        /// so x 12..14 and z 4..6 (11.99..14.01 and 3.99..6.01 after widening).
        /// </summary>
        bool HitsSecurityShutter(float x, float z)
        {
            Shooter98Level lv = sim.Level;
            float cw = lv.CellSize;
            for (int i = 0; i < sim.Movers.Length; i++)
            {
                Shooter98Mover m = sim.Movers[i];
                if (m.Tag != 7) { continue; }
                for (int j = 0; j < m.Cells.Length; j++)
                {
                    float sx = m.Cells[j] % lv.Width * cw, sz = m.Cells[j] / lv.Width * cw;
                    if (x >= sx - 0.01f && x <= sx + cw + 0.01f && z >= sz - 0.01f && z <= sz + cw + 0.01f) { return true; }
                }
            }
            return false;
        }

        // --- Menu titling: the cover centred across the top ---

        public override void DrawTitle(Shooter98Raster raster, int tick)
        {
            Shooter98TitleCover cover = pal.Cover;
            // Centres the cover by halving the spare width. A cover 200 pixels wide at scale 4 on
            // a 320-wide raster starts at x 60.
            cover.DrawOnField(raster, (raster.Width - cover.Width(CoverScale)) / 2, CoverTop, CoverScale);
        }

        public override Shooter98GameTitleLayout TitleLayout(int frameWidth) =>
            new Shooter98GameTitleLayout { Words = Shooter98GameTitleWords.Below, TaglineY = TaglineTop };

        public override void DrawBackdrop(Shooter98Raster raster, int tick)
        {
            // Fills the top 240 rows, across the full width, with the cover's field colour.
            raster.FillRect(0, 0, raster.Width, 240, pal.Cover.Field);
        }

        public override void DrawHud(Shooter98Raster raster, in Shooter98GameHudState state)
        {
            hud.DrawHud(raster, in state);
        }

        public override void DrawWorld(Shooter98GameFrame f)
        {
            // Draws in a fixed order, with the view weapon last, after every world sprite and
            // effect.
            weapons.DrawPickups(f);
            enemyArt.DrawActors(f);
            enemyArt.DrawProjectiles(f);
            weapons.DrawEffects(f);
            weapons.DrawViewWeapon(f);
        }
    }
}

/*
 * Assembles the Core minigame for the shared Shooter98 shell: palette, HUD, effects, weapon views,
 * machine models, mission level, difficulties and sounds. Load builds every table from one
 * palette; the overrides only hand those fields back, so Load has to run before the shell reads
 * them. SetupSim and SpawnPlayer record the running sim and the player's actor index, which
 * MessageKey and PlayerDiedWithChamber read later. Each frame, DrawWorld and DrawHud turn the
 * shell's frame and HUD state into Core drawing calls, and sim events pass through MessageKey to
 * become impact marks or HUD lines.
 */
namespace InternetCafeIdle
{
    // The Core minigame: everything visible, audible and playable is assembled here.
    public sealed class CoreGameDefinition : Shooter98GameDefinition
    {
        /// <summary>
        /// Built from the palette by BuildPickupArt during Load, so it is null until Load has run.
        /// </summary>
        private CorePickupArt pickupArt;

        public override string Id { get { return Prefix; } }
        public override string PrizeKey { get { return "Core"; } }
        public const string Prefix = "core";
        // Message keys this game prints near a gameplay fault.
        public const string MsgKeyRed = "core.msg.key_red";
        public const string MsgGateLocked = "core.msg.gate_locked";
        public const string MsgSwitch = "core.msg.switch";
        public const string MsgBlastSealed = "core.msg.blast_sealed";
        public override string StringsPrefix { get { return Prefix; } }
        public override bool HasShellText { get { return true; } }
        public override string WeaponPickupKey { get { return "core.msg.weapon"; } }
        /// <summary>
        /// The HUD message width below is never computed for less than this width either.
        /// </summary>
        public override int MinWidth { get { return 320; } }

        /// <summary>
        /// Created first in Load, because every other art object in this class is built from it.
        /// </summary>
        private CorePalette pal;
        /// <summary>
        /// Set by Load; until then it is 0, and HudLayout falls back to 320.
        /// </summary>
        private int frameWidth;
        public override Shooter98Palette Palette { get { return pal.Palette; } }
        public override Shooter98GameSkin Skin { get { return skin; } }
        public override Shooter98GameWeaponSlot[] Loadout { get { return loadout; } }
        public override Shooter98GameEnemyKind[] Enemies { get { return enemies; } }
        public override Shooter98GameLevel[] Levels { get { return levels; } }
        public override Shooter98GameDifficulty[] Difficulties { get { return difficulties; } }
        public override Shooter98GameSoundTable Sounds { get { return sounds; } }
        public override string KeyPickupKey { get { return MsgKeyRed; } }
        public override string LockedKey { get { return MsgGateLocked; } }
        public override string SwitchKey { get { return MsgSwitch; } }
        public override string ControlsHudKey { get { return "core.controls.hud"; } }

        // The chamber is the target; it stays shielded until it is vulnerable
        public override string TargetSightKey { get { return "core.msg.core_seen"; } }
        public override string TargetDeathKey { get { return "core.msg.core_dead"; } }
        public override string TargetGlanceKey { get { return "core.msg.glance"; } }
        /// <summary>
        /// The chamber actor counts as shielded for as long as CoreChamber.Vulnerable reports false
        /// for it.
        /// </summary>
        public override bool TargetShielded(Shooter98Actor target) { return !CoreChamber.Vulnerable(target); }

        public override int SwitchCutPoseTicks { get { return 4; } }
        public override Shooter98GameHudLayout HudLayout
        {
            get
            {
                // The message width comes from the frame width with a floor of 320, so a 640 wide
                // frame gets a wider line than the default while anything narrower is treated as
                // 320.
                return new Shooter98GameHudLayout {
                    MessageX = 4, MessageY = 3,
                    MessageW = CoreHud.MessageWidth(System.Math.Max(frameWidth, 320)),
                    BarTop = 206
                };
            }
        }

        public CoreLevelMission Mission { get { return mission; } }

        private CoreHud hud;
        private CoreFx fx;
        private CoreLevelProps props;
        private CoreLevelMission mission;

        // Weapons: pistol, shotgun, launcher
        private CoreWeaponView[] views;
        private CoreMachineDef[] machines;
        private CoreChamberModel chamber;
        /// <summary>
        /// Holds wall hits and explosions stamped with a sim tick, and is drawn each frame in
        /// DrawWorld; SetupSim empties it for each new run.
        /// </summary>
        private readonly CoreImpactRing impacts = new CoreImpactRing();

        private Shooter98GameSkin skin;
        private Shooter98GameWeaponSlot[] loadout;
        private Shooter98GameEnemyKind[] enemies;
        private Shooter98GameLevel[] levels;
        private Shooter98GameDifficulty[] difficulties;
        private readonly Shooter98GameSoundTable sounds = new Shooter98GameSoundTable();
        /// <summary>
        /// Stays -1 until SpawnPlayer runs, so before then MessageKey matches no actor and
        /// PlayerDiedWithChamber returns false.
        /// </summary>
        private int playerIndex = -1;

        // How a human walks. Metres and seconds.
        public override Shooter98GameViewTable View { get; } = new Shooter98GameViewTable {
            BobHeight = 0.05f, StepLength = 3f, StepVolume = 550, StepUpRate = 0.15f,
            LandDip = 0.12f, LandRecover = 0.025f, DeathDrop = 0.08f, DeathEye = 0.3f
        };

        private void BuildPickupArt()
        {
            // The art is built from pal, so this must come after CorePalette.Create in Load.
            pickupArt = new CorePickupArt(pal);
        }

        private void DrawPickups(Shooter98Renderer r, Shooter98Sim sim, Shooter98Level lv, int tick)
        {
            // Inactive entries stay in the array and are skipped; k is still used below, so each
            // pickup keeps a phase tied to its slot index.
            Shooter98Pickup[] ps = sim.Pickups;
            for (int k = 0; k < ps.Length; k++) {
                if (!ps[k].Active) continue;
                Shooter98Pickup p = ps[k];
                // The slot index is spread over degrees and converted to radians, e.g. k = 3 gives
                // 111 degrees, about 1.94 rad, so nearby pickups do not bob in step.
                float phase = (k * 37 % 360) * (float)(System.Math.PI / 180);
                // Pickups are lit at level 3 or more, so they stay visible in dark cells.
                int light = System.Math.Max(lv.LightAt(p.X, p.Z, 0), 3);
                // Only weapon pickups look up a loadout slot, and their view is passed so the art
                // can use that weapon's model; any other kind, or a weapon missing from the
                // loadout, passes null.
                int slot = p.Kind == Shooter98PickupKind.Weapon ? WeaponSlotOf(p.Arg) : -1;
                pickupArt.Draw(r, p.Kind, p.Amount, p.Arg, slot >= 0 ? views[slot] : null,
                               p.X, p.Y, p.Z, phase, light);
            }
        }

        /// <summary>
        /// Linear search of the loadout by weapon id; it returns the first matching slot or -1 if
        /// none matches.
        /// </summary>
        private int WeaponSlotOf(int weapon)
        {
            for (int i = 0; i < loadout.Length; i++) if (loadout[i].Weapon == weapon) return i;
            return -1;
        }

        /// <summary>
        /// Builds every table the overrides return; the shell is expected to call this before any
        /// of them are read.
        /// </summary>
        public override void Load(int width)
        {
            frameWidth = width;
            // Everything below takes this palette, so it must be created first.
            pal = CorePalette.Create();
            hud = new CoreHud(pal);
            fx = new CoreFx(pal);
            props = new CoreLevelProps(pal);
            mission = new CoreLevelMission(pal);
            views = new[] { CoreWeapons.Pistol(pal), CoreWeapons.Shotgun(pal), CoreWeapons.Launcher(pal) };
            // Indexed by enemy kind: slot 0 stays null and kinds 1 to 3 get models. Kind 4, the
            // chamber, uses the separate chamber model, and DrawWorld's bounds check keeps it out
            // of this array.
            machines = new CoreMachineDef[4];
            machines[1] = CoreMachineScout.Create(pal.Machines);
            machines[2] = CoreMachineCarrier.Create(pal.Machines);
            machines[3] = CoreMachineDrone.Create(pal.Machines);
            chamber = CoreChamber.CreateModel(pal.Machines);
            // Runs after pal is set, which the pickup art needs.
            BuildPickupArt();
            skin = new Shooter98GameSkin {
                Background = pal.Black, Veil = pal.Black,
                PanelFace = pal.HudMid, PanelLight = pal.HudLight, PanelDark = pal.HudShadow,
                Text = pal.HudText, TextHot = pal.HudAmber, TextDim = pal.HudTextDim,
                Cursor = pal.Fire[1], Accent = pal.Fire[2],
                DeathVeil = pal.P(4)
            };
            // Slot order here matches the order of views above, because DrawPickups and
            // DrawViewWeapon index views by loadout slot.
            loadout = new[] {
                new Shooter98GameWeaponSlot { Weapon = (int)CoreWeapon.Pistol, Id = "pistol", StartOwned = true, FireSound = "core_sfx_pistol" },
                new Shooter98GameWeaponSlot { Weapon = (int)CoreWeapon.Shotgun, Id = "shotgun", FireSound = "core_sfx_shotgun", PickupKey = "core.msg.weapon_shotgun" },
                new Shooter98GameWeaponSlot { Weapon = (int)CoreWeapon.CoreBolt, Id = "launcher", FireSound = "core_sfx_launcher", PickupKey = "core.msg.weapon_launcher" }
            };
            // The kind numbers match the machines array and the Kind checks in DrawWorld and
            // PlayerDiedWithChamber, where 4 is the chamber.
            enemies = new[] {
                Enemy(1, "scout", SpawnScout, "core_sfx_scout_fire", "core_sfx_scout_wake"),
                Enemy(2, "carrier", SpawnCarrier, "core_sfx_carrier_fire", "core_sfx_carrier_wake"),
                Enemy(3, "drone", SpawnDrone, "core_sfx_drone_fire", "core_sfx_drone_wake"),
                // The chamber is the final target
                new Shooter98GameEnemyKind { Kind = 4, Id = "chamber", Spawn = CoreLevelMission.SpawnChamber, FinalTarget = true, FireSound = "core_sfx_chamber_fire", PainSound = "core_sfx_chamber_hit", DeathSound = "core_sfx_chamber_die", WakeSound = "core_sfx_chamber_wake" }
            };
            // Needs the mission and its table, so it runs after mission is created.
            levels = new[] { MissionLevel(mission) };
            // Looked up once instead of walking the mover table every message
            FindBlastDoor(mission);
            // SkillBit values are separate bits (1, 2, 4); spawn Skills masks are combined from
            // them, and 7 selects all three.
            difficulties = new[] {
                new Shooter98GameDifficulty { NameKey = "core.difficulty.easy", DescriptionKey = "core.difficulty.easy_note",
                    Skill = 0, SkillBit = 1, PlayerHealth = 100, PickupPermille = 1000, StartAmmoPermille = 1000 },
                new Shooter98GameDifficulty { NameKey = "core.difficulty.normal", DescriptionKey = "core.difficulty.normal_note",
                    Skill = 1, SkillBit = 2, PlayerHealth = 100, PickupPermille = 1000, StartAmmoPermille = 1000 },
                new Shooter98GameDifficulty { NameKey = "core.difficulty.hard", DescriptionKey = "core.difficulty.hard_note",
                    Skill = 2, SkillBit = 4, PlayerHealth = 100, PickupPermille = 1000, StartAmmoPermille = 1000 }
            };

            // Set returns the table, so the calls chain; each shell sound is mapped to a Core
            // sound name.
            sounds.Set(Shooter98GameSound.MenuMove, "core_sfx_menu_move_v2")
                  .Set(Shooter98GameSound.MenuSelect, "core_sfx_menu_select_v2")
                  .Set(Shooter98GameSound.MenuBack, "core_sfx_menu_back_v2")
                  .Set(Shooter98GameSound.Pause, "core_sfx_pause").Set(Shooter98GameSound.Unpause, "core_sfx_unpause")
                  .Set(Shooter98GameSound.PlayerHurt, "core_sfx_player_hurt").Set(Shooter98GameSound.PlayerDeath, "core_sfx_player_death")
                  .Set(Shooter98GameSound.Pickup, "core_sfx_pickup").Set(Shooter98GameSound.WeaponPickup, "core_sfx_weapon_pickup")
                  .Set(Shooter98GameSound.WeaponSwitch, "core_sfx_weapon_switch").Set(Shooter98GameSound.NoAmmo, "core_sfx_no_ammo")
                  .Set(Shooter98GameSound.Door, "core_sfx_door").Set(Shooter98GameSound.Switch, "core_sfx_switch")
                  .Set(Shooter98GameSound.Explode, "core_sfx_explode").Set(Shooter98GameSound.LevelEnd, "core_sfx_level_end")
                  .Set(Shooter98GameSound.Shareware, "core_sfx_shareware").Set(Shooter98GameSound.Locked, "core_sfx_locked")
                  .Set(Shooter98GameSound.Step, "core_sfx_step");
        }

        // The blast door on the map, found by its mover tag, as a box in world units
        void FindBlastDoor(CoreLevelMission m)
        {
            // Every mover with tag 3 overwrites the bounds, so if several exist the last one wins;
            // if none exists, all four bounds stay 0 and MessageKey's width check turns the blast
            // door message off.
            CoreMissionMover[] mv = m.Table.Movers;
            for (int k = 0; k < mv.Length; k++)
                if (mv[k].Tag == 3) {
                    // Columns and rows are cell indices, so they are scaled by the cell size; e.g.
                    // C0 = 10, C1 = 11 with s = 2 gives X from 20 to 24, since the +1 includes the
                    // far cell.
                    float s = m.CellSize;
                    blastMinX = mv[k].C0 * s;
                    blastMaxX = (mv[k].C1 + 1) * s;
                    // The rows are passed through Cz crosswise, with R1 giving the minimum Z and
                    // R0 the maximum, so the box is correct whichever order Cz maps rows into.
                    blastMinZ = m.Cz(mv[k].R1) * s;
                    blastMaxZ = (m.Cz(mv[k].R0) + 1) * s;
                }
        }

        /// <summary>
        /// Written only by FindBlastDoor; all zero means no blast door was found.
        /// </summary>
        float blastMinX, blastMaxX, blastMinZ, blastMaxZ;

        // Wall hits and explosions feed the impact ring; a refused use at the blast door becomes the HUD line
        // that says why nothing happened.
        Shooter98Sim impactSim;

        /// <summary>
        /// Called for each sim event: impacts return null so no text is shown, and a blast door
        /// refusal returns its key.
        /// </summary>
        public override string MessageKey(in Shooter98SimEvent e)
        {
            // The tick comes from the sim saved in SetupSim, or 0 if no sim has been set up yet.
            if (e.Kind == Shooter98EventKind.HitWall || e.Kind == Shooter98EventKind.Explode) {
                impacts.Record(in e, impactSim != null ? impactSim.Tick : 0);
                return null;
            }
            // Only the player's own failed use counts, and only within 0.15 units of the door box;
            // the blastMaxX > blastMinX check skips the test when no door was found.
            if (e.Kind == Shooter98EventKind.UseFail && e.Actor == playerIndex
                    && blastMaxX > blastMinX
                    && e.X >= blastMinX - 0.15f && e.X <= blastMaxX + 0.15f
                    && e.Z >= blastMinZ - 0.15f && e.Z <= blastMaxZ + 0.15f)
                return MsgBlastSealed;
            return null;
        }

        /// <summary>
        /// Shared builder for the three machine kinds; they all use the same pain and death sounds,
        /// while the chamber is written out in full in Load.
        /// </summary>
        private static Shooter98GameEnemyKind Enemy(int kind, string id, Shooter98GameSpawnFn spawn,
                                                     string fire, string wake)
        {
            return new Shooter98GameEnemyKind {
                Kind = kind, Id = id, Spawn = spawn, FireSound = fire, WakeSound = wake,
                PainSound = "core_sfx_machine_hit", DeathSound = "core_sfx_machine_die"
            };
        }

        /// <summary>
        /// Each spawner passes its kind number to CoreBrains and reports the new actor's index, or
        /// -1 if no actor came back.
        /// </summary>
        private static int SpawnScout(Shooter98Sim sim, float x, float z, float yaw)
        {
            return Index(CoreBrains.Spawn(sim, 1, x, z, yaw));
        }

        private static int SpawnCarrier(Shooter98Sim sim, float x, float z, float yaw)
        {
            return Index(CoreBrains.Spawn(sim, 2, x, z, yaw));
        }

        private static int SpawnDrone(Shooter98Sim sim, float x, float z, float yaw)
        {
            return Index(CoreBrains.Spawn(sim, 3, x, z, yaw));
        }

        private static int Index(Shooter98Actor a) { return a == null ? -1 : a.Index; }

        /// <summary>
        /// Maps a mission spawn kind to the enemy ids set in Load; any other kind gives null.
        /// </summary>
        private static string EnemyId(int kind)
        {
            switch (kind) {
                case 1: return "scout";
                case 2: return "carrier";
                case 3: return "drone";
            }
            return null;
        }

        // Turns the mission table into the shell's level description.
        private static Shooter98GameLevel MissionLevel(CoreLevelMission m)
        {
            CoreMissionTable T = m.Table;
            // One extra slot is kept for the chamber, which is appended after the table's own
            // spawns.
            Shooter98GameSpawn[] spawns = new Shooter98GameSpawn[T.Spawns.Length + 1];
            for (int i = 0; i < T.Spawns.Length; i++) {
                CoreMissionSpawn s = T.Spawns[i];
                spawns[i] = new Shooter98GameSpawn {
                    Enemy = EnemyId(s.Kind), X = m.X(s.Col), Z = m.Z(s.Row), YawDeg = s.YawDeg,
                    Skills = s.Skills, Ambush = s.Ambush
                };
            }
            // The chamber, on every skill
            spawns[T.Spawns.Length] = new Shooter98GameSpawn {
                Enemy = "chamber", X = m.X(T.Chamber.Col), Z = m.Z(T.Chamber.Row), YawDeg = T.Chamber.YawDeg, Skills = 7
            };
            // Pickups copy the table one to one, with column and row converted to world X and Z
            // through the mission.
            Shooter98GamePickupSpawn[] pickups = new Shooter98GamePickupSpawn[T.Pickups.Length];
            for (int i = 0; i < pickups.Length; i++) {
                CoreMissionPickup p = T.Pickups[i];
                pickups[i] = new Shooter98GamePickupSpawn {
                    Kind = p.Kind, Amount = p.Amount, Arg = p.Arg,
                    X = m.X(p.Col), Z = m.Z(p.Row), Skills = p.Skills
                };
            }
            Shooter98GameObjective[] goals = new Shooter98GameObjective[T.Objectives.Length];
            for (int i = 0; i < goals.Length; i++) {
                CoreMissionObjective o = T.Objectives[i];
                // The text key joins the level id and the objective text, e.g. Id "a" and Text "b"
                // give "core.level.a.goal.b"; cell bounds go through Cz crosswise, as in
                // FindBlastDoor.
                goals[i] = new Shooter98GameObjective {
                    TextKey = "core.level." + T.Id + ".goal." + o.Text,
                    CellX = o.Col, CellZ = m.Cz(o.Row),
                    Kind = o.Kind, Arg = o.Arg,
                    X0 = o.C0, X1 = o.C1, Z0 = m.Cz(o.R1), Z1 = m.Cz(o.R0)
                };
            }

            // Grid building and world population are handed back to the mission as delegates, so
            // the shell calls them when it builds the level.
            return new Shooter98GameLevel {
                Id = T.Id,
                BuildGrid = m.BuildLevel,
                StartX = m.StartX, StartZ = m.StartZ, StartYawDeg = T.StartYawDeg,
                Spawns = spawns, Pickups = pickups,
                Populate = w => m.AddWorld(w.Sim),
                Objectives = goals,
                Things = T.Things
            };
        }

        public override void ConfigureRenderer(Shooter98Renderer r)
        {
            r.Sky = mission.Sky;
            r.SkyTop = 0;
            r.SkyTexelsPer360 = 1024;
            r.FadeLevelsPerMetre = 0.14f;
            r.FadeStart = 3f;
            r.MinLevel = 0;
        }

        // The step height comes from the mission table
        public override Shooter98SimConfig SimConfig()
        {
            // Move and turn timings are fixed here, while the step height comes from the mission.
            return new Shooter98SimConfig { StepHeight = mission.Table.StepHeight, WeaponSwitchTicks = 19,
                                            MoveAccelTicks = 3, MoveStopTicks = 6, TurnRampTicks = 4 };
        }

        public override void SetupSim(Shooter98Sim sim, Shooter98GameDifficulty d)
        {
            // Brains are set up for the chosen skill before anything spawns.
            CoreBrains.Setup(sim, d.Skill);
            // Kept so MessageKey can stamp impacts with the current tick; the ring is emptied so
            // marks from an earlier run are not drawn.
            impactSim = sim;
            impacts.Clear();
        }

        public override Shooter98Actor SpawnPlayer(Shooter98Sim sim, Shooter98GameLevel level, Shooter98GameDifficulty d)
        {
            // The level's yaw in degrees is converted to radians (0.017453292 is pi/180), e.g. 90
            // becomes about 1.571.
            Shooter98Actor a = sim.SpawnActor(level.StartX, level.StartZ, level.StartYawDeg * 0.017453292f,
                                              0.4f, 1.8f, 183);
            a.Team = 1;
            a.EyeHeight = 1.5f;
            a.Speed = 7f;
            a.RunSpeed = 10f;
            // Saved for MessageKey and PlayerDiedWithChamber, which need to tell the player apart
            // from other actors.
            playerIndex = a.Index;
            return a;
        }

        /// <summary>
        /// The level ends on the mission's own completion test, or when the player is dead and the
        /// chamber has already been destroyed.
        /// </summary>
        public override bool IsLevelComplete(Shooter98Sim sim) { return CoreLevelMission.IsComplete(sim) || PlayerDiedWithChamber(sim); }

        // A player who dies after the chamber has been destroyed still completes the level.
        bool PlayerDiedWithChamber(Shooter98Sim sim)
        {
            Shooter98Actor[] actors = sim.Actors;
            // The player counts as dead when health is 0 or less or the actor is not alive; an
            // index that is unset or out of range returns false.
            if (playerIndex < 0 || playerIndex >= actors.Length || actors[playerIndex].Health > 0 && actors[playerIndex].Alive)
                return false;
            // A destroyed chamber is a kind 4 actor that is still active but no longer alive.
            for (int i = 0; i < actors.Length; i++)
                if (actors[i].Kind == 4 && actors[i].Active && !actors[i].Alive) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // Title plate

        const int CoverScale = 4;
        const int CoverTop = 10;

        public override void DrawTitle(Shooter98Raster raster, int tick)
        {
            Shooter98TitleCover c = pal.Cover;
            // The cover is centred horizontally, e.g. a 320 wide raster with a cover 200 wide at
            // scale 4 is drawn from x = 60.
            c.DrawOnField(raster, (raster.Width - c.Width(CoverScale)) / 2, CoverTop, CoverScale);
        }


        public override Shooter98GameTitleLayout TitleLayout(int width)
        {
            // Title words go below the cover, and the tagline is placed at y = 190 whatever the
            // width.
            return new Shooter98GameTitleLayout { Words = Shooter98GameTitleWords.Below, TaglineY = 190 };
        }

        /// <summary>
        /// Fills the top 240 rows with the cover's field colour, whatever the raster's height.
        /// </summary>
        public override void DrawBackdrop(Shooter98Raster raster, int tick) { raster.FillRect(0, 0, raster.Width, 240, pal.Cover.Field); }

        // ------------------------------------------------------------------

        public override void DrawHud(Shooter98Raster raster, in Shooter98GameHudState s)
        {
            CoreHudState h = new CoreHudState();
            h.Health = s.Health;
            h.Armour = s.Armour;
            h.Ammo = s.Ammo;
            // The shell's slot is 1-based here, with 0 meaning no weapon and giving ammo kind 0,
            // so loadout is read at Slot - 1.
            h.AmmoKind = s.Slot > 0 ? CoreWeaponTable.HudAmmoKind(loadout[s.Slot - 1].Weapon) : 0;
            h.Weapon = s.Slot;
            h.WeaponsOwned = s.SlotsOwned;
            h.WeaponSlots = loadout.Length;
            // The held key bits are masked with the map's red key bit; the amber key is always
            // off.
            h.KeyRed = (s.Keys & mission.Table.KeyRed) != 0;
            h.KeyAmber = false;
            h.KeySlots = 1; // one keycard on this map
            h.MessageSlot = s.Message;
            h.MessageLines = s.MessageLines;
            // The pickup flash is drawn first, so the HUD is drawn over it.
            hud.DrawPickupFlash(raster, s.PickupTick);
            hud.Draw(raster, in h);
        }

        public override void DrawWorld(Shooter98GameFrame f)
        {
            Shooter98Renderer r = f.Renderer;
            Shooter98Level lv = f.World.Level;
            Shooter98Sim sim = f.World.Sim;
            int tick = f.PoseTick;

            // Props first
            CorePropPlacement[] ps = mission.Props;
            // Props are drawn at their placement yaw and lit from their cell; burning props add
            // fire, and non-barrel props also get a larger fire with smoke above it.
            for (int i = 0; i < ps.Length; i++) {
                CorePropPlacement p = ps[i];
                Shooter98Xform x = Shooter98Xform.FromPositionYaw(p.X, p.Y, p.Z, p.Yaw);
                r.DrawMesh(props.Get(p.Kind), in x, lv.LightAt(p.X, p.Z, 0), 0);
                if (p.Burning) {
                    if (p.Kind == CorePropKind.Barrel) fx.DrawFire(r, p.X, p.Y + 0.86f, p.Z, 0.62f, 0.95f, tick, i);
                    else { fx.DrawFire(r, p.X, p.Y + 0.8f, p.Z, 1.3f, 1.5f, tick, i); fx.DrawSmoke(r, p.X + 0.2f, p.Y + 2f, p.Z, tick, i, 3); }
                }
            }

            DrawPickups(r, sim, lv, tick);

            Shooter98Actor[] actors = sim.Actors;
            // The player's own actor and inactive actors are skipped; the chamber has its own
            // drawing path, and other kinds are drawn only if a model exists for them.
            for (int k = 0; k < actors.Length; k++) {
                Shooter98Actor a = actors[k];
                if (!a.Active || a == f.World.Player) continue;
                if (a.Kind == 4) DrawChamber(r, sim, lv, a, tick);
                else if (a.Kind > 0 && a.Kind < machines.Length && machines[a.Kind] != null)
                    DrawMachine(r, lv, a, machines[a.Kind], f.Looks[k], tick);
            }

            // Each live projectile is drawn as a flash whose frame alternates with the tick
            // parity.
            for (int i = 0; i < sim.Projectiles.Length; i++) {
                Shooter98Projectile pr = sim.Projectiles[i];
                if (pr.Active) fx.DrawWorldFlash(r, pr.X, pr.Y, pr.Z, tick & 1);
            }

            // Impacts are drawn against the current sim tick, so marks recorded at earlier ticks
            // can be shown by their age.
            impacts.Draw(fx, r, lv, f.Camera, sim.Tick);

            // The held weapon is drawn last, after the whole world.
            DrawViewWeapon(f, lv);
        }

        // Machines are never lit below level five.
        private static int MachineLight(Shooter98Level lv, float x, float z)
        {
            return System.Math.Max(lv.LightAt(x, z, 0), 5);
        }

        private void DrawMachine(Shooter98Renderer r, Shooter98Level lv, Shooter98Actor a,
                                  CoreMachineDef d, Shooter98GameActorLook look, int sceneTick)
        {
            // The attack is played from the moment it fires; the remainder of the machine's pause holds on its
            // last frame
            CoreMachineAnim which;
            int tick;
            int extraTick = -1;
            // Animations are chosen in priority order: destroyed, hit (only in AI state 4), fire
            // while its clip is still running, notice (only in AI state 1), move, then idle.
            if (look.DeathTick >= 0 || !a.Alive) {
                which = CoreMachineAnim.Destroyed;
                // An actor that is not alive but has no death tick yet starts at tick 0; extraTick
                // goes negative until the clip reaches ExplodeTick.
                tick = System.Math.Max(0, look.DeathTick);
                extraTick = tick - d.ExplodeTick;
            } else if (look.PainTick >= 0 && a.AiState == 4) {
                which = CoreMachineAnim.Hit;
                tick = look.PainTick;
            } else if (look.FireTick >= 0 && look.FireTick < d.Clip(CoreMachineAnim.Fire).TickCount) {
                which = CoreMachineAnim.Fire;
                tick = look.FireTick;
            } else if (look.AlertTick >= 0 && a.AiState == 1) {
                which = CoreMachineAnim.Notice;
                tick = look.AlertTick;
            } else if (look.Moving) {
                which = CoreMachineAnim.Move;
                // Move and idle loop on the scene tick; the other animations run from their own
                // start ticks.
                tick = sceneTick % d.Clip(CoreMachineAnim.Move).TickCount;
            } else {
                which = CoreMachineAnim.Idle;
                tick = sceneTick % d.Clip(CoreMachineAnim.Idle).TickCount;
            }

            Shooter98Clip clip = d.Clip(which);
            // Ticks past the end of the clip hold its last pose, e.g. a 10 tick clip at tick 14
            // shows pose 9.
            Shooter98Pose pose = clip.PoseAtTick(System.Math.Min(tick, clip.TickCount - 1));

            // The machine is lit two levels brighter for the first two ticks after it fires
            bool flare = which == CoreMachineAnim.Fire && tick - d.FireTick >= 0 && tick - d.FireTick < 2;
            // E.g. with d.FireTick = 5, fire ticks 5 and 6 are lit 2 levels brighter, capped at
            // the palette's top level.
            int light = System.Math.Min(pal.Palette.MaxLevel, MachineLight(lv, a.X, a.Z) + (flare ? 2 : 0));

            Shooter98Xform rootXform = Shooter98Xform.FromPositionYaw(a.X, a.Y, a.Z, a.Yaw);
            // Part transforms are computed once and reused for the muzzle, core and smoke points
            // below.
            Shooter98Xform[] worldXforms = r.ComputeParts(d.Model, pose, in rootXform);
            Dunk98Vec3 origin = new Dunk98Vec3(0, 0, 0);

            r.DrawModel(d.Model, pose, in rootXform, light, 0);

            if (flare) {
                Dunk98Vec3 m = worldXforms[d.MuzzlePart].Point(origin);
                fx.DrawWorldFlash(r, m.X, m.Y, m.Z, tick - d.FireTick);
            }

            if (which == CoreMachineAnim.Hit) {
                Dunk98Vec3 c = worldXforms[d.CorePart].Point(origin);
                fx.DrawSpark(r, c.X, c.Y, c.Z, tick);
            }
            // The explosion starts when the death clip reaches ExplodeTick, and fire and smoke
            // join 3 ticks later.
            if (which == CoreMachineAnim.Destroyed && extraTick >= 0) {
                Dunk98Vec3 c = worldXforms[d.CorePart].Point(origin);
                fx.DrawExplosion(r, c.X, c.Y, c.Z, extraTick, light);
                if (extraTick >= 3) {
                    // Smoke points are read into the shared scratch array, which holds 8 entries,
                    // so at most 8 smoke parts are drawn.
                    for (int p = 0; p < d.SmokeParts.Length && p < smokeScratch.Length; p++) smokeScratch[p] = worldXforms[d.SmokeParts[p]].Point(origin);
                    for (int p = 0; p < d.SmokeParts.Length && p < smokeScratch.Length; p++) {
                        Dunk98Vec3 v = smokeScratch[p];
                        fx.DrawFire(r, v.X, v.Y - 0.05f, v.Z, 0.45f, 0.65f, sceneTick, p * 2);
                        fx.DrawSmoke(r, v.X, v.Y + 0.5f, v.Z, sceneTick, p, light);
                    }
                }
            }
        }

        /// <summary>
        /// Reused across every DrawMachine call rather than allocated per frame.
        /// </summary>
        readonly Dunk98Vec3[] smokeScratch = new Dunk98Vec3[8];

        void DrawChamber(Shooter98Renderer r, Shooter98Sim sim, Shooter98Level lv, Shooter98Actor a, int sceneTick)
        {
            // Chamber drawing is handed to CoreChamber with the same minimum light as the
            // machines.
            CoreChamber.Draw(r, fx, chamber, sim, a, MachineLight(lv, a.X, a.Z), sceneTick);
        }

        private void DrawViewWeapon(Shooter98GameFrame f, Shooter98Level lv)
        {
            int slot = f.WeaponSlot; // 0..2 = pistol shotgun launcher, -1 = nothing
            CoreWeaponFrame wf;
            int sw = f.SwitchTick;
            int h = 4;
            // A switch takes 2 * h = 8 ticks: ticks 0 to 3 lower the previous weapon with
            // LowerFrame(sw), and ticks 4 to 7 raise the new one with LowerFrame(7 - sw), e.g. sw
            // = 5 gives frame 2.
            if (sw >= 0 && sw < 2 * h) {
                // Slot is replaced by the previous weapon here, so the lowering frames are drawn
                // with that weapon's view.
                if (sw < h && f.PrevWeaponSlot >= 0) {
                    slot = f.PrevWeaponSlot;
                    wf = views[slot].LowerFrame(sw);
                } else {
                    // With no weapon selected, the frame is taken from view 0, and the range check
                    // below then skips drawing.
                    wf = views[System.Math.Max(0, slot)].LowerFrame(2 * h - 1 - sw);
                }
            } else {
                // Outside a switch, the weapon shows its fire frame; with no slot, an empty frame
                // is used and nothing is drawn.
                wf = slot < 0 ? new CoreWeaponFrame() : views[slot].FireFrame(f.FireTick);
            }
            // Any slot outside the views array, including -1, draws nothing.
            if (slot < 0 || slot >= views.Length) return;

            CoreWeaponView v = views[slot];
            Shooter98Xform xf = v.ViewXform(in wf, f.BobTick);

            // The light is taken at the camera and lifted by the exposure the frame carries
            int light = CoreWeaponView.ViewLight(lv.LightAt(f.Camera.X, f.Camera.Z, 2), in wf, pal.Palette.MaxLevel);
            f.Renderer.DrawViewModel(v.Model, wf.Pose, in xf, light, 0);

            // The flash is drawn into the pixel buffer after the weapon
            fx.DrawViewFlash(f.Renderer.Raster, v, in xf, wf.Flash);
        }
    }
}

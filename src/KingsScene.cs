/*
 * Describes one rendered frame as data: the map, a fog grid, console state, the camera, a drag box
 * and a fixed pool of up to 256 reusable objects. Each Add method takes the next pooled object
 * through Next, which resets the common per-object fields. It then fills in what its type needs
 * and returns the object, so Select, Hp, Pose or State can be chained onto it. ComputeFog and
 * CollectSelection read back only the first ObjectCount objects.
 */
using System;

namespace InternetCafeIdle
{
    public enum KingsObjectType
    {
        Terrain,
        Building,
        Unit,
        Effect,
        Console,
    }

    // One object of the frame. Objects are reused from the scene's pool.
    public sealed class KingsSceneObject
    {
        public KingsObjectType Type;
        public KingsFaction Faction;
        public int Player;
        public SpaceRtsUnitKind Unit;
        public SpaceRtsBuildingKind Building;
        public KingsEffectKind Effect;
        public SpaceRtsAnim Anim;
        public KingsBuildingState BuildingState;
        public int Facing;
        public int Frame;
        public bool Carrying;
        public KingsResource Cargo;
        public KingsResource Tool;
        public bool Flat;
        public int Fade;
        public int X, Y, Height;  // anchor and height above it, world units
        public bool Selected;
        public int Health = 100;
        public int MaxHealth = 100;
        public bool Flash;
        public bool Ghost;        // placement preview

        /// <summary>
        /// Each setter returns the same object, so calls can be chained after an Add.
        /// </summary>
        public KingsSceneObject Select() { Selected = true; return this; }

        public KingsSceneObject Hp(int health, int max)
        {
            Health = health;
            MaxHealth = max;
            return this;
        }

        public KingsSceneObject Pose(SpaceRtsAnim anim, int frame)
        {
            Anim = anim;
            Frame = frame;
            return this;
        }

        public KingsSceneObject State(KingsBuildingState state, int frame)
        {
            BuildingState = state;
            Frame = frame;
            return this;
        }
    }

    // The complete visual description of one frame.
    public sealed class KingsScene
    {
        public const int MaxObjects = 256;

        public KingsMap Map;
        public KingsFog Fog;
        public readonly KingsConsoleState Console = new KingsConsoleState();

        public int CameraX;
        public int CameraY;
        public int Tick;

        /// <summary>
        /// Allocated once in the constructor. Only the first ObjectCount entries belong to the
        /// current frame, and lowering ObjectCount lets Next hand out the same instances again.
        /// </summary>
        public readonly KingsSceneObject[] Objects = new KingsSceneObject[MaxObjects];
        public int ObjectCount;

        // The dashed rubber-band box.
        public bool DragBox;
        public int DragX0, DragY0, DragX1, DragY1;

        public bool ShowConsole = true;

        public int ViewerPlayer;

        public KingsScene(KingsMap map)
        {
            Map = map;
            Fog = new KingsFog(map.Width, map.Height);
            Fog.Reset(2);
            // Filling the pool up front means Next never allocates.
            for (int i = 0; i < MaxObjects; i++) Objects[i] = new KingsSceneObject();
        }

        KingsSceneObject Next()
        {
            // Throws instead of overwriting once all 256 slots are in use.
            if (ObjectCount >= MaxObjects)
                throw new InvalidOperationException("KingsScene: more than " + MaxObjects + " objects");
            KingsSceneObject o = Objects[ObjectCount++];
            // Resets fields that an earlier use could have left set; Type, Faction, Player, the
            // kind fields, X, Y and Facing are not reset here.
            o.Height = 0;
            o.Health = 100;         // full bar, not the struct-default empty one
            o.MaxHealth = 100;
            o.Selected = false;
            o.Flash = false;
            o.Ghost = false;
            o.Carrying = false;
            o.Cargo = KingsResource.None;
            o.Tool = KingsResource.None;
            o.Flat = false;
            o.Fade = 0;
            o.Frame = 0;
            o.Anim = SpaceRtsAnim.Idle;
            o.BuildingState = KingsBuildingState.Complete;
            return o;
        }

        public KingsSceneObject AddUnit(KingsFaction faction, int player, SpaceRtsUnitKind kind,
            int x, int y, int facing = 4, SpaceRtsAnim anim = SpaceRtsAnim.Idle, int frame = 0)
        {
            KingsSceneObject o = Next();
            o.Type = KingsObjectType.Unit;
            o.Faction = faction;
            o.Player = player;
            o.Unit = kind;
            o.X = x;
            o.Y = y;
            o.Facing = facing;
            o.Anim = anim;
            o.Frame = frame;
            return o;
        }

        public KingsSceneObject AddBuilding(KingsFaction faction, int player, SpaceRtsBuildingKind kind,
            int tileX, int tileY, int frame = 0)
        {
            KingsSceneObject o = Next();
            int tiles = KingsArt.FootprintTiles(kind);
            o.Type = KingsObjectType.Building;
            o.Faction = faction;
            o.Player = player;
            o.Building = kind;
            // The anchor is the footprint's centre, not its corner.
            o.X = tileX * 16 + tiles * 16 / 2;
            o.Y = tileY * 16 + tiles * 16 / 2;
            o.Frame = frame;
            // Turrets start at facing 4 and every other building at 0.
            o.Facing = kind == SpaceRtsBuildingKind.Turret ? 4 : 0;
            return o;
        }

        public KingsSceneObject AddEffect(KingsEffectKind kind, int x, int y,
            int frame = 0, int facing = 0, int height = 0)
        {
            KingsSceneObject o = Next();
            o.Type = KingsObjectType.Effect;
            o.Effect = kind;
            o.X = x;
            o.Y = y;
            o.Frame = frame;
            o.Facing = facing;
            o.Height = height;
            return o;
        }

        // Put a world point in the middle of the view, clamped to the map.
        public void CenterCamera(int worldX, int worldY)
        {
            CameraX = worldX - KingsConsole.ViewWidth / 2;
            // For example, worldY 400 gives CameraY 400 - 178 = 222 before ClampCamera pulls it
            // back inside the map for a view ViewWidth wide and 356 high.
            CameraY = worldY - 356 / 2;
            Map.ClampCamera(ref CameraX, ref CameraY, KingsConsole.ViewWidth, 356);
        }

        // Reveal the fog around every unit and building of the player.
        public void ComputeFog(int player, int unitSight = 7, int buildingSight = 9)
        {
            // Visibility is cleared first, so only the current objects reveal anything; world
            // positions become tiles by dividing by 16.
            Fog.ClearVisible();
            for (int i = 0; i < ObjectCount; i++)
            {
                KingsSceneObject o = Objects[i];
                // Every non-effect object of the given player reveals fog, buildings with a
                // default radius of 9 and every other type with 7.
                if (o.Player == player && o.Type != KingsObjectType.Effect)
                    Fog.Reveal(o.X / 16, o.Y / 16,
                        o.Type == KingsObjectType.Building ? buildingSight : unitSight);
            }
        }

        // Copies the selected non-effect objects into `into` and returns how many.
        public int CollectSelection(KingsSceneObject[] into)
        {
            int count = 0;
            // The loop stops when `into` is full, so the count never exceeds its length. The
            // entries are references to the pooled objects themselves, so their contents change
            // when the pool is reused.
            for (int i = 0; i < ObjectCount && count < into.Length; i++)
            {
                if (Objects[i].Selected && Objects[i].Type != KingsObjectType.Effect)
                    into[count++] = Objects[i];
            }
            return count;
        }
    }
}

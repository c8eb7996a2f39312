/*
 * Describes one game frame as plain data for a renderer: a map, a fog grid sized to it, the camera
 * position, console state, and a fixed pool of 256 scene objects. The objects are allocated once
 * in the constructor and handed out in order by the Add methods through Next, which resets
 * per-placement fields; ObjectCount marks how many are live. The chainable methods on
 * SpaceRtsSceneObject adjust an object just added. ComputeFog and CollectSelection read only the
 * live objects, to fill the fog and a selection list.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// One object in a scene.
    /// </summary>
    public sealed class SpaceRtsSceneObject
    {
        public SpaceRtsObjectType Type;
        public SpaceRtsFaction Faction;
        public int Player;                 // owner, whose team colors it wears
        public SpaceRtsUnitKind Unit;
        public SpaceRtsBuildingKind Building;
        public SpaceRtsEffectKind Effect;
        public SpaceRtsAnim Anim;
        public SpaceRtsBuildingState BuildingState;
        public int Facing;
        public int Frame;                  // pose or animation frame
        public bool Carrying;
        /// <summary>
        /// World pixels, 16 to a tile, as AddBuilding and ComputeFog convert them.
        /// </summary>
        public int X;
        public int Y;                      // world px
        public int Height;                 // px above the ground
        public int Health = 100;
        public int MaxHealth = 100;
        public bool Selected;
        public bool Flash;
        public bool Ghost;

        // Builders, so a hand-placed snapshot reads as one sentence.
        public SpaceRtsSceneObject Select() { Selected = true; return this; }
        public SpaceRtsSceneObject Hp(int health, int max) { Health = health; MaxHealth = max; return this; }
        public SpaceRtsSceneObject Pose(SpaceRtsAnim anim, int frame) { Anim = anim; Frame = frame; return this; }
        /// <summary>
        /// Sets the building state and reuses Frame as the frame within that state.
        /// </summary>
        public SpaceRtsSceneObject State(SpaceRtsBuildingState state, int frame) { BuildingState = state; Frame = frame; return this; }
    }

    /// <summary>
    /// One frame of the game as data: the world, the viewer's fog, the camera, the
    /// console's own state, and the objects.
    /// </summary>
    public sealed class SpaceRtsScene
    {
        public const int MaxObjects = 256;

        public SpaceRtsMap Map;
        public SpaceRtsFog Fog;
        public int CameraX;
        public int CameraY;
        public int Tick;
        public int ViewerPlayer;
        public readonly SpaceRtsConsoleState Console = new SpaceRtsConsoleState();
        /// <summary>
        /// Every slot is filled in the constructor; entries past ObjectCount are spare objects
        /// still holding whatever they last held.
        /// </summary>
        public readonly SpaceRtsSceneObject[] Objects = new SpaceRtsSceneObject[MaxObjects];
        public int ObjectCount;

        // The drag-selection box.
        public bool DragBox;
        public int DragX0;
        public int DragY0;
        public int DragX1;
        public int DragY1;

        public bool ShowConsole = true;

        /// <summary>
        /// Every slot gets its object here, so Next hands out existing objects and never allocates.
        /// </summary>
        public SpaceRtsScene(SpaceRtsMap map)
        {
            Map = map;
            Fog = new SpaceRtsFog(map.Width, map.Height);
            Fog.Reset(2);
            for (int i = 0; i < MaxObjects; i++)
            {
                Objects[i] = new SpaceRtsSceneObject();
            }
        }

        private SpaceRtsSceneObject Next()
        {
            if (ObjectCount >= MaxObjects)
            {
                throw new InvalidOperationException("SpaceRtsScene: more than " + MaxObjects + " objects");
            }
            // A slot may be reused, so height, health, flags, frame, anim and building state are
            // reset here rather than carried over from its last use; the Add methods set the rest.
            SpaceRtsSceneObject o = Objects[ObjectCount++];
            o.Height = 0;
            o.Health = 100;
            o.MaxHealth = 100;
            o.Selected = false;
            o.Flash = false;
            o.Ghost = false;
            o.Carrying = false;
            o.Frame = 0;
            o.Anim = SpaceRtsAnim.Idle;
            o.BuildingState = SpaceRtsBuildingState.Complete;
            return o;
        }

        public SpaceRtsSceneObject AddUnit(SpaceRtsFaction faction, int player, SpaceRtsUnitKind kind, int x, int y, int facing = 4, SpaceRtsAnim anim = SpaceRtsAnim.Idle, int frame = 0)
        {
            SpaceRtsSceneObject o = Next();
            o.Type = SpaceRtsObjectType.Unit;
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

        /// <summary>Buildings sit at the center of their footprint.</summary>
        public SpaceRtsSceneObject AddBuilding(SpaceRtsFaction faction, int player, SpaceRtsBuildingKind kind, int tileX, int tileY, int frame = 0)
        {
            SpaceRtsSceneObject o = Next();
            int tiles = SpaceRtsArt.FootprintTiles(kind);
            o.Type = SpaceRtsObjectType.Building;
            o.Faction = faction;
            o.Player = player;
            o.Building = kind;
            // Centers on the footprint: tile 3 with a 2-tile footprint gives 3 * 16 + 2 * 16 / 2 =
            // 64.
            o.X = tileX * 16 + tiles * 16 / 2;
            o.Y = tileY * 16 + tiles * 16 / 2;
            o.Frame = frame;
            // Turrets start at facing 4, every other building at 0.
            o.Facing = kind == SpaceRtsBuildingKind.Turret ? 4 : 0;
            return o;
        }

        public SpaceRtsSceneObject AddEffect(SpaceRtsEffectKind kind, int x, int y, int frame = 0, int facing = 0, int height = 0)
        {
            SpaceRtsSceneObject o = Next();
            o.Type = SpaceRtsObjectType.Effect;
            o.Effect = kind;
            o.X = x;
            o.Y = y;
            o.Frame = frame;
            o.Facing = facing;
            o.Height = height;
            return o;
        }

        /// <summary>Center the playfield view on a world point, clamped to the map.</summary>
        public void CenterCamera(int worldX, int worldY)
        {
            CameraX = worldX - SpaceRtsConsole.ViewWidth / 2;
            // The playfield is ViewWidth by 350 pixels; world y 600 puts CameraY at 425 before
            // ClampCamera keeps the view on the map.
            CameraY = worldY - 350 / 2;
            Map.ClampCamera(ref CameraX, ref CameraY, SpaceRtsConsole.ViewWidth, 350);
        }

        /// <summary>
        /// Reveal what [player] can see: the sight range around each of its units and
        /// buildings.
        /// </summary>
        public void ComputeFog(int player, int unitSight = 7, int buildingSight = 9)
        {
            // Visible tiles are cleared first so only current sight remains; effects and other
            // players' objects reveal nothing.
            Fog.ClearVisible();
            for (int i = 0; i < ObjectCount; i++)
            {
                SpaceRtsSceneObject o = Objects[i];
                if (o.Player != player || o.Type == SpaceRtsObjectType.Effect)
                {
                    continue;
                }
                // Sight is centered on the object's tile: X 100 falls in tile 6.
                Fog.Reveal(o.X / 16, o.Y / 16, o.Type == SpaceRtsObjectType.Building ? buildingSight : unitSight);
            }
        }

        /// <summary>Every selected object in the scene, up to the length of [into].</summary>
        public int CollectSelection(SpaceRtsSceneObject[] into)
        {
            int n = 0;
            // Stops once [into] is full, and effects never count even when selected; the return
            // value is how many entries were written.
            for (int i = 0; i < ObjectCount && n < into.Length; i++)
            {
                if (Objects[i].Selected && Objects[i].Type != SpaceRtsObjectType.Effect)
                {
                    into[n++] = Objects[i];
                }
            }
            return n;
        }
    }
}

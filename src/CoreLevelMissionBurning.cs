/*
 * Defines one level entirely as static data. The data is a 124-row by 40-column glyph grid (Rows)
 * with Ceilings and Lights grids of the same shape, and a legend that maps each glyph to heights,
 * textures, light and solidity. Around it sit lists of movers, one switch, one trigger, pickups,
 * spawns, props and objectives. Table turns all of this into a CoreMissionTable on first read and
 * caches it. The parts are tied together by cell coordinates, by Tag values and by positions in
 * the Movers array, so editing one usually means checking the others.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Has no instance state: every member is a constant, a readonly grid array, a builder method
    /// or the cached table.
    /// </summary>
    public static class CoreLevelMissionBurning
    {
        /// <summary>
        /// Copied into the table's Id. The name and briefing keys in Build spell the same word as
        /// literals, so changing Id alone leaves those keys as they are.
        /// </summary>
        public const string Id = "streets";
        /// <summary>
        /// The gate's KeyMask, the key objective's Arg and t.KeyRed all use this value. The key
        /// pickup in Pickups passes a literal 1 as its Arg, so changing KeyRed also means editing
        /// that pickup.
        /// </summary>
        public const int KeyRed = 1;
        /// <summary>
        /// Tags link a switch or trigger Arg to a mover's Tag. TagGate happens to equal KeyRed, but
        /// the gate is opened by use with the key, not through a tag.
        /// </summary>
        public const int TagGate = 1;
        public const int TagInnerDoor = 2;
        /// <summary>
        /// The only switch in Build passes this as its Arg with an Open action, which is the only
        /// way the blast door is opened, since that mover is not use-activated.
        /// </summary>
        public const int TagBlastDoor = 3;
        /// <summary>
        /// The trigger in Build passes this as its Arg with an Activate action.
        /// </summary>
        public const int TagLift = 5;

        /// <summary>
        /// Backing cache for Table; it stays null until the first read calls Build.
        /// </summary>
        private static CoreMissionTable table;
        // wall texture slots
        const int Brick=0, Win=1, Dark=2, Conc=3, Asph=4, Walk=7, Rub=8, Girder=10;

        /// <summary>
        /// Builds the table on the first read and returns that same reference on every later read.
        /// All callers therefore share one CoreMissionTable, and a change one caller makes to it is
        /// seen by the others.
        /// </summary>
        public static CoreMissionTable Table { get { return table ?? (table=Build()); } }

        /// <summary>
        /// Fills the table in a single pass. Nothing inside Build depends on assignment order, but
        /// the indexes in Objectives and Things depend on the element order that Movers returns.
        /// </summary>
        static CoreMissionTable Build()
        {
            var t=new CoreMissionTable();
            t.Id=Id; t.NameKey="core.level.streets.name"; t.BriefingKey="core.level.streets.briefing";
            // Legend supplies the cell type for each glyph. Every glyph that Rows uses, from the
            // 'P' walls to the 'D' gate cells and the 'L' lift cells, has a matching Symbol there.
            t.Rows=Rows; t.Ceilings=Ceilings; t.Lights=Lights; t.Cells=Legend();
            // the gate needs the red key; the switch opens the blast door; the trigger strip raises the lift.
            t.Movers=Movers();
            // The switch sits on the 'Y' wall cell at column 6 of row 13, the same row as the
            // blast door's 'BB' cells at columns 18 and 19. Its Arg of TagBlastDoor selects the
            // third entry of Movers.
            t.Switches=new[]{ new CoreMissionSwitch{ Col=6, Row=13, Action=Shooter98ActionKind.Open, Arg=TagBlastDoor } };
            // Rectangle bounds are inclusive. Columns 5 to 6 and rows 20 to 21 are exactly the
            // four 'L' lift cells, so the trigger area is the lift floor itself, matching the lift
            // mover's own C0 to C1 and R0 to R1.
            t.Triggers=new[]{ new CoreMissionTrigger{ C0=5, R0=20, C1=6, R1=21, Action=Shooter98ActionKind.Activate, Arg=TagLift, Once=false } };
            t.Pickups=Pickups();
            t.Spawns=Spawns();
            t.Props=Props();
            // The start uses .5 offsets and sits near the bottom of the grid: row 118, column 33
            // is an 'a' walkway cell. The core chamber is at the top, in rows 1 to 12.
            t.StartCol=33.5f; t.StartRow=118.5f; t.StartYawDeg=0f;
            // The chamber point lies on the 'k' floor inside the rectangle that the 'blast'
            // objective checks, and near the 'core' objective marker at (19, 5).
            t.Chamber=new CoreMissionChamber{ Col=19f, Row=5.5f, YawDeg=180f };
            t.KeyRed=KeyRed;
            // The gate and switch objectives use Arg 0, matching Movers[0] (the gate) and the
            // single switch. Marker positions sit on their targets. The key marker at (36, 41) is
            // the cell of the key pickup at (36.5, 41.5), and the gate marker at (18, 29) is the
            // middle of the three 'D' cells. The blast area, columns 11 to 27 and rows 1 to 12, is
            // the 'k' floor between the 'K' walls at columns 10 and 28.
            t.Objectives=new[]{
                new CoreMissionObjective{ Text="key", Col=36, Row=41, Kind=Shooter98GameObjectiveKind.KeyHeld, Arg=KeyRed },
                new CoreMissionObjective{ Text="gate", Col=18, Row=29, Kind=Shooter98GameObjectiveKind.MoverOpen, Arg=0 },
                new CoreMissionObjective{ Text="switch", Col=6, Row=13, Kind=Shooter98GameObjectiveKind.SwitchUsed, Arg=0 },
                new CoreMissionObjective{ Text="blast", Col=18, Row=13, Kind=Shooter98GameObjectiveKind.Area, C0=11, R0=1, C1=27, R1=12 },
                new CoreMissionObjective{ Text="core", Col=19, Row=5, Kind=Shooter98GameObjectiveKind.TargetDead, Arg=4 } };
            // use prompts for the gate, the switch and the blast door
            t.Things=new[]{
                new Shooter98GameThing{ Kind=Shooter98GameThingKind.Mover, Index=0, UseKey="core.use.gate", LockedKey="core.use.gate_locked", DoneKey="core.level.streets.line.gate" },
                new Shooter98GameThing{ Kind=Shooter98GameThingKind.Switch, Index=0, UseKey="core.use.switch" },
                new Shooter98GameThing{ Kind=Shooter98GameThingKind.Mover, Index=2, LockedKey="core.use.blast" } };
            // Things refer to Movers by position: Index 0 is the gate, which gets use, locked and
            // done prompts, and Index 2 is the blast door, which gets only a locked prompt because
            // it is not use-activated.
            return t;
        }
        /// <summary>
        /// A solid cell with the same texture on wall, floor, ceiling, lower and upper faces and a
        /// fixed light of 3. Heights and Walkable are not set here.
        /// </summary>
        static CoreCellType Wall(char s,int tex){ return new CoreCellType{Symbol=s,Solid=true,WallTex=tex,FloorTex=tex,CeilingTex=tex,LowerTex=tex,UpperTex=tex,Light=3}; }
        /// <summary>
        /// An open-sky cell with the ceiling fixed at 9 and ceiling and upper textures fixed at 3,
        /// so only floor height, floor and lower textures, light and walkability vary per glyph.
        /// Walkability defaults to true, and 'R', 'T' and 'b' pass false.
        /// </summary>
        static CoreCellType Sky(char s,float fl,int ftex,int ltex,int light,bool walk=true){ return new CoreCellType{Symbol=s,Sky=true,Floor=fl,Ceiling=9f,FloorTex=ftex,CeilingTex=3,WallTex=0,LowerTex=ltex,UpperTex=3,Light=light,Walkable=walk}; }
        /// <summary>
        /// A roofed cell with every height, texture and light given explicitly. Walkable is always
        /// true, so a Room glyph cannot be marked blocked.
        /// </summary>
        static CoreCellType Room(char s,float fl,float ce,int ftex,int ctex,int wtex,int ltex,int utex,int light){ return new CoreCellType{Symbol=s,Floor=fl,Ceiling=ce,FloorTex=ftex,CeilingTex=ctex,WallTex=wtex,LowerTex=ltex,UpperTex=utex,Light=light,Walkable=true}; }
        /// <summary>
        /// Builds on Room with the floor forced to 0, a girder ceiling texture and wall texture 12,
        /// then sets PegEdges. How far the cell moves comes from the matching CoreMissionMover, not
        /// from this cell type.
        /// </summary>
        static CoreCellType Mover(char s,float ce,int ftex,int ltex,int utex,int light){ var c=Room(s,0f,ce,ftex,Girder,12,ltex,utex,light); c.PegEdges=true; return c; }

        // ---- glyph legend -------------------------------------------------------------------
        static CoreCellType[] Legend()
        {
            // The step glyphs are built with Room, not Sky, so they have a 6-unit roof like the
            // 'g' and 'G' floors. They climb in 0.5 steps: in row 14, 'GGGGG321g' reads floor 2,
            // 1.5, 1.0, 0.5, 0 from the 'G' platform down to the 'g' floor.
            var sky1=Room('1',0.5f,6f,13,Girder,12,12,12,3); // step 0.5
            var sky2=Room('2',1.0f,6f,13,Girder,12,12,12,3); // step 1.0
            var sky3=Room('3',1.5f,6f,13,Girder,12,12,12,3); // step 1.5
            // Lift cells start at floor 0 under a 6-unit roof. The lift mover's High of 2 equals
            // the floor of the 'G' platform in the rows just above it, so the raised lift is level
            // with that platform.
            var lift=Mover('L',6f,15,15,12,5);
            // Walkability is set per glyph and does not follow floor height. 'R' at floor 1.0 is
            // blocked, while 'm' at 1.5 is walkable. 'D' and 'd' share identical settings and
            // differ only in symbol, so the two door movers can be told apart in the grid.
            return new[]{
              // solid walls
              Wall('#',Brick), Wall('W',Win), Wall('w',Dark), Wall('C',Conc), Wall('S',9), Wall('P',12), Wall('X',20), Wall('K',16), Wall('Y',18),
              Sky('.',0f,4,3,3), Sky(':',0f,11,3,3), Sky('|',0f,5,3,3), Sky('-',0f,6,3,3),
              Sky(',',0.15f,7,3,3), Sky('_',0.3f,3,3,3), Sky('r',0.5f,8,8,3), Sky('R',1.0f,8,8,3,false),
              Sky('m',1.5f,8,8,3), Sky('T',3.5f,8,8,3,false), Sky('b',0.75f,3,3,3,false),
              // ground walkway, dim light
              Sky('a',0f,4,3,2),
              // colonnade interior
              Room('n',0.15f,3f,7,3,0,3,2,1), Room('o',0f,4.5f,4,Girder,3,3,3,1), Room(';',0.15f,4.5f,7,Girder,3,3,3,1),
              Room('f',0f,4.5f,13,Girder,12,12,12,3), Room('g',0f,6f,13,Girder,12,12,12,3), Room('G',2f,6f,13,Girder,12,12,12,4),
              sky1, sky2, sky3, lift,
              // core chamber floor + gate, inner flank door and blast door cells
              Room('k',0f,8f,17,Girder,16,16,16,4), Mover('D',4.5f,13,12,14,3), Mover('d',4.5f,13,12,14,3), Mover('B',6f,17,16,19,4),
            };
        }

        /// <summary>
        /// Element order matters: Objectives and Things refer to index 0 (gate) and index 2 (blast
        /// door). Each door's High equals its glyph's ceiling in Legend: 4.5 for 'D' and 'd', 6 for
        /// 'B'. Rectangles are inclusive cell ranges. The gate's columns 17 to 19 on row 29 are the
        /// three 'D' cells, and the inner door's columns 31 to 32 on row 24 are the 'dd' pair. Only
        /// the gate has a KeyMask, and only the inner door and lift have AutoReturn.
        /// </summary>
        static CoreMissionMover[] Movers() { return new[]{
            // card gate — opens with the red key
            new CoreMissionMover{Kind=CoreMoverKind.Door,C0=17,R0=29,C1=19,R1=29,Low=0f,High=4.5f,Speed=2.5f,Tag=TagGate,KeyMask=KeyRed,WaitTicks=105,UseActivated=true,AutoReturn=false},
            // inner flank door — use it, auto-returns
            new CoreMissionMover{Kind=CoreMoverKind.Door,C0=31,R0=24,C1=32,R1=24,Low=0f,High=4.5f,Speed=3f,Tag=TagInnerDoor,KeyMask=0,WaitTicks=140,UseActivated=true,AutoReturn=true},
            // dark passage blast door — the switch at (6,13) opens it
            new CoreMissionMover{Kind=CoreMoverKind.Door,C0=18,R0=13,C1=19,R1=13,Low=0f,High=6f,Speed=2f,Tag=TagBlastDoor,KeyMask=0,WaitTicks=105,UseActivated=false,AutoReturn=false},
            // lift: raised by the trigger strip over the same cells
            new CoreMissionMover{Kind=CoreMoverKind.Lift,C0=5,R0=20,C1=6,R1=21,Low=0f,High=2f,Speed=2f,Tag=TagLift,KeyMask=0,WaitTicks=175,UseActivated=false,AutoReturn=true},
        };}

        /// <summary>
        /// Shared builder for every pickup. Skills defaults to 7 and is stored unchanged. Arg is 0
        /// for health and shells, 2 for rockets and 1 for the key.
        /// </summary>
        static CoreMissionPickup Pick(Shooter98PickupKind kind, int amount, int arg, float col, float row, int skills=7) { return new CoreMissionPickup{Kind=kind,Amount=amount,Arg=arg,Col=col,Row=row,Skills=skills}; }
        /// <summary>
        /// Every health pickup gives a fixed 31, and the helper takes no amount parameter.
        /// </summary>
        static CoreMissionPickup Health(float col, float row, int skills=7) { return Pick(Shooter98PickupKind.Health,31,0,col,row,skills); }
        /// <summary>
        /// Shells are Ammo with Arg 0 and a fixed amount of 7.
        /// </summary>
        static CoreMissionPickup Shells(float col, float row, int skills=7) { return Pick(Shooter98PickupKind.Ammo,7,0,col,row,skills); }
        /// <summary>
        /// Rockets are Ammo with Arg 2. Amount comes before skills in the parameter list, so
        /// Rockets(17.5f,14.5f,5) gives 5 rockets instead of 3 and keeps skills at 7.
        /// </summary>
        static CoreMissionPickup Rockets(float col, float row, int amount=3, int skills=7) { return Pick(Shooter98PickupKind.Ammo,amount,2,col,row,skills); }
        /// <summary>
        /// Grouped by area of the level. Armour appears in two forms: 100 with Arg 500 in the
        /// landing bay and the dark service route, and 62 with Arg 0 everywhere else. The single
        /// Key pickup at (36.5, 41.5) is the item the gate's KeyMask waits for.
        /// </summary>
        static CoreMissionPickup[] Pickups() { return new[]{
            // landing bay
            Pick(Shooter98PickupKind.Weapon,8,1,37,115), Pick(Shooter98PickupKind.Weapon,4,3,37,118), Shells(36.5f,114.5f), Rockets(36.5f,117.5f),
            Pick(Shooter98PickupKind.Armour,100,500,33.5f,114.5f), Health(30.5f,110.5f),
            // first access estate
            Pick(Shooter98PickupKind.Armour,62,0,34.5f,108.5f), Health(12.5f,107.5f), Shells(20.5f,107.5f), Health(6.5f,102.5f), Health(11,94), Shells(11,97), Health(21.5f,88.5f), Shells(27.5f,86.5f), Health(33.5f,87.5f), Health(12.5f,75.5f),
            // first flank
            Pick(Shooter98PickupKind.Armour,62,0,22.5f,75.5f), Shells(16.5f,82.5f), Health(20.5f,79.5f), Health(34.5f,80.5f), Shells(33.5f,74.5f), Health(35.5f,71.5f), Health(28.5f,68.5f),
            // gate panel loft
            Health(16.5f,61.5f), Shells(22.5f,66.5f), Pick(Shooter98PickupKind.Armour,62,0,19.5f,62.5f), Health(24.5f,68.5f), Health(22,58), Shells(22,61), Health(6,60), Shells(9,60),
            // card pocket + ground route
            Health(36.5f,52.5f), Pick(Shooter98PickupKind.Armour,62,0,4.5f,39.5f), Health(3.5f,41.5f), Pick(Shooter98PickupKind.Key,0,1,36.5f,41.5f), Health(26.5f,48.5f), Shells(31.5f,44.5f), Pick(Shooter98PickupKind.Armour,62,0,34.5f,42.5f), Health(19.5f,44.5f), Shells(14.5f,48f), Health(9.5f,33.5f), Shells(30.5f,33.5f),
            // garage floors
            Health(17.5f,36.5f), Health(26.5f,37.5f), Health(17.5f,32.5f), Pick(Shooter98PickupKind.Armour,62,0,13.5f,36.5f), Shells(12.5f,27.5f), Health(24.5f,27.5f), Health(20.5f,28.5f), Health(27.5f,27.5f), Pick(Shooter98PickupKind.Armour,62,0,28.5f,25.5f),
            // rooftop sniper path
            Rockets(36.5f,26.5f), Rockets(35.5f,25.5f), Rockets(35.5f,27.5f), Health(33.5f,16.5f), Health(33.5f,22.5f), Shells(12.5f,22.5f), Rockets(32.5f,19f), Health(21.5f,15.5f), Pick(Shooter98PickupKind.Armour,62,0,25.5f,22.5f), Health(6,17.5f), Rockets(5,18.5f), Rockets(7,18.5f),
            // dark service route
            Pick(Shooter98PickupKind.Armour,100,500,4.5f,15.5f), Rockets(17.5f,14.5f,5), Rockets(20.5f,14.5f,5), Health(19,15.5f), Rockets(12.5f,12.5f,5), Rockets(25.5f,12.5f,5), Health(19,11.5f),
        };}

        /// <summary>
        /// Scout, Carrier and Drone differ only in Kind (1, 2, 3). Arguments are column, row, yaw
        /// in degrees and skills. Unlike the pickup helpers, skills has no default here.
        /// </summary>
        static CoreMissionSpawn Scout(float c,float r,float y,int s) { return new CoreMissionSpawn{Kind=1,Col=c,Row=r,YawDeg=y,Skills=s}; }
        static CoreMissionSpawn Carrier(float c,float r,float y,int s) { return new CoreMissionSpawn{Kind=2,Col=c,Row=r,YawDeg=y,Skills=s}; }
        static CoreMissionSpawn Drone(float c,float r,float y,int s) { return new CoreMissionSpawn{Kind=3,Col=c,Row=r,YawDeg=y,Skills=s}; }
        /// <summary>
        /// Grouped by area, with yaw values of 0, 90, -90 or 180 and skills of 7, 6 or 4. Two
        /// scouts have AsAmbush applied to the spawn built in place, so their result is what goes
        /// into the array.
        /// </summary>
        static CoreMissionSpawn[] Spawns() { return new[]{
            // landing bay
            Scout(30.5f,106.5f,180,7), Scout(33.5f,104.5f,180,6), Drone(29.5f,110.5f,180,6),
            // first access estate + exterior corners
            Scout(16.5f,107.5f,90,7), Drone(11.5f,106.5f,90,4), Scout(6.5f,100.5f,180,6), Scout(17.5f,87.5f,-90,7), Scout(23.5f,86.5f,-90,6), Scout(28.5f,88.5f,-90,4), Scout(12.5f,77.5f,90,6), Drone(21.5f,75.5f,180,7), Scout(34.5f,82.5f,180,7), Scout(32.5f,76.5f,180,6), Carrier(33,80,180,6),
            // first flank/gate loft
            Scout(27.5f,67.5f,90,7), Scout(21.5f,68.5f,90,6), Scout(31.5f,51.5f,-90,4), Scout(25.5f,53.5f,-90,7), Scout(10.5f,53.5f,90,6),
            // card pocket ground route
            Scout(33.5f,44.5f,-90,6), Scout(28.5f,41.5f,180,7).AsAmbush(), Scout(36.5f,47.5f,-90,4),
            // garage floors
            Scout(11.5f,35.5f,90,7), Scout(22.5f,31.5f,180,4), Carrier(22.5f,34.5f,180,6), Drone(14.5f,26.5f,180,7), Drone(22.5f,26.5f,180,4),
            // rooftop and service corners
            Drone(30.5f,21.5f,180,6), Drone(6.5f,16.5f,180,6), Scout(27.5f,19.5f,-90,7).AsAmbush(), Carrier(29.5f,16.5f,180,7), Carrier(20,19,180,6), Drone(14.5f,4.5f,180,7), Drone(23.5f,4.5f,180,7), Scout(14.5f,10.5f,0,4), Scout(23.5f,10.5f,0,4),
        };}

        /// <summary>
        /// Burning defaults to false and DY to 0, so Prop(kind, c, r, yaw) gives an unlit prop at
        /// floor level. Cars pass -0.75 and pylons -3.5 to sit below the floor.
        /// </summary>
        static CoreMissionProp Prop(CorePropKind k,float c,float r,float y,bool burn=false,float dy=0f) { return new CoreMissionProp{Kind=k,Col=c,Row=r,YawDeg=y,Burning=burn,DY=dy}; }
        /// <summary>
        /// Nothing elsewhere in this class refers to props by index, so entries can be reordered. A
        /// few positions use off-centre fractions, such as the barrel at (4.35, 46.2) and the
        /// consoles at rows ending in .35.
        /// </summary>
        static CoreMissionProp[] Props() { return new[]{
            // wrecked cars, set slightly into the ground
            Prop(CorePropKind.Car,8,52,90,true,-0.75f), Prop(CorePropKind.Car,16,49,10,true,-0.75f), Prop(CorePropKind.Car,16,40,5,true,-0.75f), Prop(CorePropKind.Car,30,46,100,false,-0.75f),
            Prop(CorePropKind.Car,13,34,20,true,-0.75f), Prop(CorePropKind.Car,20,33,100,true,-0.75f), Prop(CorePropKind.Car,27,34,70,false,-0.75f),
            Prop(CorePropKind.Car,15,87,85,true,-0.75f), Prop(CorePropKind.Car,26,88,100,false,-0.75f), Prop(CorePropKind.Car,36,78,8,true,-0.75f), Prop(CorePropKind.Car,25,67,95,false,-0.75f), Prop(CorePropKind.Car,31,109,80,false,-0.75f), Prop(CorePropKind.Car,32,116,15,true,-0.75f), Prop(CorePropKind.Car,31,120,100,false,-0.75f), Prop(CorePropKind.Car,13,79,30,false,-0.75f), Prop(CorePropKind.Car,21,81,-20,true,-0.75f),
            // pylons, sunk below the floor
            Prop(CorePropKind.Pylon,11.5f,31.5f,0,false,-3.5f), Prop(CorePropKind.Pylon,34.5f,45.5f,8,false,-3.5f),
            // burning barrels
            Prop(CorePropKind.Barrel,15.5f,60.5f,0,true), Prop(CorePropKind.Barrel,19.5f,55.5f,0,true), Prop(CorePropKind.Barrel,20.5f,49.5f,0,true), Prop(CorePropKind.Barrel,10.5f,36.5f,0,true),
            Prop(CorePropKind.Barrel,29.5f,31.5f,0,true), Prop(CorePropKind.Barrel,3.5f,52.5f,0,true), Prop(CorePropKind.Barrel,30.5f,53.5f,0,true), Prop(CorePropKind.Barrel,28.5f,48.5f,0,true),
            Prop(CorePropKind.Barrel,35.5f,41.5f,0,true), Prop(CorePropKind.Barrel,3.5f,39.5f,0,true), Prop(CorePropKind.Barrel,24.5f,52.5f,0,true), Prop(CorePropKind.Barrel,22.5f,36.5f,0,true),
            // unlit barrels
            Prop(CorePropKind.Barrel,4.35f,46.2f,40),
            Prop(CorePropKind.Barrel,32.5f,47.5f,0),
            Prop(CorePropKind.Barrel,10.6f,36.1f,30),
            // far flank and rooftop deck
            Prop(CorePropKind.Barrel,18.5f,88.5f,0,true), Prop(CorePropKind.Barrel,31.5f,87.5f,0,true), Prop(CorePropKind.Barrel,34.5f,75.5f,0,true), Prop(CorePropKind.Barrel,33.5f,68.5f,0,true), Prop(CorePropKind.Barrel,16.5f,79.5f,0,true), Prop(CorePropKind.Barrel,8.5f,92.5f,0,true), Prop(CorePropKind.Barrel,35.5f,84.5f,0,true), Prop(CorePropKind.Barrel,33.5f,104.5f,0,true), Prop(CorePropKind.Barrel,35.5f,110.5f,0,true), Prop(CorePropKind.Barrel,29.5f,118.5f,0,true), Prop(CorePropKind.Barrel,30.5f,106.5f,0),
            Prop(CorePropKind.TrafficLight,27.5f,103.5f,90), Prop(CorePropKind.Barrel,17.5f,67.5f,0,true), Prop(CorePropKind.Barrel,24.35f,88.2f,20), Prop(CorePropKind.Barrel,30.6f,70.4f,0),
            // traffic lights along the ground route
            Prop(CorePropKind.TrafficLight,20.5f,50.5f,0), Prop(CorePropKind.TrafficLight,14.5f,54.5f,180), Prop(CorePropKind.TrafficLight,9.5f,30.5f,90), Prop(CorePropKind.TrafficLight,30.5f,85.5f,90), Prop(CorePropKind.TrafficLight,14.5f,65.5f,180),
            // consoles near the chamber
            Prop(CorePropKind.Console,22.5f,25.35f,180), Prop(CorePropKind.Console,14,14.35f,180), Prop(CorePropKind.Console,24,14.35f,180),
        };}

        // ---- the grid ------------------------------------------------------------------------
        // one legend glyph per cell
        public static readonly string[] Rows=new[]{
"PPPPPPPPPPKKKKKKKKKKKKKKKKKKKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkXkkkkkkkkkkkXkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkXkkkkkkkkkkkXkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPPPPPKkkkkkkkkkkkkkkkkkKPPPPPPPPPPP","PPPPPPYPPPKKKKKKKKBBKKKKKKKKKPPPPPPPPPPP","PPPPGGGGG321gggggggggggggggggggggggPPPPP","PPPPGGGGG321gggggggggggggggggggggggPPPPP","PPPPGGGGGggggggggggggggggggggggggggPPPPP","PPPPGGGGGggggggXXgggggggXXgggggggggPPPPP","PPPPGGGGGggggggXXgggggggXXgggggggggPPPPP","PPPPGGGGGggggggggggggggggggggggggggPPPPP","PPPPgLLggggggggggggggggggggggggggggPPPPP","PPPPgLLggggggggggggXXggggggggggggggPPPPP","PPPPgggggggggggggggXXggggggggggggggPPPPP","PPPPgggggggggggggggggggggggggggggggPPPPP","PPPPPPPPPPPPPPPPPPPPPPPPPPPPPPPddPPPPPPP","PPPPPPPPPPPPfffffffffffffPggggggggggggPP","PPPPPPPPPPPPffffffffffffffgggXggggggggPP","PPPPPPPPPPPPffffffffffffffggggggggXgggPP","PPPPPPPPPPPPfffffffffffffPggggggggggggPP","PPPPPPPPPPPPPPPPPDDDPPPPPPPPPPPPPPPPPPPP",
"#########,,,,,,,,,,,,,,,,,,,,,,#########","#########,.T..bb........bb....,w########","#########,.........RR.........,w########","########W,..RR.....RR.....RR..,#########","#########,..RR............RR..,#########","########w,....................,#########","########w,....................,W########","####w#Ww#,,,,,.......,,,,,,,,,,#########","##aaaaaaaWw###,..|..,w#Ww###w#W#########","##aaaaaRR####w,RR|..,#####Ww###w#Ww#####","#WaaaaaRRw###w,RR|..,####_____________##","##aaaaaaaw####,..|..,####_rr______rr__##","####aaaWw####C;ooooo;C###_rr___#__rr__##","###Waaa######CCoooooCC##W___________rrW#","####aaaw#####C;ooooo;C###____##_______##","###waaaw######,..|..,w#Ww____RR___T___w#","###waaa####Snn,..|..,________RR___w___w#","####aaa####Snn,bb|..,__________RR_____##","####aaa#######,RR|..,##w#__#___RR_____##","#w##aaaWw###w#,RR|..,Ww##_____________##",
"#,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,w","w......RR...........................rr.w","w------RR---bb----------------------rRR#","#.........................bb........rr.#","#,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,#",
"##w#Ww###w#Ww#,..|..,##w#Ww###w#Ww###w##","##############,..|..,W##################","##############,..|..,nnS################","####w#Ww#####W,..|..,nnS################","###wmmmmmmm###,..|..,w##################","###wmmmmmmmmRr,..|..,nnS################","####mmmmmmmmRr,..|..,nnS################","####Ww###w#Ww#,..|..,###################","##############,..|..,###################","#############W,..|..,##Ww##w###Ww#Ww####","#############w,,,,,,,,,,,,,,,,,,,,,,,,##","##############..........RR............##","##############----------RR------------W#",
"#############w...............bb.......w#","##############,,,,,,,,,,,,,,,,,,,,,,,,##","##############w##w###Ww#Ww##w##,..|..,W#","###############################,..|..,w#","##########w###Ww#Ww##w###W#####,..|..,##","########Waaaaaaaaaaaaaaarr####W,bb|..,##","########waaaaaaaaaaaaaaarr####w,..|..,w#","#########aaaaaaaaaaaaaaaaa#####,..|..,##","########WaaaaaaaaaaaaaaaaaW###W,..|..,##","########waaaaaaaaaaaaaaaaaw###w,..|RR,##",
"#########aaaRRaaaaaaaaaaaa#####,..|RR,W#","#########aaaRRaaaaaaaaaaaaW####,..|..,w#","########waaaaaaaaaaaRRaaaaw###w,..|..,##","#########aaaaaaaaaaaRRaaaa#####,..|..,W#","#########rraaaaaaaaaaaaaaa#####,..|..,w#","#########rraaaaaaaaaaaaaaaw####,..|..,##","#####Ww#Ww##w##aaaaa###w###Ww##,..|..,##",
"###,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,w#","##W...........RR.............bb.......##","##w-----------RR---------RR-----------##","###......................RR...........##","###,,,,,bb,,,,,,,,,,,,,,,,,,,,,,,,,,,,W#",
"#####aaa#Ww##w###Ww#Ww##w###Ww#Ww##w####","###aaaaaaaW#############################","###aaaaaaaw#############################",
"###aaabbaannS###########################","##WaaaaaaannS###########################","##waaaaaaaw#############################","###rraaaaannS###########################","##WrraaaaannS###########################",
"###CCaaaCC##############################","###C;ooo;C##############################",
"###C;ooo;C##############################","###C;ooo;C##############################","###C;ooo;C####################Ww#Ww#####","###C;ooo;C#################Waaaaaaaaw###",
"###C;ooo;CCCCCCCCCCCCCCCCCCCaaaaaaaa####","###C;;;;;;;;;;;;;;;;;;;;;;;;aaaaaabb####","###Cooooooooooooooooooooooooaaaaaaaa####","###CooooooooooooooooooooooooaaaaaaaaW###",
"###CooooooooooooooooooooooooaaRRaaaaw###","###C;;;;;;;;;;;;;;;;;;;;;;;;aaRRaaaa####","###CCCCCCCCCCCCCCCCCCCCCCCCCaaaaabbaW###",
"###########################Waaaaaaaaw###","###########################waaCCCCCC####","############################aaaaaaaa####","###########################WaaaaaaaannS#","###########################waaaRRaaannS#","############################aaaRRaaa####",
"############################aaaaaaaannS#","###########################waaaaaaaannS#","############################aaRRaaaaw###",
"############################aaRRaaaa####","############################w##w###W####","########################################","########################################"
        };
        /// <summary>
        /// Has the same shape as Rows, 124 strings of 40 characters, so one row and column index
        /// addresses the same cell in both. Most characters are '.', with blocks of '7' and two
        /// short runs of '6'.
        /// </summary>
        public static readonly string[] Ceilings=new[]{
"........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................",
"........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................",
"........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................",
"........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................",
"..7777777...............................","..7777777...............................","..7777777...............................","..7777777.....6666666...................","..7777777...............................","..7777777...............................","..7777777...............................","..7777777.....6666666...................","..7777777............7777...............","..7777777............7777...............","..7777777...............................","..7777777...............................",
"........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................",
"........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................","........................................",
"........................................","........................................","........................................",
".........777777777777777................",".........777777777777777................",".........77777777777777777..............",".........77777777777777777..............",".........77777777777777777..............",".........777..777777777777..............",".........777..777777777777..............",".........77777777777..7777..............",".........77777777777..7777..............","...........777777777777777..............","...........777777777777777..............","...............77777....................",
"........................................","........................................","........................................","........................................","........................................",
".....777................................","...7777777..............................","...7777777..............................","...777..77..............................","...7777777..............................","...7777777..............................",".....77777..............................",".....77777..............................",".....777................................",
"........................................","........................................","........................................","........................................",
"............................77777777....","............................77777777....","............................777777......","............................77777777....","............................77777777....","............................77..7777....","............................77..7777....","............................77777..7....","............................77777777....","............................77..........","............................77777777....",
"............................77777777....","............................777..777....","............................777..777....","............................77777777....","............................77777777....","............................77..7777....","............................77..7777....",
"........................................","........................................","........................................"
        };
        /// <summary>
        /// Also 124 strings of 40 characters, matching Rows cell for cell. Digits from 1 to 7
        /// appear in blocks among the '.' cells. Around the chamber in rows 4 to 9, for example,
        /// they step from 4 at the edge to 5 and then 6 in the middle.
        /// </summary>
        public static readonly string[] Lights=new[]{
"........................................","...........44444444444444444............","...........44444444444444444............","...........44444444444444444............","...........44445555555554444............","...........44445566666554444............","...........44445566666554444............","...........44445566666554444............","...........44445566666554444............","...........44445555555554444............","...........44444444444444444............","...........44444444444444444............","...........44444444444444444............","........................................","....5555544444444444444444444444444.....",
"....5555544444444444444444444444444.....","....5555544444555544444555544444444.....","....5555544444555544444555544444444.....","....5555544444555544444555544444444.....","....5555544444555544444555544444444.....","....4554444444444455554444444444444.....","....4554444444444455554444444444444.....","....4444444444444455554444444444444.....","....4444444444444455554444444444444.....","...............................44.......",
"............44444444444444444455554444..","............44444444444444444455554444..","............44444444444444444455554444..","............44444444444444444455554444..","........................................",".........3333333333333333334555.........",".........3333333335555533334565.........",".........3355555335666533334555.........",".........3356665335676533334444.........",".........4456765335666544333333.........",
".........5556665335555554333333.........",".........5655555333345654333333.........",".........5554333333345554333333.........","..5554334.....55555.4...................","..5654333.....56665.....................","..5554333.....56765..............45554..","..4444333.....56665..............45654..","....222.......5555511............45554..","....222.......1111111............44444..","....222.......1111111...................",
"....222.................................","....222...................44444.........","....222.......555554444...45554.........","....222.......5666555.....4.654.........","....222.......5676556.....45554.........",".4444455555...56665555444444444.........",".4555456665...5555544445554.44444.......",".4565456765...........45654.45554.......",".4555456665......4444445554.45654.......",".4444455555......4555444444.45554.......",
".................4565...................",".................4555...................",".................44444..................","..............4444......................","..............5554......................",".............45654......................",".............45554......................","..............4444......................","........................................","........................................",
"...............44444....................","...............45554...........44444....","...............45654...........45554....","...............45554...........45654....","...............44444...........45554....","...............................44444....","........................................","........................................",
"................................44444...","................................45554...","................................456544..","................................455555..","..............44444.............445775..","..............4555444444.........45775..","..............4565455554.........45555..","..............4555457754.........44444..","..............4444457754................","..................455554.........44444..",
"..................444444.........45554..","...............444...............45654..","............455554...........444445554..","............457754444........455544444..","............457755554........45654......","............455555654........45554......","............444445554........44444......",
"......44................................","......4555..............................","......4565..............................","......45554.............................","......44444.............................","........................................","........................................","........................................","........................................","....33333...............................",
"....33333...............................","....44544...............................","....33333...............................","....33333......................45554....","....44544...................44445654....","....33333433333433333433334345555554....","....33333433333433333433334345654444....","....33333533333533333533335345554.......","....33333433333433333433334344444444....","....333334333334333334333343.....455....",
".................................456....",".................................455....","........................................",".............................444444.....",".............................455554.....",".............................457754.....","............................4457754.....","............................5555554.....","............................5654444.....","............................5554........",
"............................4444........","........................................","........................................","........................................"
        };
    }
}

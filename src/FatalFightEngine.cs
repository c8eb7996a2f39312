/*
 * Poses a sixteen-bone fighter, draws pixel-art spark effects and builds and paints a flat stone
 * arena. FatalFightSkeleton.Solve turns a pose and body measurements into skeleton-frame
 * transforms in Local: the spine is a parent chain, the arms are forward chains off the chest, and
 * the legs are two-bone solves toward sole targets. Solve then mirrors and offsets those
 * transforms into Bones. Its point, height and hurt-box queries read Local and Body, so Solve must
 * run before any of them. FatalFightSparks parses its text sheets once in its constructor and
 * blits the frame chosen by a spark's age; FatalFightStageFlat builds its meshes once and redraws
 * them on each floor pass.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
	/// <summary>
	/// Holds one solved pose. The index constants fix the array layout, and SolveArm and SolveLeg
	/// rely on each limb's three bones being consecutive: upper, middle, end.
	/// </summary>
	public sealed class FatalFightSkeleton
	{
		public const int Pelvis    = 0;
		public const int Abdomen   = 1;
		public const int Chest     = 2;
		public const int Head      = 3;
		public const int RUpperArm = 4;
		public const int RForearm  = 5;
		public const int RFist     = 6;
		public const int LUpperArm = 7;
		public const int LForearm  = 8;
		public const int LFist     = 9;
		public const int RThigh    = 10;
		public const int RShin     = 11;
		public const int RFoot     = 12;
		public const int LThigh    = 13;
		public const int LShin     = 14;
		public const int LFoot     = 15;
		public const int BoneCount = 16;

		// Drawn faces right; facing left is one mirror about the wall-plane, so the
		// two sides are the same code and cannot end up different.
		private static readonly Dunk98Mat3 BodyBase = Dunk98Mat3.RotY(90f);

		/// <summary>
		/// Per-bone transforms in the fighter's own frame, before facing and the rootX/rootY
		/// arguments are applied; every query below reads these.
		/// </summary>
		public readonly Dunk98Xform[] Local = new Dunk98Xform[BoneCount];
		/// <summary>
		/// Local with the facing mirror and root offset composed in front, rebuilt on each Solve.
		/// </summary>
		public readonly Dunk98Xform[] Bones = new Dunk98Xform[BoneCount];
		public FatalFightBody Body;
		/// <summary>
		/// Solve keeps this at exactly 1 or -1, and ToWorld multiplies X by it.
		/// </summary>
		public int Facing = 1;
		public float RootX, RootY;
		// How far each leg's solve left the sole from where the pose asked for it.
		public float RFootError, LFootError;

		/// <summary>
		/// Order matters: the spine must be finished before SolveArm reads Local[Chest], and the
		/// pelvis must be set before SolveLeg reads it for the hips. The pose's own RootX/RootY
		/// place the pelvis inside Local, while the rootX/rootY arguments enter only through the
		/// facing flip and ToWorld.
		/// </summary>
		public void Solve(FatalFightPose pose, FatalFightBody body, float rootX, float rootY, int facing)
		{
			Body = body;
			RootX = rootX;
			RootY = rootY;
			// Zero and any positive value both count as facing right, so Facing is never zero.
			Facing = facing < 0 ? -1 : 1;

			// Only the pelvis takes an absolute orientation; abdomen, chest and head each multiply
			// onto their parent, so turning the pelvis carries everything above it.
			Dunk98Mat3 pelvisOrientation = BodyBase.Mul(Dunk98Mat3.YawPitchRoll(pose.PelvisYaw, pose.PelvisPitch, pose.PelvisRoll));
			Local[Pelvis] = new Dunk98Xform(pelvisOrientation, new Dunk98Vec3(pose.RootX, pose.RootY + pose.PelvisY, 0f));
			// Each spine offset runs up the parent's Y axis: PelvisTop above the pelvis, then
			// Abdomen, then NeckY.
			Local[Abdomen] = Local[Pelvis].Mul(new Dunk98Xform(Dunk98Mat3.YawPitchRoll(pose.AbdomenYaw, pose.AbdomenPitch, pose.AbdomenRoll), new Dunk98Vec3(0f, body.PelvisTop, 0f)));
			Local[Chest] = Local[Abdomen].Mul(new Dunk98Xform(Dunk98Mat3.YawPitchRoll(pose.ChestYaw, pose.ChestPitch, pose.ChestRoll), new Dunk98Vec3(0f, body.Abdomen, 0f)));
			Local[Head] = Local[Chest].Mul(new Dunk98Xform(Dunk98Mat3.YawPitchRoll(pose.HeadYaw, pose.HeadPitch, pose.HeadRoll), new Dunk98Vec3(0f, body.NeckY, 0f)));

			// The side sign mirrors the shoulder offset and the outward and twist angles, so equal
			// pose values move the two arms as mirror images.
			SolveArm(RUpperArm, 1f, pose.RArmFwd, pose.RArmOut, pose.RArmTwist, pose.RElbow, pose.RWrist, body);
			SolveArm(LUpperArm, -1f, pose.LArmFwd, pose.LArmOut, pose.LArmTwist, pose.LElbow, pose.LWrist, body);

			// Both feet are placed relative to the pose's root position.
			Dunk98Vec3 root = new Dunk98Vec3(pose.RootX, pose.RootY, 0f);
			// Adding root puts the pose's foot targets in the same frame as the pelvis. Each error
			// is zero unless the leg's reach had to be clamped.
			RFootError = SolveLeg(RThigh, 1f, pose.RFoot + root, pose.RFootOut, pose.RFootPitch, pose.RKneeOut, body);
			LFootError = SolveLeg(LThigh, -1f, pose.LFoot + root, pose.LFootOut, pose.LFootPitch, pose.LKneeOut, body);

			// The mirror and the root shift form one transform composed in front of every Local
			// bone, so Bones differs from Local only by that flip and offset.
			Dunk98Xform facingFlip = new Dunk98Xform(Dunk98Mat3.Mirror(Facing), new Dunk98Vec3(rootX, rootY, 0f));
			for (int bone = 0; bone < BoneCount; bone++)
				Bones[bone] = facingFlip.Mul(Local[bone]);
		}

		/// <summary>
		/// Builds upper arm, forearm and fist at upperIndex, +1 and +2 as a forward chain; no
		/// target is solved. Each later segment hangs the previous segment's length down its
		/// parent's -Y.
		/// </summary>
		private void SolveArm(int upperIndex, float side, float fwd, float outward, float twist, float elbow, float wrist, FatalFightBody body)
		{
			// The arm hangs straight down at rest and every animation drives it from
			// that line.
			Dunk98Mat3 shoulder = Dunk98Mat3.RotX(-fwd).Mul(Dunk98Mat3.RotZ(side * outward)).Mul(Dunk98Mat3.RotY(side * twist));
			Local[upperIndex] = Local[Chest].Mul(new Dunk98Xform(shoulder, new Dunk98Vec3(side * body.ShoulderHalfWidth, body.ShoulderY, 0f)));
			// Elbow and wrist negate their angles about X just as the shoulder negates fwd, so all
			// three bends share one sign convention.
			Local[upperIndex + 1] = Local[upperIndex].Mul(new Dunk98Xform(Dunk98Mat3.RotX(-elbow), new Dunk98Vec3(0f, -body.UpperArm, 0f)));
			Local[upperIndex + 2] = Local[upperIndex + 1].Mul(new Dunk98Xform(Dunk98Mat3.RotX(-wrist), new Dunk98Vec3(0f, -body.Forearm, 0f)));
		}

		// Two-bone solve from the hip to the ankle that puts the sole on its target.
		// The knee bends toward the foot's facing, turned by kneeOut. Returns how far
		// the ankle ended up from where the sole asked for it.
		private float SolveLeg(int thighIndex, float side, Dunk98Vec3 sole, float footOut, float footPitch, float kneeOut, FatalFightBody body)
		{
			// The hip is a point HipHalfWidth along the pelvis's X axis, so pelvis turn, roll and
			// height all move it.
			Dunk98Vec3 hip = Local[Pelvis].Apply(new Dunk98Vec3(side * body.HipHalfWidth, 0f, 0f));

			// foot is the unpitched foot orientation: a 90-degree turn like BodyBase, splayed by
			// footOut and mirrored for the left leg. footAngle adds the pitch.
			Dunk98Mat3 foot = Dunk98Mat3.RotY(90f + side * footOut);
			Dunk98Mat3 footAngle = foot.Mul(Dunk98Mat3.RotX(footPitch));

			// Chooses the pivot on the sole: positive pitch rocks on the toe (ToeFront ahead),
			// negative on the heel (HeelBack behind), and zero on the point under the ankle.
			float heelZ = footPitch > 0f ? body.ToeFront : (footPitch < 0f ? -body.HeelBack : 0f);
			Dunk98Vec3 ankleToMiddle = new Dunk98Vec3(0f, -body.AnkleHeight, heelZ);
			Dunk98Vec3 realise = new Dunk98Vec3(0f, 0f, heelZ);
			// Holds that pivot fixed. foot*realise moves from the target to the pivot on the flat
			// foot, and subtracting the pitched ankle-to-pivot vector climbs back to the ankle.
			// With zero pitch, a turn about Y keeps height, so the ankle lands AnkleHeight
			// straight above the target.
			Dunk98Vec3 ankle = sole + foot.Mul(realise) - footAngle.Mul(ankleToMiddle);

			float thigh = body.Thigh, shin = body.Shin;
			Dunk98Vec3 hipToAnkle = ankle - hip;
			float distance = hipToAnkle.Length();
			// The cap stops just short of full length so the knee triangle never goes flat; with
			// thigh and shin of 0.45 it is 0.89955. The 0.05 floor keeps the division by reach
			// below away from zero.
			float maxReach = (thigh + shin) * 0.9995f;
			float reach = distance > maxReach ? maxReach : (distance < 0.05f ? 0.05f : distance);
			// A target at the hip has no direction, so the leg then points straight down.
			Dunk98Vec3 axis = distance > 0.00001f
				? hipToAnkle * (1f / distance)
				: new Dunk98Vec3(0f, -1f, 0f);

			// This is the law of cosines: along is the knee's distance from the hip along the
			// axis, and across is its offset from that axis. With thigh = shin = 0.5 and reach
			// 0.6, along = 0.3 and across = 0.4.
			float along = (thigh * thigh - shin * shin + reach * reach) / (2f * reach);
			// The Max yields 0 when along exceeds thigh, as with a very short reach and a thigh
			// shorter than the shin, and absorbs rounding.
			float across = (float)Math.Sqrt(Math.Max(0f, thigh * thigh - along * along));
			// The knee bends toward the foot's forward axis with its component along the leg
			// removed, so footOut also steers the knee.
			Dunk98Vec3 pivot = foot.Az;
			Dunk98Vec3 front = pivot - axis * Dunk98Vec3.Dot(pivot, axis);
			// When the foot points straight along the leg that projection vanishes, and world X
			// projected off the axis is used instead.
			if (front.Length() < 0.0001f)
				front = new Dunk98Vec3(1f, 0f, 0f) - axis * axis.X;
			front = front.Normalized();
			// This spins the bend direction about the leg axis; -side makes the same kneeOut turn
			// the two knees in mirror-image directions.
			if (kneeOut != 0f)
				front = Dunk98Mat3.RotateAbout(front, axis, -side * kneeOut);

			Dunk98Vec3 knee = hip + axis * along + front * across;
			// crossing is where the shin really ends. It equals the ankle unless reach was
			// clamped, and the foot is placed here rather than at the target.
			Dunk98Vec3 crossing = hip + axis * reach;

			// Leg bones are set directly in the skeleton frame rather than multiplied onto a
			// parent. Thigh and shin share one front vector, so both lie in one bend plane.
			Local[thighIndex] = new Dunk98Xform(Dunk98Mat3.FromDownFront(knee - hip, front), hip);
			Local[thighIndex + 1] = new Dunk98Xform(Dunk98Mat3.FromDownFront(crossing - knee, front), knee);
			Local[thighIndex + 2] = new Dunk98Xform(footAngle, crossing);

			// Example: a target 1.2 from the hip with thigh + shin = 1.0 gives reach 0.9995 and an
			// error of 0.2005.
			return (crossing - ankle).Length();
		}

		/// <summary>
		/// Half a fist length down the fist bone's -Y, in Local's frame; pass the result through
		/// ToWorld for a root-relative, facing-aware point.
		/// </summary>
		public Dunk98Vec3 FistCentre(bool right)
		{
			return Local[right ? RFist : LFist].Apply(new Dunk98Vec3(0f, -Body.Fist * 0.5f, 0f));
		}

		public Dunk98Vec3 FootTip(bool right)
		{
			// The tip sits half the ankle height below the foot origin; SoleHeight measures at the
			// full ankle height instead.
			return Local[right ? RFoot : LFoot].Apply(new Dunk98Vec3(0f, -Body.AnkleHeight * 0.5f, Body.ToeFront));
		}

		// The heel is the other end of the sole from the toe.
		public Dunk98Vec3 Heel(bool right)
		{
			return Local[right ? RFoot : LFoot].Apply(new Dunk98Vec3(0f, -Body.AnkleHeight * 0.5f, -Body.HeelBack));
		}

		// The knee joint is where the shin begins.
		public Dunk98Vec3 Knee(bool right)
		{
			return Local[right ? RShin : LShin].T;
		}

		public Dunk98Vec3 HeadCentre()
		{
			// 0.55 of HeadHeight up the head's Y axis. The head hurt box and LowestPoint's head
			// bottom (centre minus half the height) are both placed from this point.
			return Local[Head].Apply(new Dunk98Vec3(0f, Body.HeadHeight * 0.55f, 0f));
		}

		// Height of a foot's lowest point among heel, ball and toe.
		public float SoleHeight(bool right)
		{
			// Tests three points a full AnkleHeight below the ankle, because pitch can make any
			// one of heel, ball or toe the lowest.
			Dunk98Xform f = Local[right ? RFoot : LFoot];
			float y = -Body.AnkleHeight;
			float heel = f.Apply(new Dunk98Vec3(0f, y, -Body.HeelBack)).Y;
			float ball = f.Apply(new Dunk98Vec3(0f, y, Body.BallFront)).Y;
			float toe = f.Apply(new Dunk98Vec3(0f, y, Body.ToeFront)).Y;
			return Math.Min(heel, Math.Min(ball, toe));
		}

		public float LowestSole()
		{
			return Math.Min(SoleHeight(true), SoleHeight(false));
		}

		/// <summary>
		/// Lowest Y reached in Local's frame, with each joint padded by a rough radius: 0.06 below
		/// the knees, half a fist below the fists, 0.1 below the pelvis and half a head below the
		/// head centre.
		/// </summary>
		public float LowestPoint()
		{
			float lowest = Math.Min(LowestSole(), Math.Min(Local[RShin].T.Y - 0.06f, Local[LShin].T.Y - 0.06f));
			lowest = Math.Min(lowest, Math.Min(FistCentre(true).Y - Body.Fist * 0.5f, FistCentre(false).Y - Body.Fist * 0.5f));
			lowest = Math.Min(lowest, Local[Pelvis].T.Y - 0.1f);
			lowest = Math.Min(lowest, HeadCentre().Y - Body.HeadHeight * 0.5f);
			return lowest;
		}

		public Dunk98Vec3 ToWorld(Dunk98Vec3 local)
		{
			// Mirrors X by Facing and adds the root from the last Solve, leaving Z unchanged.
			return new Dunk98Vec3(RootX + Facing * local.X, RootY + local.Y, local.Z);
		}

		// Writes three boxes from `start`: the head, the torso, and the lower body.
		// Returns how many were written.
		public int FitHurtBoxes(FatalFightBox[] destination, int start)
		{
			// All three boxes are fitted from Local points, so they are in the fighter's own frame
			// with X unmirrored. destination must have room up to start + 2.
			Dunk98Vec3 head = HeadCentre();
			// The head box is sized from half the head height plus 0.02, with the first size
			// narrowed to 85 percent of it.
			float capsule = Body.HeadHeight * 0.5f + 0.02f;
			destination[start] = FatalFightBox.Around(head.X, head.Y, capsule * 0.85f, capsule);

			// Gathers pelvis, chest, the neck base at ShoulderY in the chest frame and both
			// shoulders, each with its own padding.
			FatalFightBox torso = FatalFightBox.Empty;
			torso = torso.Include(Local[Pelvis].T, 0.12f);
			torso = torso.Include(Local[Chest].T, 0.13f);
			torso = torso.Include(Local[Chest].Apply(new Dunk98Vec3(0f, Body.ShoulderY, 0f)), 0.12f);
			// Both shoulders widen the torso box.
			torso = torso.Include(Local[RUpperArm].T, 0.06f);
			torso = torso.Include(Local[LUpperArm].T, 0.06f);
			destination[start + 1] = torso;

			// The lower box reaches from the pelvis through knees and feet down to
			// the lowest sole.
			FatalFightBox lower = FatalFightBox.Empty;
			lower = lower.Include(Local[Pelvis].T, 0.1f);
			lower = lower.Include(Knee(true), 0.07f);
			lower = lower.Include(Knee(false), 0.07f);
			lower = lower.Include(Local[RFoot].T, 0.07f);
			lower = lower.Include(Local[LFoot].T, 0.07f);
			// Pulls the bottom down to the lowest sole, so a pitched heel or toe that the ankle
			// points miss stays inside the box.
			lower.Y0 = Math.Min(lower.Y0, LowestSole());
			destination[start + 2] = lower;

			// Always three, so a caller can advance start by the result.
			return 3;
		}
	}

	/// <summary>
	/// Keeps one Sheet per kind. Draw and DrawOne pick a frame from age at 15 frames a second, and
	/// DrawFrame writes glyphs straight into the raster's colour array through that sheet's ramp.
	/// </summary>
	public sealed class FatalFightSparks : FatalFightSparkPainter
	{
		// Kinds: 0 light hit, 1 block, 2 heavy hit, 3 dust.

		// The sheets are built once, with every frame a fixed rectangle, so drawing
		// one is a clipped blit.
		private static readonly string[][] HitLightFrames = new string[][]
		{
			new string[]
			{ ".............", "......2......", "......1......", "...2..1......", "....2.1..2...", ".....111.....",
			  ".211111111...", "....11111.2..", "...2.111.....", "......1.2....", "......1......", "......2......",
			  "............." },
			new string[]
			{ "......3......", "......2......", ".3....1...3..", "..2...2..2...", "...1.....1...", "....2...2....",
			  "3221.....1223", "....2...2....", "...1.....1...", "..2...2...2..", ".3....1....3.", "......2......",
			  "......3......" },
			new string[]
			{ "......4......", ".............", "4.....3....4.", ".3.........3.", "..2.......2..", ".............",
			  "43.........34", ".............", "..2.......2..", ".3....3....3.", "4...........4", ".............",
			  "......4......" },
			new string[]
			{ ".............", ".............", "c...........c", ".b.........b.", ".............", ".............",
			  "b...........b", ".............", ".............", ".b....c....b.", ".............", ".............",
			  "............." }
		};

		private static readonly string[][] HitHeavyFrames = new string[][]
		{
			new string[]
			{ ".....................", "..........2..........", ".........212.........", "...2.....111......2..",
			  "....21...111....12...", ".....211.111..112....", "......21111111112....", ".......111111111.....",
			  "......11111111111....", "..22111111111111111..", "211111111111111111122", "..2211111111111111...",
			  "......11111111111....", ".......111111111.....", ".....2111111111112...", "....211..111..1112...",
			  "...2.....111....12...", ".........111.....2...", ".........212.........", "..........2..........",
			  "....................." },
			new string[]
			{ "..........3..........", "..3.......2.......3..", "...2......1......2...", "....1.....1.....1....",
			  ".....1...222...1.....", "......1.2...2.1......", ".......2.....2.......", "......2.......2......",
			  ".....2.........2.....", "....2...........2....", "3211.............1123", "....2...........2....",
			  ".....2.........1.....", "......2.......2......", ".......2.....2.......", "......1.2...2.1......",
			  ".....1...222...1.....", "....1.....1......1...", "...2......1.......2..", "..3.......2........3.",
			  "..........3.........." },
			new string[]
			{ "..3..................", ".2........3.......3..", "..........2.......2..", "...2.............2...",
			  ".....................", ".....2.........2.....", "........2...2........", ".....................",
			  "......2.......2......", ".....................", "32...2.........2...23", ".....................",
			  "......2.......2......", ".....................", "........2...2........", ".....2.........2.....",
			  ".....................", "...2.............2...", "..........2..........", "..3.......2.......3..",
			  "..........3.........." },
			new string[]
			{ "3....................", ".....................", "..2.......3.......3..", ".....................",
			  "....2...........2....", ".....................", ".....................", ".......3.....3.......",
			  ".....................", ".....................", "2...3...........3..2.", ".....................",
			  ".....................", ".......3.....3.......", ".....................", ".....................",
			  "....2...........2....", ".....................", "..3.......3.......2..", ".....................",
			  "..........3.........." },
			new string[]
			{ ".....................", "c....................", "..........c..........", "..b...............b..",
			  ".....................", ".....................", ".....................", ".....................",
			  ".....................", ".....................", "b..c............c..b.", ".....................",
			  ".....................", ".....................", ".....................", ".....................",
			  ".....................", "...c.............b...", ".....................", "..........c..........",
			  "....................." }
		};

		private static readonly string[][] BlockFrames = new string[][]
		{
			new string[]
			{ "...............", "...............", "...............", ".......2.......", "......212......",
			  ".....21112.....", "...221111122...", ".....21112.....", "......212......", ".......2.......",
			  "...............", "...............", "..............." },
			new string[]
			{ "...............", "...............", ".......1.......", "......121......", ".....12.21.....",
			  "....12...21....", "..112.....211..", "....12...21....", ".....12.21.....", "......121......",
			  ".......1.......", "...............", "..............." },
			new string[]
			{ ".......2.......", "......2.3......", ".....2...3.....", "....3.....2....", "...2...........",
			  "..3.........2..", ".2...........3.", "..2.........3..", "...........2...", "....2.....3....",
			  ".....3...2.....", "......3.2......", ".......3......." },
			new string[]
			{ ".......c.......", "...............", ".....b...c.....", "...............", "...b.......c...",
			  "...............", "c.............b", "...............", "...c.......b...", "...............",
			  ".....c...b.....", "...............", ".......b......." }
		};

		private static readonly string[][] DustFrames = new string[][]
		{
			new string[]
			{ "................................", "................................", "................................",
			  "................................", "................................", "................................",
			  "................................", "..............4114..............",
			  "..........44111221144...........", "......441122223332211144........",
			  "....44122333333333333221144.....", "...44443333344444433333444444..." },
			new string[]
			{ "................................", "................................", "................................",
			  "................................", "................................",
			  "....4114...............4114.....", "...412214.............412214....",
			  "..41223214...........41232214...", ".4122333214.........4123332214..",
			  ".4123333324.........4233333214..", "..43333334...........43333334...",
			  "...444444.............444444...." },
			new string[]
			{ "................................", "................................", "..4114....................4114..",
			  ".412214..................412214.", "41222314................41322214",
			  "4123332a4..............4a2333214", "4133333b................b3333314", ".4433c4..................4c3344.",
			  "...c.c....................c.c...", "................................",
			  "................................", "................................" },
			new string[]
			{ "..bbb......................bbb..", ".bccdb....................bdccb.", "bcc3cdb..................bdc3ccb",
			  ".dcccd....................dcccd.", "..d.d......................d.d..", "................................",
			  "................................", "................................", "................................",
			  "................................", "................................", "................................" },
			new string[]
			{ "c.c..........................c.c", ".d.d........................d.d.", "..d..........................d..",
			  "................................", "................................", "................................",
			  "................................", "................................", "................................",
			  "................................", "................................", "................................" }
		};

		/// <summary>
		/// Indexed by kind 0 to 3; DrawOne checks kind against this length.
		/// </summary>
		private readonly Sheet[] sheets = new Sheet[4];

		public FatalFightSparks()
		{
			// Each ramp has five entries. Levels 1 to 4 map to entries 0 to 3, and a frame shift
			// of 1 moves every glyph one entry further, which the fifth entry covers.
			UnityEngine.Color32[] hitColors = new UnityEngine.Color32[]
			{
				FatalFightPalette.Rgb(255, 255, 236), FatalFightPalette.Rgb(255, 226, 92), FatalFightPalette.Rgb(244, 140, 36),
				FatalFightPalette.Blood, FatalFightPalette.Rgb(104, 12, 8)
			};
			UnityEngine.Color32[] goldColors = new UnityEngine.Color32[]
			{
				FatalFightPalette.Rgb(255, 255, 236), FatalFightPalette.Rgb(255, 226, 92), FatalFightPalette.Rgb(236, 192, 56),
				FatalFightPalette.Rgb(188, 140, 36), FatalFightPalette.Rgb(188, 140, 36)
			};
			UnityEngine.Color32[] blockColors = new UnityEngine.Color32[]
			{
				FatalFightPalette.StoneWhite, FatalFightPalette.Rgb(150, 196, 240), FatalFightPalette.SteelBlue,
				FatalFightPalette.Navy, FatalFightPalette.Navy
			};
			UnityEngine.Color32[] dustColors = new UnityEngine.Color32[]
			{
				FatalFightPalette.Rgb(218, 224, 190), FatalFightPalette.Rgb(174, 182, 148), FatalFightPalette.Rgb(130, 138, 110),
				FatalFightPalette.Rgb(58, 64, 48), FatalFightPalette.Rgb(58, 64, 48)
			};

			// Each shift array holds one value per frame and matches its sheet's frame count: 4,
			// 4, 5 and 5. Only dust is grounded.
			sheets[0] = Make(HitLightFrames, hitColors, new[] { 0, 0, 1, 1 }, false);
			sheets[1] = Make(BlockFrames, blockColors, new[] { 0, 0, 0, 1 }, false);
			sheets[2] = Make(HitHeavyFrames, goldColors, new[] { 0, 0, 0, 1, 1 }, false);
			sheets[3] = Make(DustFrames, dustColors, new[] { 0, 0, 0, 1, 1 }, true);
		}

		// How many frames a kind carries, so a screen can know when it is spent.
		public static int FrameCount(int kind)
		{
			switch (kind)
			{
				case 0: return HitLightFrames.Length;
				case 1: return BlockFrames.Length;
				case 2: return HitHeavyFrames.Length;
				case 3: return DustFrames.Length;
				// Unknown kinds report no frames, so their Lifetime is 0.
				default: return 0;
			}
		}

		// Seconds a kind plays for at fifteen frames a second.
		public static float Lifetime(int kind)
		{
			// Four frames last about 0.267 s and five about 0.333 s. DrawOne picks frames at the
			// same rate, so a spark is spent exactly when this time runs out.
			return FrameCount(kind) * (1f / 15f);
		}

		public override void Draw(FatalFightRaster raster, FatalFightScene scene)
		{
			// Each odd-indexed spark draws mirrored.
			for (int i = 0; i < scene.SparkCount; i++)
			{
				FatalFightSpark spark = scene.Sparks[i];
				DrawOne(raster, spark.Kind, spark.Age, new Dunk98Vec3(spark.X, spark.Y, spark.Z), (i & 1) == 1);
			}
		}

		// The same blit Draw makes for one spark, by arguments, so a caller can draw
		// a burst without building a scene around it.
		public void DrawOne(FatalFightRaster raster, int kind, float age, Dunk98Vec3 world, bool flipX)
		{
			// Out-of-range kinds, negative ages and points the raster cannot project all draw
			// nothing.
			if (kind < 0 || kind >= sheets.Length || age < 0f)
				return;
			float fx, fy;
			if (!raster.Project(world, out fx, out fy))
				return;
			Sheet sheet = sheets[kind];
			// Truncation picks the frame: age 0.2 gives frame 3, while age 0.27 on a 4-frame sheet
			// gives frame 4, which is spent.
			int frame = (int)(age * 15f);
			if (frame >= sheet.Frames.Length)
				return; // Spent.
			// Sheets centre horizontally on the point. Grounded sheets put their bottom row on it,
			// so a 12-row dust sheet at fy 100.4 spans rows 89 to 100; other sheets centre
			// vertically.
			int x0 = (int)Math.Floor(fx) - (sheet.Width / 2);
			int y0 = sheet.Grounded
				? (int)Math.Floor(fy) - sheet.Height + 1
				: (int)Math.Floor(fy) - (sheet.Height / 2);
			DrawFrame(raster, sheet, frame, x0, y0, flipX);
		}

		/// <summary>
		/// Draws a chosen frame by its top-left corner, with no projection, age or flip.
		/// </summary>
		public void DrawFrameAt(FatalFightRaster raster, int kind, int frame, int x, int y)
		{
			DrawFrame(raster, sheets[kind], frame, x, y, false);
		}

		public int Width(int kind)
		{
			return sheets[kind].Width;
		}

		public int Height(int kind)
		{
			return sheets[kind].Height;
		}

		private static void DrawFrame(FatalFightRaster raster, Sheet sheet, int frame, int x0, int y0, bool flipX)
		{
			byte[] glyphs = sheet.Frames[frame];
			// This frame's ramp shift.
			int outer = sheet.Shift[frame];
			UnityEngine.Color32[] ramp = sheet.Ramp;
			UnityEngine.Color32[] pixels = raster.Color;

			for (int row = 0; row < sheet.Height; row++)
			{
				int y = y0 + row;
				// Rows clip to a fixed height of 240 and columns to raster.Width.
				if (y < 0 || y >= 240)
					continue;
				for (int column = 0; column < sheet.Width; column++)
				{
					// Flipping reads the source row backwards while writing left to right, so
					// clipping works the same either way.
					int glyph = glyphs[(row * sheet.Width) + (flipX ? sheet.Width - 1 - column : column)];
					if (glyph == 0)
						continue;
					int x = x0 + column;
					if (x < 0 || x >= raster.Width)
						continue;
					bool half = glyph > 4;
					// Half-bright glyphs draw on a checkerboard.
					if (half && ((x + y) & 1) != 0)
						continue;
					// Example: 'c' parses to 7, a half glyph of level 3, so luma is 2, or 3 with a
					// shift of 1. A luma past the ramp's end clamps to the last colour.
					int luma = (half ? glyph - 4 : glyph) - 1 + outer;
					pixels[(y * raster.Width) + x] = ramp[luma < ramp.Length ? luma : ramp.Length - 1];
				}
			}
		}

		// Turns text frames into glyph levels: '1'-'4' are full levels 1-4, 'a'-'d'
		// the same levels drawn half (5-8), anything else is empty.
		private static Sheet Make(string[][] frames, UnityEngine.Color32[] ramp, int[] shift, bool grounded)
		{
			// Width comes from the first frame's first row and height from the first frame. Every
			// other frame and row must match, or an ArgumentException names the offender.
			Sheet sheet = new Sheet
			{
				Width = frames[0][0].Length,
				Height = frames[0].Length,
				Grounded = grounded,
				Ramp = ramp,
				Shift = shift,
				Frames = new byte[frames.Length][]
			};

			for (int f = 0; f < frames.Length; f++)
			{
				if (frames[f].Length != sheet.Height)
					throw new ArgumentException("FatalFightSparks: frame " + f + " has " + frames[f].Length + " rows, expected " + sheet.Height);
				byte[] glyphs = new byte[sheet.Width * sheet.Height];
				for (int y = 0; y < sheet.Height; y++)
				{
					string row = frames[f][y];
					if (row.Length != sheet.Width)
						throw new ArgumentException("FatalFightSparks: frame " + f + " row " + y + " is " + row.Length + " wide, expected " + sheet.Width);
					for (int x = 0; x < sheet.Width; x++)
					{
						char c = row[x];
						// Any other character, such as '.', becomes 0, which DrawFrame skips as
						// transparent.
						int level = c >= '1' && c <= '4' ? c - '0'
							: (c >= 'a' && c <= 'd' ? c - 'a' + 5 : 0);
						glyphs[(y * sheet.Width) + x] = (byte)level;
					}
				}
				sheet.Frames[f] = glyphs;
			}

			return sheet;
		}

		/// <summary>
		/// Frames holds one row-major array of Width * Height glyphs per frame; Shift holds one
		/// ramp offset per frame.
		/// </summary>
		private sealed class Sheet
		{
			public int Width, Height;
			public bool Grounded;
			public UnityEngine.Color32[] Ramp;
			public int[] Shift;
			public byte[][] Frames;
		}
	}

	/// <summary>
	/// Sets its bounds and colours, then builds a textured floor of 2-by-2 tiles and a low wall
	/// along the far edge once. DrawFloor replays both meshes on each call.
	/// </summary>
	public sealed class FatalFightStageFlat : FatalFightStage
	{
		/// <summary>
		/// The floor runs in depth from z -3.5 to 5, where the wall stands.
		/// </summary>
		private const float FloorNear = -3.5f;
		private const float FloorFar = 5f;
		// The wall closes off the back of the floor.
		private const float WallHeight = 1.1f;

		private readonly UnityEngine.Color32[] palette;
		private readonly FatalFightTexture[] textures;
		private readonly FatalFightMesh floor = new FatalFightMesh();
		private readonly FatalFightMesh wall = new FatalFightMesh();

		public FatalFightStageFlat()
		{
			Left = -7f;
			Right = 7f;
			ClearColor = FatalFightPalette.ForestDark;
			ShadowColor = FatalFightPalette.ForestDeep;

			UnityEngine.Color32 ground = FatalFightPalette.Rgb(96, 104, 88);
			UnityEngine.Color32 stone = FatalFightPalette.Rgb(52, 58, 46);
			UnityEngine.Color32 stoneLit = FatalFightPalette.Rgb(124, 132, 112);
			UnityEngine.Color32 seamBright = FatalFightPalette.Rgb(76, 84, 68);

			// Slab uses only the four characters in the key agbc, which comes with four colours.
			textures = new[]
			{
				FatalFightTexture.FromRows(Slab, "agbc", new[] { ground, stone, stoneLit, seamBright }, true)
			};
			palette = new[] { ground, FatalFightPalette.Rgb(70, 78, 62), FatalFightPalette.Rgb(98, 108, 86) };

			// The arena swells past both camera edges, so the floor still fills the
			// frame at the widest zoom.
			const int texture = 0;
			const float pale = 16f;
			int shade = 7;
			// With Left -7 and Right 7 the sweep runs from -13 to 13, giving 13 tile columns.
			// There are 5 rows, starting at z -3.5, -1.5, 0.5, 2.5 and 4.5.
			float sweepL = Left - 6f;
			float sweepR = Right + 6f;
			// The 0.01 margins stop float drift from adding a sliver tile past the end.
			for (float x0 = sweepL; x0 < sweepR - 0.01f; x0 += 2f)
			{
				for (float z0 = FloorNear; z0 < FloorFar - 0.01f; z0 += 2f)
				{
					// The last row is clamped to FloorFar, so it is only 0.5 deep.
					float z1 = Math.Min(z0 + 2f, FloorFar);
					Dunk98Vec3 centre = new Dunk98Vec3(x0 + 1f, -1f, z0 + 0.5f);
					// The values paired with the two far corners fall by 8 per unit of row depth,
					// giving 0 for a full 2-deep row and 12 for the 0.5-deep last row.
					floor.AddQuadTex(new Dunk98Vec3(x0, 0f, z0), new Dunk98Vec3(x0 + 2f, 0f, z0),
						new Dunk98Vec3(x0 + 2f, 0f, z1), new Dunk98Vec3(x0, 0f, z1), centre, texture, 0,
						0f, pale, pale, pale, pale, pale - (8f * (z1 - z0)), 0f, pale - (8f * (z1 - z0)), shade);
				}
			}
			// One wall box per floor column: 2 wide, WallHeight tall, and reaching 0.4 behind
			// FloorFar.
			for (float x0 = sweepL; x0 < sweepR - 0.01f; x0 += 2f)
				FatalFightShapes.Box(wall, new Dunk98Vec3(x0, 0f, FloorFar), new Dunk98Vec3(x0 + 2f, WallHeight, FloorFar + 0.4f), 1, 2, -1);
		}

		public override void DrawBackdrop(FatalFightRaster raster, FatalFightScene scene)
		{
			// A fixed horizon; the dithered band scrolls with the camera.
			int horizon = 96;
			// Example: camera X 1.5 gives a drift of 9; the cast truncates toward zero.
			int drift = (int)(scene.Camera.X * 6f);
			// Rows 0 to 95 are ForestDeep, rows 96 to 99 a dither of the two greens, and the rest
			// down to row 239 ForestDark. Like the spark blit, this assumes 240 rows.
			raster.FillRect(0, 0, raster.Width, horizon, FatalFightPalette.ForestDeep);
			raster.FillRectDither(0, horizon, raster.Width, 4, FatalFightPalette.ForestDeep, FatalFightPalette.ForestDark, 8, drift);
			raster.FillRect(0, horizon + 4, raster.Width, 240 - horizon - 4, FatalFightPalette.ForestDark);
		}

		public override void DrawFloor(FatalFightRaster raster, FatalFightScene scene)
		{
			// The floor is drawn before the wall; both use the identity transform and the same
			// palette and textures.
			FatalFightMesh.Draw(raster, floor, Dunk98Xform.Identity, palette, textures);
			FatalFightMesh.Draw(raster, wall, Dunk98Xform.Identity, palette, textures);
		}

		// Two courses of stone with offset seams.
		private static readonly string[] Slab =
		{
			"gggggggggggggggg",
			"gaaaaaaaaaaaaaaa",
			"gaaaabaaaaaaaaaa",
			"gaaaaaaaaaaaacaa",
			"gaaaaaaaaaaaaaaa",
			"gaaaaaaacaaaaaaa",
			"gaaaaaaaaaaaaaaa",
			"gaaaaaaaaaaaaaaa",
			"gggggggggggggggg",
			"aaaaaaagaaaaaaaa",
			"aacaaaagaaaaaaaa",
			"aaaaaaagaaaaabaa",
			"aaaaaaagaaaaaaaa",
			"aaaaaaagaacaaaaa",
			"aaaaaaagaaaaaaaa",
			"aaaaaaagaaaaaaaa"
		};
	}

	// Base for a fight's arena: its bounds, clear and shadow colours, and the
	// drawing passes.
	public abstract class FatalFightStage
	{
		/// <summary>
		/// Defaults for any stage; FatalFightStageFlat reassigns all four in its constructor.
		/// </summary>
		public float Left = -7f, Right = 7f;
		public UnityEngine.Color32 ClearColor = FatalFightPalette.ForestDeep;
		public UnityEngine.Color32 ShadowColor = FatalFightPalette.Outline;

		public abstract void DrawBackdrop(FatalFightRaster raster, FatalFightScene scene);
		public abstract void DrawFloor(FatalFightRaster raster, FatalFightScene scene);

		/// <summary>
		/// Draws nothing by default, so a stage without a foreground need not override it.
		/// </summary>
		public virtual void DrawForeground(FatalFightRaster raster, FatalFightScene scene)
		{
		}
	}
}

/*
 * Keeps per-player models and skeletons between frames and draws one match frame per Render or
 * RenderFrom call, and both entry points call Prepare first. Prepare rebuilds the stadium when the
 * pitch size changes. It rebuilds a player model only when that player's kit, hair, skin, number
 * or keeper flag differs from the cached copy. DrawScene then solves skeletons for players that
 * pass a rough visibility test and paints in a fixed order: sky, ground, lines, shadows,
 * structures, players, ball, stars and marker. Ball roll state persists across frames and is reset
 * on camera cuts.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // Software-rasterised match view: pitch, shadows, structures, players, ball and stars
    // drawn into a Dunk98Raster, either through the following TV camera or from a held eye.
    public sealed class Liga98MatchRenderer
    {
        /// <summary>
        /// Passed straight to each player model's Draw.
        /// </summary>
        public bool BigHeads;
        /// <summary>
        /// Number of players drawn by the most recent DrawScene, that is, those that passed
        /// OnScreen.
        /// </summary>
        public int PlayersDrawn;
        /// <summary>
        /// Forwarded to Stadium.DrawStars. RenderTitle sets it to 2 for its own call and then
        /// restores it.
        /// </summary>
        public int StarBoost;

        /// <summary>
        /// rollAccum sums ball movement and selects the roll frame. The last position and haveBall
        /// let the next DrawBall measure the step.
        /// </summary>
        private float rollAccum;
        private float lastBallX;
        private float lastBallZ;
        private bool haveBall;

        private const int ShadowSides = 8;
        /// <summary>
        /// Cosine and sine of 8 directions offset by half a step (22.5, 67.5, ... degrees), used to
        /// trace each shadow ellipse.
        /// </summary>
        private static readonly float[] Cos8;
        private static readonly float[] Sin8;

        private Liga98RenderState titleState;

        public Liga98Stadium Stadium { get; private set; }

        static Liga98MatchRenderer()
        {
            Cos8 = new float[ShadowSides];
            Sin8 = new float[ShadowSides];
            for (int i = 0; i < ShadowSides; i++)
            {
                double angle = (i + 0.5) * 2.0 * Math.PI / ShadowSides;
                Cos8[i] = (float)Math.Cos(angle);
                Sin8[i] = (float)Math.Sin(angle);
            }
        }

        public readonly Liga98TvCamera Camera = new Liga98TvCamera();

        /// <summary>
        /// Per-player caches sized for 22 players and indexed like the RenderState arrays, so
        /// PlayerCount must not exceed 22. The kit, hair, skin, number and keeper copies record
        /// what each model was built from.
        /// </summary>
        private readonly Liga98PlayerModel[] models = new Liga98PlayerModel[22];
        private readonly Liga98Kit[] modelKit = new Liga98Kit[22];
        private readonly Color32[] modelHair = new Color32[22];
        private readonly Color32[] modelSkin = new Color32[22];
        private readonly int[] modelNumber = new int[22];
        private readonly bool[] modelKeeper = new bool[22];
        private readonly Dunk98Skeleton[] skeletons = new Dunk98Skeleton[22];
        /// <summary>
        /// Marks which players passed OnScreen this frame; only those get shadows, models and the
        /// marker.
        /// </summary>
        private readonly bool[] solved = new bool[22];
        private readonly Liga98Sprite[][] balls = Liga98Art.Balls();
        private readonly Liga98Sprite marker = Liga98Art.Marker();

        public Liga98MatchRenderer()
        {
            for (int i = 0; i < skeletons.Length; i++)
            {
                skeletons[i] = new Dunk98Skeleton();
            }
        }

        public void Prepare(Liga98RenderState state)
        {
            // The 0.001 tolerance absorbs float noise. A real size change rebuilds the stadium and
            // sets CameraCut, so Render snaps the camera instead of following.
            if (Stadium == null
                || Math.Abs(Stadium.Length - state.PitchLength) > 0.001f
                || Math.Abs(Stadium.Width - state.PitchWidth) > 0.001f)
            {
                Stadium = new Liga98Stadium(state.PitchLength, state.PitchWidth);
                state.CameraCut = true;
            }

            // A model is rebuilt only when its shape actually changed.
            for (int i = 0; i < state.PlayerCount; i++)
            {
                // models[i] == null covers the first frame. Kits are compared with SameAs and the
                // two colours with Liga98Kit.Eq.
                if (models[i] == null || !modelKit[i].SameAs(state.Kit[i])
                    || !Liga98Kit.Eq(modelHair[i], state.Hair[i])
                    || !Liga98Kit.Eq(modelSkin[i], state.Skin[i])
                    || modelNumber[i] != state.Number[i]
                    || modelKeeper[i] != state.IsKeeper[i])
                {
                    models[i] = new Liga98PlayerModel(state.Kit[i], state.Skin[i], state.Hair[i],
                        state.Number[i], state.IsKeeper[i]);
                    modelKit[i] = state.Kit[i];
                    modelHair[i] = state.Hair[i];
                    modelSkin[i] = state.Skin[i];
                    modelNumber[i] = state.Number[i];
                    modelKeeper[i] = state.IsKeeper[i];
                }
            }
        }

        public void Render(Dunk98Raster raster, Liga98RenderState state, float dt)
        {
            Prepare(state);
            // A cut snaps the camera and consumes the flag. It also clears haveBall so the jump in
            // ball position is not added to the roll.
            if (state.CameraCut)
            {
                Camera.Snap(state.FocusX, state.FocusZ, state.PitchLength, state.PitchWidth);
                state.CameraCut = false;
                haveBall = false;
            }
            else
            {
                Camera.Follow(state.FocusX, state.FocusZ, state.PitchLength, state.PitchWidth, dt);
            }
            Camera.Apply(raster);
            DrawScene(raster, state);
        }

        public void RenderFrom(Dunk98Raster raster, Liga98RenderState state, Dunk98Vec3 eye,
            Dunk98Vec3 target, float fovDegrees)
        {
            // RenderFrom leaves CameraCut set, so a cut raised by Prepare here is carried over to
            // the next Render.
            Prepare(state);
            raster.SetCamera(eye, target, fovDegrees);
            DrawScene(raster, state);
        }

        private void DrawScene(Dunk98Raster raster, Liga98RenderState state)
        {
            raster.Clear(Liga98Palette.Sky);
            Stadium.DrawGround(raster);
            Stadium.DrawLines(raster);

            int carrier = -1;
            for (int i = 0; i < state.PlayerCount; i++)
            {
                solved[i] = false;
                // Culled players stay unsolved and are skipped by every later pass.
                if (!OnScreen(raster, state.X[i], state.Z[i])) { continue; }
                Dunk98Pose pose = Liga98PoseTable.Sample(state.Pose[i], state.PoseTime[i]);
                // Facing is in radians and 57.295776 is 180 / pi, so yaw is in degrees measured
                // from 90. Facing 0 gives yaw 90, and the title player's 1.6307963 gives about
                // -3.44.
                float yaw = 90.0f - state.Facing[i] * 57.295776f;
                skeletons[i].Solve(pose, new Dunk98Vec3(state.X[i], 0.0f, state.Z[i]), yaw, 0.9f);
                solved[i] = true;
                // The first solved player holding the ball becomes the carrier. A holder who is
                // off screen is ignored, and the ball keeps its state position.
                if (state.HoldsBall[i] && carrier < 0) { carrier = i; }
            }

            // Shadows first so every model lands on top of every shadow.
            for (int i = 0; i < state.PlayerCount; i++)
            {
                if (!solved[i]) { continue; }
                // Bones[0]'s position puts the shadow under the skeleton root.
                Dunk98Vec3 p = skeletons[i].Bones[0].T;
                DrawShadow(raster, p.X, p.Z, 0.36f, 0.3f);
            }

            // A held ball rides both hands.
            float ballX = state.BallX;
            float ballY = state.BallY;
            float ballZ = state.BallZ;
            if (carrier >= 0)
            {
                Dunk98Skeleton s = skeletons[carrier];
                // The ball sits at the midpoint of the two hand centres.
                Dunk98Vec3 cradle = (s.HandCentre(true) + s.HandCentre(false)) * 0.5f;
                ballX = cradle.X;
                ballY = cradle.Y;
                ballZ = cradle.Z;
            }
            if (state.BallVisible)
            {
                // The ball shadow shrinks with height: at y = 2.5 the scale is 0.8 and the radius
                // 0.104, and from y = 7.5 upward it stays at 0.4.
                float scale = 1.0f - Math.Min(0.6f, ballY * 0.08f);
                DrawShadow(raster, ballX, ballZ, 0.13f * scale, 0.13f * scale);
            }
            Stadium.DrawStructures(raster);

            PlayersDrawn = 0;
            for (int i = 0; i < state.PlayerCount; i++)
            {
                if (!solved[i]) { continue; }
                models[i].Draw(raster, skeletons[i], BigHeads);
                PlayersDrawn++;
            }

            if (state.BallVisible)
            {
                DrawBall(raster, ballX, ballY, ballZ);
            }

            Stadium.DrawStars(raster, StarBoost);

            int controlled = state.Controlled;
            if (controlled >= 0 && controlled < state.PlayerCount && solved[controlled])
            {
                // The marker sits 0.62 above Bones[2] and is blitted 2 pixels above the projected
                // point; nothing is drawn when Project fails.
                Dunk98Vec3 head = skeletons[controlled].Bones[2].T + new Dunk98Vec3(0.0f, 0.62f, 0.0f);
                if (raster.Project(head, out float hx, out float hy))
                {
                    marker.Blit(raster, (int)hx, (int)hy - 2, 0.0f);
                }
            }
        }

        private static bool OnScreen(Dunk98Raster raster, float x, float z)
        {
            // Tests a point 1 unit above the ground. Anything nearer than 0.5 in view depth counts
            // as off screen.
            Dunk98Vec3 v = raster.WorldToView(new Dunk98Vec3(x, 1.0f, z));
            if (v.Z < 0.5f) { return false; }
            float ex = raster.Focal * v.X / v.Z;
            // ey is the projected size of 1.6 world units plus 2 pixels, used as a margin so a
            // player partly past the edge still counts. With Focal 100, depth 10 and v.X 3, ex =
            // 30 and ey = 18, and a 320-pixel raster accepts -178 < ex < 178. Only the horizontal
            // extent is tested.
            float ey = raster.Focal * 1.6f / v.Z + 2.0f;
            return ex > -raster.Width * 0.5f - ey && ex < raster.Width * 0.5f + ey;
        }

        private static void DrawShadow(Dunk98Raster raster, float x, float z, float rx, float rz)
        {
            Dunk98Vec3 centre = raster.WorldToView(new Dunk98Vec3(x, 0.02f, z));
            // Shadows nearer than 1.0 in view depth are skipped entirely.
            if (centre.Z < 1.0f) { return; }
            for (int i = 0; i < ShadowSides; i++)
            {
                int next = (i + 1) % ShadowSides;
                Dunk98Vec3 a = raster.WorldToView(new Dunk98Vec3(x + Cos8[i] * rx, 0.02f, z + Sin8[i] * rz));
                Dunk98Vec3 b = raster.WorldToView(new Dunk98Vec3(x + Cos8[next] * rx, 0.02f, z + Sin8[next] * rz));
                // The ellipse is a fan of 8 triangles from the centre, lifted 0.02 above the
                // ground.
                raster.TriangleView(centre, b, a, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, null,
                    Liga98Palette.Shadow, 256, 8);
            }
        }

        private void DrawBall(Dunk98Raster raster, float x, float y, float z)
        {
            if (haveBall)
            {
                // Roll advances by x movement minus z movement. Travel along the x = -z diagonal
                // rolls fastest, and travel along x = z does not roll at all.
                rollAccum += x - lastBallX - (z - lastBallZ);
            }
            lastBallX = x;
            lastBallZ = z;
            haveBall = true;

            // 0.11 is half the 0.22 diameter used below, so the ball never sinks into the pitch.
            Dunk98Vec3 world = new Dunk98Vec3(x, Math.Max(0.11f, y), z);
            Dunk98Vec3 view = raster.WorldToView(world);
            if (view.Z < 0.2f || !raster.Project(world, out float sx, out float sy)) { return; }

            // Focal 200 at depth 10 gives 4.4 pixels. The 4-pixel size is below that, so index 1,
            // the 5-pixel sprite, is chosen; any diameter beyond 16 uses the largest sprite.
            float diameter = 0.22f * raster.Focal / view.Z;
            int size = 0;
            while (size + 1 < Liga98Art.BallSizes.Length && Liga98Art.BallSizes[size] < diameter)
            {
                size++;
            }
            // Floor followed by & 3 stays in 0..3 for negative roll too. -0.1 / 0.17 floors to -1,
            // and -1 & 3 is 3, so rolling backwards steps through the frames in reverse.
            int frame = (int)Math.Floor(rollAccum / 0.17f) & 3;
            // Floor(v + 0.5) rounds to the nearest pixel, including for negative coordinates. The
            // last argument is the reciprocal of the depth less the ball radius, floored at 0.2.
            balls[size][frame].Blit(raster, (int)Math.Floor(sx + 0.5f), (int)Math.Floor(sy + 0.5f),
                1.0f / Math.Max(0.2f, view.Z - 0.11f));
        }

        public void RenderTitle(Dunk98Raster raster, float time)
        {
            // The title state is built once and reused; only PoseTime changes per call.
            if (titleState == null)
            {
                titleState = new Liga98RenderState();
                titleState.PlayerCount = 1;
                titleState.Kit[0] = Liga98KitTable.Home(0);
                titleState.Hair[0] = Liga98Palette.HairBrown;
                titleState.Skin[0] = Liga98Palette.SkinMid;
                titleState.Number[0] = 9;
                titleState.BallVisible = false;
                titleState.X[0] = -4.0f;
                titleState.Z[0] = -22.0f;
                titleState.Facing[0] = 1.6307963f;
                titleState.Pose[0] = Liga98Pose.Idle;
            }
            titleState.PoseTime[0] = time;
            float x = titleState.X[0];
            float z = titleState.Z[0];
            int boost = StarBoost;
            StarBoost = 2;
            // The eye sits 1.42 up and 1.55 behind the player in z. It looks 30 units past the
            // player and up to 6.2, with a 52-degree field of view.
            RenderFrom(raster, titleState, new Dunk98Vec3(x + 0.12f, 1.42f, z - 1.55f),
                new Dunk98Vec3(x - 1.2f, 6.2f, z + 30.0f), 52.0f);
            StarBoost = boost;
        }
    }
}

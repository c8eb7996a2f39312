/*
 * Turns a Dunk98Scene into a frame in a fixed order. Render sets the camera and clears, draws the
 * arena backdrop, then paints selection markers and shadows, and then draws arena structures.
 * After that come the players, each with its skeleton solved from the pose, then the ball, then
 * the hoops, and finally the optional score bug. Shadows and markers use no depth flags, so they
 * overwrite only what came before them and are covered by anything drawn later. The scene holds
 * every input, and the renderer keeps only the raster, the arena and two style switches.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // A complete scene description the renderer consumes: cameras, the ball, every visible
    // player, and the net animation. Game code fills it in; the renderer owns nothing about rules.
    public sealed class Dunk98PlayerState
    {
        /// <summary>
        /// A null model hides the player from both passes in Render.
        /// </summary>
        public Dunk98PlayerModel Model;
        public Dunk98Vec3 Position;
        public float Yaw;
        public Dunk98Pose Pose;
        /// <summary>
        /// Re-solved from Pose, Position and Yaw on every Render, so any earlier contents are
        /// overwritten.
        /// </summary>
        public readonly Dunk98Skeleton Skeleton = new Dunk98Skeleton();
        public bool Visible = true;
        public bool Marker;               // selection octagon
        public Color32 MarkerColor = Dunk98Texture.Rgb(0xFC, 0xD6, 0x40);
    }

    public sealed class Dunk98Scene
    {
        /// <summary>
        /// Players is prefilled to this size; a PlayerCount above it would index past the array in
        /// Render.
        /// </summary>
        public const int MaxPlayers = 6;

        public int PlayerCount;
        public readonly Dunk98PlayerState[] Players = new Dunk98PlayerState[MaxPlayers];

        /// <summary>
        /// World position; its Y height also shrinks the ball's shadow.
        /// </summary>
        public Dunk98Vec3 Ball;
        public float BallSpin;

        // Animation frames of the two nets.
        public int NetFrameLeft;
        public int NetFrameRight;

        /// <summary>
        /// Passed through to Arena.DrawStructures.
        /// </summary>
        public int CrowdFrame;

        public bool ShowScoreBug;

        // Default camera; callers may override it per match.
        public Dunk98Vec3 CameraEye = new Dunk98Vec3(0f, 9f, -19f);
        /// <summary>
        /// Both are handed to SetCamera at the start of every Render.
        /// </summary>
        public Dunk98Vec3 CameraTarget = new Dunk98Vec3(0f, 1f, 1f);
        public float CameraFieldOfView = 34f;

        public bool BallVisible = true;
        /// <summary>
        /// Read only when ShowScoreBug is set.
        /// </summary>
        public readonly Dunk98ScoreBugState ScoreBug = new Dunk98ScoreBugState();

        public Dunk98Scene()
        {
            for (int i = 0; i < MaxPlayers; i++)
            {
                Players[i] = new Dunk98PlayerState();
            }
        }
    }

    // Composes a scene every time it changes (players moved, animation advanced), not every frame.
    public sealed class Dunk98Renderer
    {
        public readonly Dunk98Raster Raster;
        public readonly Dunk98Arena Arena;
        public bool BigHeads;
        /// <summary>
        /// When set, shadows draw only every other pixel, so the floor shows through them.
        /// </summary>
        public bool StippleShadows = true;

        private static readonly Color32 ShadowColor = Dunk98Texture.Rgb(0x34, 0x22, 0x16);

        public Dunk98Renderer(Color32 homeTrim)
            : this(homeTrim, Dunk98Raster.DefaultWidth)
        {
        }

        public Dunk98Renderer(Color32 homeTrim, int frameWidth)
        {
            // The raster raises widths below 320 to 320.
            Raster = new Dunk98Raster(frameWidth);
            Arena = new Dunk98Arena(homeTrim);
        }

        // Drop shadows and selection markers are octagons.
        private const int ShadowSides = 8;
        private static readonly float[] OctagonCos = new float[ShadowSides];
        private static readonly float[] OctagonSin = new float[ShadowSides];

        static Dunk98Renderer()
        {
            for (int i = 0; i < ShadowSides; i++)
            {
                // Angles start half a step in (22.5 degrees, then every 45), so the octagon has
                // flat sides facing the x and z axes.
                double angle = (i + 0.5) * 2.0 * System.Math.PI / ShadowSides;
                OctagonCos[i] = (float)System.Math.Cos(angle);
                OctagonSin[i] = (float)System.Math.Sin(angle);
            }
        }

        /// <summary>
        /// Order matters: later passes overwrite colour, and only depth-writing geometry hides what
        /// follows.
        /// </summary>
        public void Render(Dunk98Scene scene)
        {
            Dunk98Raster raster = Raster;
            raster.SetCamera(scene.CameraEye, scene.CameraTarget, scene.CameraFieldOfView);
            raster.Clear(Arena.Background);
            Arena.DrawBackground(raster);

            for (int i = 0; i < scene.PlayerCount; i++)
            {
                Dunk98PlayerState state = scene.Players[i];
                if (!state.Visible || state.Model == null)
                {
                    continue;
                }
                float scale = state.Model.Scale;
                // Ground point under the pelvis: the pose's root offset is scaled and rotated by
                // yaw, so markers and shadows follow root motion.
                Dunk98Vec3 pelvis = state.Position + Dunk98Mat3.RotY(state.Yaw).Mul(new Dunk98Vec3(
                    state.Pose.RootX * scale,
                    0f,
                    state.Pose.RootZ * scale));

                if (state.Marker)
                {
                    DrawMarker(pelvis, scale, state.MarkerColor);
                }

                // An elliptical shadow, 0.40 by 0.28 times the model scale.
                DrawShadow(pelvis.X, pelvis.Z, 0.40f * scale, 0.28f * scale);
            }

            if (scene.BallVisible)
            {
                // Shrinks with height: at Y = 0.14 the factor is 1, at Y = 2.14 it is 0.76, and
                // from about Y = 4.31 up it stays at 0.5.
                float shrink = 1f - Mathf.Min(0.5f, Mathf.Max(0f, scene.Ball.Y - 0.14f) * 0.12f);
                DrawShadow(scene.Ball.X, scene.Ball.Z, 0.14f * shrink, 0.14f * shrink);
            }

            Arena.DrawStructures(raster, scene.CrowdFrame);

            for (int i = 0; i < scene.PlayerCount; i++)
            {
                Dunk98PlayerState state = scene.Players[i];
                if (!state.Visible || state.Model == null)
                {
                    continue;
                }
                // Solve must run before Draw, which reads the solved skeleton.
                state.Skeleton.Solve(state.Pose, state.Position, state.Yaw, state.Model.Scale);
                state.Model.Draw(raster, state.Skeleton, BigHeads);
            }

            if (scene.BallVisible)
            {
                Dunk98Ball.Draw(raster, scene.Ball, scene.BallSpin);
            }

            // The nets come last and depth-test against players and ball.
            Arena.DrawHoops(raster, scene.NetFrameLeft, scene.NetFrameRight);

            if (scene.ShowScoreBug)
            {
                Dunk98ScoreBug.Draw(raster, scene.ScoreBug);
            }
        }

        /// <summary>
        /// Fans eight flat triangles from the centre on the floor plane. The loop starts with the
        /// last corner as the previous one, so the fan closes. With no depth or cull flag, winding
        /// does not matter and nothing is written to depth.
        /// </summary>
        private void DrawShadow(float x, float z, float radiusX, float radiusZ)
        {
            Dunk98Raster raster = Raster;
            Dunk98Vec3 center = raster.WorldToView(new Dunk98Vec3(x, 0f, z));
            int flags = StippleShadows ? Dunk98Raster.FlagStipple : 0;
            Dunk98Vec3 previous = raster.WorldToView(new Dunk98Vec3(
                x + OctagonCos[ShadowSides - 1] * radiusX,
                0f,
                z + OctagonSin[ShadowSides - 1] * radiusZ));
            for (int i = 0; i < ShadowSides; i++)
            {
                Dunk98Vec3 corner = raster.WorldToView(new Dunk98Vec3(
                    x + OctagonCos[i] * radiusX,
                    0f,
                    z + OctagonSin[i] * radiusZ));
                raster.TriangleView(center, previous, corner, 0f, 0f, 0f, 0f, 0f, 0f,
                    null, ShadowColor, 256, flags);
                previous = corner;
            }
        }

        private void DrawMarker(Dunk98Vec3 position, float scale, Color32 color)
        {
            // A ring of eight ribbon segments 0.1 wide, with the width axis flat on the floor and
            // perpendicular to each side; flags 0 means no depth test, write or stipple.
            float radius = 0.62f * scale;
            for (int i = 0; i < 8; i++)
            {
                int next = (i + 1) % 8;
                Dunk98Vec3 a = new Dunk98Vec3(
                    position.X + OctagonCos[i] * radius,
                    0f,
                    position.Z + OctagonSin[i] * radius);
                Dunk98Vec3 b = new Dunk98Vec3(
                    position.X + OctagonCos[next] * radius,
                    0f,
                    position.Z + OctagonSin[next] * radius);
                Dunk98Vec3 dir = (b - a).Normalized();
                Raster.Line3D(a, b, 0.1f, new Dunk98Vec3(-dir.Z, 0f, dir.X), color, 0);
            }
        }

    }
}

/*
 * Composes one frame. FatalFightScene holds the camera, stage, two fighter views, HUD state and a
 * fixed spark array, and FatalFightRenderer turns that scene into pixels on its own raster. Render
 * first solves each visible fighter's skeleton and gathers the horizontal extent of the posed
 * meshes, so the camera can keep them in frame; only then does it apply the camera to the raster.
 * Drawing then runs back to front: clear, stage backdrop and floor, stippled shadows, fighter
 * models, stage foreground, sparks, optional debug boxes and the HUD. Skeletons[i] is paired with
 * Fighters[i], so the two arrays are indexed together.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// A fighter on screen, posed independently by the renderer.
    /// </summary>
    public sealed class FatalFightFighterView
    {
        public FatalFightModel Model;
        public int Palette;
        /// <summary>
        /// Sampled at ClipTime each frame unless UsePose is set or Clip is null, in which case Pose
        /// is drawn as it stands.
        /// </summary>
        public FatalFightClip Clip;
        public float ClipTime;
        /// <summary>When set, Pose is drawn directly instead of sampling Clip.</summary>
        public bool UsePose;
        public FatalFightPose Pose;
        /// <summary>
        /// World position used as the skeleton root, the origin for debug boxes and the centre of
        /// the debug cross.
        /// </summary>
        public float X;
        public float Y;
        public bool Visible = true;
        /// <summary>
        /// Handed to the skeleton solve and to the box conversion, so the same value mirrors the
        /// mesh and its boxes.
        /// </summary>
        public int Facing = 1;
    }

    /// <summary>Draws the hit-spark list.</summary>
    public abstract class FatalFightSparkPainter
    {
        public abstract void Draw(FatalFightRaster raster, FatalFightScene scene);
    }

    public sealed class FatalFightScene
    {
        public FatalFightCamera Camera = new FatalFightCamera();
        public FatalFightStage Stage;
        public readonly FatalFightFighterView[] Fighters =
        {
            new FatalFightFighterView(),
            new FatalFightFighterView()
        };
        public readonly FatalFightHudState Hud = new FatalFightHudState();
        public bool ShowHud = true;
        /// <summary>
        /// Fixed capacity of 32; the spark painter is called only while SparkCount is above zero.
        /// </summary>
        public readonly FatalFightSpark[] Sparks = new FatalFightSpark[32];
        public int SparkCount;
        public bool DebugBoxes;
        public float Time;

        public FatalFightScene(int width = FatalFightRaster.DefaultWidth)
        {
            // The camera needs the raster width to frame shots; Render corrects it if the
            // renderer's raster turns out to be a different width.
            Camera.ScreenWidth = width;
        }
    }

    public sealed class FatalFightRenderer
    {
        public readonly FatalFightRaster Raster;
        public readonly FatalFightSkeleton[] Skeletons =
        {
            new FatalFightSkeleton(), new FatalFightSkeleton()
        };
        public FatalFightSparkPainter SparkPainter;

        /// <summary>
        /// Six-slot buffer that the clip fills with hurt and hit boxes for debug drawing.
        /// </summary>
        private readonly FatalFightBox[] boxScratch = new FatalFightBox[6];
        // Scratch ring for the shadow ellipse.
        private readonly Dunk98Vec3[] shadowRing = new Dunk98Vec3[8];

        public FatalFightRenderer(int width = FatalFightRaster.DefaultWidth)
        {
            Raster = new FatalFightRaster(width);
        }

        public void Render(FatalFightScene scene)
        {
            FatalFightRaster raster = Raster;
            if (scene.Camera.ScreenWidth != raster.Width)
            {
                // Re-clamps after a width change, since a different width changes how much of the
                // stage is visible.
                scene.Camera.ScreenWidth = raster.Width;
                scene.Camera.ClampToStage();
            }

            // Skeletons first, so the camera can frame the posed meshes.
            float spanMin = float.MaxValue, spanMax = float.MinValue;
            for (int i = 0; i < scene.Fighters.Length; i++)
            {
                FatalFightFighterView f = scene.Fighters[i];
                if (!f.Visible || f.Model == null)
                {
                    continue;
                }
                // Chooses the explicit pose when UsePose is set or no clip is attached; otherwise
                // it samples the clip at ClipTime.
                FatalFightPose pose = f.UsePose || f.Clip == null ? f.Pose : f.Clip.Sample(f.ClipTime);
                Skeletons[i].Solve(pose, f.Model.Body, f.X, f.Y, f.Facing);
                MeshExtent(f.Model, Skeletons[i], ref spanMin, ref spanMax);
            }
            // Skipped when no visible fighter contributed a vertex, leaving the camera's own
            // framing unchanged.
            if (spanMin <= spanMax)
            {
                scene.Camera.Contain(spanMin, spanMax);
            }
            // Applied only after Contain, so the raster's view matrix reflects this frame's
            // fighter positions.
            scene.Camera.Apply(raster);

            FatalFightStage stage = scene.Stage;
            raster.Clear(stage != null ? stage.ClearColor : FatalFightPalette.ForestDeep);
            if (stage != null)
            {
                stage.DrawBackdrop(raster, scene);
                stage.DrawFloor(raster, scene);
            }
            for (int i = 0; i < scene.Fighters.Length; i++)
            {
                FatalFightFighterView f = scene.Fighters[i];
                if (f.Visible && f.Model != null)
                {
                    // All shadows go down before any fighter, so the models cover them wherever
                    // they overlap.
                    DrawShadow(raster, Skeletons[i], stage != null ? stage.ShadowColor : FatalFightPalette.Outline);
                }
            }
            for (int i = 0; i < scene.Fighters.Length; i++)
            {
                FatalFightFighterView f = scene.Fighters[i];
                if (f.Visible && f.Model != null)
                {
                    f.Model.Draw(raster, Skeletons[i], f.Palette);
                }
            }
            if (stage != null)
            {
                stage.DrawForeground(raster, scene);
            }
            if (SparkPainter != null && scene.SparkCount > 0)
            {
                SparkPainter.Draw(raster, scene);
            }
            if (scene.DebugBoxes)
            {
                for (int i = 0; i < scene.Fighters.Length; i++)
                {
                    DrawDebug(raster, scene.Fighters[i]);
                }
            }
            if (scene.ShowHud)
            {
                // HUD is drawn last and ignores depth, so it sits on top of everything.
                FatalFightHud.Draw(raster, scene.Hud);
            }
        }

        /// <summary>Horizontal world extent of a posed mesh, for the camera push.</summary>
        public static void MeshExtent(FatalFightModel model, FatalFightSkeleton skeleton, ref float minX, ref float maxX)
        {
            // Pieces 0 to 15 are read, each posed by the bone with the same index; empty pieces
            // are skipped, and min and max accumulate across calls.
            for (int i = 0; i < 16; i++)
            {
                FatalFightMesh m = model.Pieces[i];
                if (m == null)
                {
                    continue;
                }
                Dunk98Xform b = skeleton.Bones[i];
                for (int v = 0; v < m.VertCount; v++)
                {
                    float x = b.Apply(m.Verts[v]).X;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                }
            }
        }

        // Stippled ellipse on the floor under the hips, shrinking as the
        // fighter rises above standing height.
        private void DrawShadow(FatalFightRaster r, FatalFightSkeleton s, Color32 color)
        {
            Dunk98Xform hips = s.Bones[0];
            // Measured from the pose's hip height above standing height.
            float height = Math.Max(0f, s.RootY + s.Local[0].T.Y - s.Body.StandingHipHeight);
            // Shadow scale falls from 1 on the ground to 0.55 at 1.6 units up. Example: 0.8 up
            // gives Clamp01(0.5) = 0.5, scale 0.775, half-axes 0.3255 and 0.1705.
            float scale = 1f - 0.45f * Dunk98Util.Clamp01(height / 1.6f);
            float a = 0.42f * scale;
            float b = 0.22f * scale;
            float centerX = hips.T.X;
            for (int i = 0; i < 8; i++)
            {
                // Eight points at 22.5°, 67.5° and so on, so no point sits exactly on an axis.
                double angle = (i + 0.5) * Math.PI / 4.0;
                shadowRing[i] = new Dunk98Vec3(
                    centerX + a * (float)Math.Cos(angle),
                    0.004f,
                    b * (float)Math.Sin(angle));
            }
            // Depth-tested but without depth write or culling: the stipple halves the coverage,
            // the ring leaves depth untouched for later draws, and winding does not matter.
            int flags = FatalFightRaster.FlagDepthTest | FatalFightRaster.FlagStipple;
            // Fans the eight-point ring from point 0 into six triangles.
            for (int i = 1; i + 1 < 8; i++)
            {
                r.TriangleWorld(shadowRing[0], shadowRing[i], shadowRing[i + 1],
                                0f, 0f, 0f, 0f, 0f, 0f, null, color, 256, flags);
            }
        }

        private static readonly Color32 HitColor = FatalFightPalette.Rgb(255, 40, 40);
        private static readonly Color32 HurtColor = FatalFightPalette.Rgb(70, 140, 255);
        private static readonly Color32 RootColor = FatalFightPalette.Rgb(255, 230, 40);

        private void DrawDebug(FatalFightRaster r, FatalFightFighterView f)
        {
            if (!f.Visible || f.Model == null)
            {
                return;
            }
            if (f.Clip != null)
            {
                // Hurt boxes are drawn first, so hit-box outlines sit on top where they overlap.
                int n = f.Clip.HurtBoxesAt(f.ClipTime, boxScratch);
                for (int i = 0; i < n; i++)
                {
                    DrawBox(r, boxScratch[i].ToWorld(f.X, f.Y, f.Facing), HurtColor);
                }
                n = f.Clip.HitBoxesAt(f.ClipTime, boxScratch);
                for (int i = 0; i < n; i++)
                {
                    DrawBox(r, boxScratch[i].ToWorld(f.X, f.Y, f.Facing), HitColor);
                }
            }
            float sx, sy;
            // Seven-pixel cross at the fighter's root, skipped when the root falls behind the near
            // plane.
            if (r.Project(new Dunk98Vec3(f.X, f.Y, 0f), out sx, out sy))
            {
                int cx = (int)Math.Floor(sx), cy = (int)Math.Floor(sy);
                r.HLine(cx - 3, cy, 7, RootColor);
                r.VLine(cx, cy - 3, 7, RootColor);
            }
        }

        /// <summary>
        /// Projects the box corner (X0, Y1) and (X1, Y0) at z = 0 and outlines the rectangle
        /// between them; nothing is drawn if either corner fails to project. When X1 ≥ X0 and Y1 ≥
        /// Y0 the first corner is the top-left on screen, because screen y runs downward.
        /// </summary>
        public void DrawBox(FatalFightRaster r, FatalFightBox world, Color32 color)
        {
            float ax, ay, bx, by;
            if (!r.Project(new Dunk98Vec3(world.X0, world.Y1, 0f), out ax, out ay)
                || !r.Project(new Dunk98Vec3(world.X1, world.Y0, 0f), out bx, out by))
            {
                return;
            }
            int x = (int)Math.Floor(ax + 0.5f), y = (int)Math.Floor(ay + 0.5f);
            int x2 = (int)Math.Floor(bx + 0.5f), y2 = (int)Math.Floor(by + 0.5f);
            // Width and height are at least 1, so a box that projects to a single pixel or less
            // still shows.
            r.Rect(x, y, Math.Max(1, x2 - x + 1), Math.Max(1, y2 - y + 1), color);
        }
    }
}

/*
 * Renders one frame of the Shooter98 minigame into a paletted raster. Begin must run first each
 * frame: it stores the camera and palette, builds the yaw-only view transform, copies colormap,
 * fade and minimum-light settings into the raster, and clears depth plus the sky or background.
 * The later draw calls all reuse that view transform and camera. DrawLevel sorts visible cells
 * near to far before sending their quads. The mesh and model calls transform vertices to view
 * space and shade each triangle. The billboard calls project one point and hand the raster a
 * screen rectangle. Scratch arrays such as partWorld and the cell buffers are reused across calls.
 */
using System;

namespace InternetCafeIdle
{
/// <summary>
/// Software renderer for the Shooter98 minigame. Draws the sky, level cells,
/// meshes, posed models and billboards into a paletted raster.
/// </summary>
public sealed class Shooter98Renderer
{
    public readonly Shooter98Raster Raster;
    /// <summary>
    /// Clamped to the palette's level range and shifted into sixteenths as the raster's light
    /// floor; a change takes effect at the next Begin.
    /// </summary>
    public int MinLevel;
    public byte Background;
    public Shooter98Texture Sky;
    public int SkyTop;
    /// <summary>
    /// Zero or negative leaves the limit at the level diagonal; a positive value can only lower
    /// that limit, never raise it.
    /// </summary>
    public float MaxDrawDistance;
    /// <summary>
    /// Reset in Begin and counted once per visible cell in DrawLevel, even when every quad in the
    /// cell is back-facing.
    /// </summary>
    public int CellsDrawn;

    private Shooter98Camera camera;
    private Shooter98Palette palette;
    private Shooter98Xform view;
    /// <summary>
    /// Half-width of the view over focal length, the tangent of half the horizontal field of view;
    /// planeNorm is the length of the side-plane normal (1, tanHalf), used to turn plane dot
    /// products into distances.
    /// </summary>
    private float tanHalf;
    private float planeNorm;
    /// <summary>
    /// Per-screen-column sky texel offset relative to the view centre; it is rebuilt only when the
    /// cache keys below change.
    /// </summary>
    private readonly int[] skyColumnU;

    public const float EffectMaxHeightShare = 0.33333334f;
    /// <summary>
    /// View depth below which effect billboards are dropped when the cap is on and the caller
    /// passes cullNear.
    /// </summary>
    public const float EffectCullDistance = 1.5f;
    public bool EffectsHidden;
    public float EffectMaxDrawnPx;
    public int EffectsDrawn;
    public int EffectsCulled;

    /// <summary>
    /// Multiplied by 16 when handed to the raster, because light values there are kept in
    /// sixteenths of a level (shifted left by 4).
    /// </summary>
    public float FadeLevelsPerMetre = 0.25f;
    public float FadeStart = 2f;
    public bool UseMips = true;
    /// <summary>
    /// DrawSky rounds this to the nearest multiple of the sky texture width, so one full turn shows
    /// whole copies of the texture.
    /// </summary>
    public int SkyTexelsPer360 = 1024;
    /// <summary>
    /// Negative draws raw sky texels; zero or more remaps each texel through that colormap level.
    /// </summary>
    public int SkyLevel = -1;
    public Dunk98Vec3 MeshLightDirection = new Dunk98Vec3(0.45f, -0.75f, 0.5f).Normalized();
    /// <summary>
    /// Largest number of light levels a mesh triangle can be darkened by when it faces fully away
    /// from MeshLightDirection.
    /// </summary>
    public int MeshShadeSteps = 3;
    public float ViewModelDepthBias = 1000f;
    public bool EffectCapEnabled = true;

    /// <summary>
    /// Cache keys for skyColumnU; the -1 and NaN starting values never equal a real focal or
    /// centre, so the first DrawSky always builds the table.
    /// </summary>
    private float skyColumnsFocal = -1f;
    private float skyColumnsCenter = float.NaN;
    private int skyColumnsTexels = -1;
    /// <summary>
    /// Grow-only scratch for DrawLevel, resized only when a level has more cells than any level
    /// drawn before.
    /// </summary>
    private int[] visibleCells = new int[0];
    private int[] visibleKeys = new int[0];
    private int[] sortedCells = new int[0];
    /// <summary>
    /// 256 distance keys plus one extra slot, so counts stored at key+1 become start offsets after
    /// the prefix sum.
    /// </summary>
    private readonly int[] bucketCounts = new int[257];
    /// <summary>
    /// Per-part world (or view) transforms filled by ComputeParts; a model can use at most 64 parts
    /// before this array is indexed out of range.
    /// </summary>
    private readonly Shooter98Xform[] partWorld = new Shooter98Xform[64];

    public Shooter98Renderer() : this(320)
    {
    }

    public Shooter98Renderer(int width)
    {
        Raster = new Shooter98Raster(width);
        skyColumnU = new int[Raster.Width];
    }

    public int PolygonsDrawn
    {
        get { return Raster.PolygonsDrawn; }
    }

    public int Width
    {
        get { return Raster.Width; }
    }

    public Shooter98Camera Camera
    {
        get { return camera; }
    }

    public Shooter98Palette Palette
    {
        get { return palette; }
    }

    /// <summary>
    /// Starts a frame: sets up the raster for the palette and camera, builds the
    /// view transform and clears to the sky or the background colour.
    /// </summary>
    public void Begin(Shooter98Camera cam, Shooter98Palette pal)
    {
        camera = cam;
        palette = pal;

        Shooter98Raster raster = Raster;
        raster.Colormap = pal.Colormap;
        raster.MaxLevel = pal.MaxLevel;
        raster.FadePerMetre16 = FadeLevelsPerMetre * 16f;
        raster.FadeStart = FadeStart;
        raster.UseMips = UseMips;
        // Example: MinLevel 40 with MaxLevel 31 clamps to 31, giving MinLight16 496.
        raster.MinLight16 = Shooter98Util.Clamp(MinLevel, 0, pal.MaxLevel) << 4;
        // Clears any view-model bias left from the previous frame.
        raster.DepthBias = 0f;
        raster.Focal = cam.Focal;
        raster.PolygonsDrawn = 0;
        CellsDrawn = 0;

        // Example: width 320 with focal 160 gives tanHalf 1 (a 90 degree horizontal view) and
        // planeNorm sqrt(2), about 1.414.
        tanHalf = raster.Width * 0.5f / raster.Focal;
        planeNorm = (float)Math.Sqrt(1f + tanHalf * tanHalf);

        // The view is a rotation about Y only, with no pitch or roll; its translation is the
        // negated camera position rotated by the same yaw, so the camera sits at the view origin
        // looking down +Z.
        float sin = (float)Math.Sin(cam.Yaw);
        float cos = (float)Math.Cos(cam.Yaw);
        view = default(Shooter98Xform);
        view.M00 = cos;
        view.M02 = -sin;
        view.M11 = 1f;
        view.M20 = sin;
        view.M22 = cos;
        view.Tx = -(cos * cam.X - sin * cam.Z);
        view.Ty = -cam.Y;
        view.Tz = -(sin * cam.X + cos * cam.Z);

        // Depth is cleared before the sky is drawn; the sky writes only colours, so everything
        // drawn later lies in front of it.
        raster.ClearDepth();
        if (Sky != null)
        {
            DrawSky();
            return;
        }
        raster.Clear(Background);
    }

    public Dunk98Vec3 WorldToView(Dunk98Vec3 p)
    {
        return view.Point(p);
    }

    /// <summary>
    /// Projects a world point to screen coordinates. Returns false when the
    /// point lies behind the near plane.
    /// </summary>
    public bool Project(float x, float y, float z, out float sx, out float sy, out float depth)
    {
        Dunk98Vec3 viewPoint = view.Point(new Dunk98Vec3(x, y, z));
        depth = viewPoint.Z;
        // Points nearer than 0.05 are rejected, which also keeps the divisions below away from
        // zero and negative depth.
        if (viewPoint.Z < 0.05f)
        {
            sx = sy = 0f;
            return false;
        }
        sx = Raster.CenterX + Raster.Focal * viewPoint.X / viewPoint.Z;
        // Screen Y grows downward, so view-space height is subtracted from the horizon row.
        sy = Raster.HorizonY - Raster.Focal * viewPoint.Y / viewPoint.Z;
        return true;
    }

    private void DrawSky()
    {
        Shooter98Texture sky = Sky;
        Shooter98Raster raster = Raster;

        // Example: 1024 with width 256 gives (1024+128)/256 = 4, so 1024; width 300 gives 3
        // copies, so 900; a result of 0 is raised to one width below.
        int texelsPer360 = (SkyTexelsPer360 + sky.Width / 2) / sky.Width * sky.Width;
        if (texelsPer360 < sky.Width)
        {
            texelsPer360 = sky.Width;
        }

        // Column-to-texel lookup only changes with focal length, centre or sky wrap.
        if (skyColumnsFocal != raster.Focal || skyColumnsTexels != texelsPer360 || skyColumnsCenter != raster.CenterX)
        {
            skyColumnsFocal = raster.Focal;
            skyColumnsTexels = texelsPer360;
            skyColumnsCenter = raster.CenterX;
            for (int column = 0; column < raster.Width; column++)
            {
                // Atan gives each column its true angle from the view centre, so the sky does not
                // stretch toward the screen edges; left-hand columns get negative offsets, which
                // the mask below wraps.
                double angle = Math.Atan((column + 0.5 - raster.CenterX) / raster.Focal);
                skyColumnU[column] = (int)Math.Floor(angle / (Math.PI * 2.0) * texelsPer360);
            }
        }

        // Yaw mapped to a texel shift: a quarter turn with 1024 texels per turn moves the sky by
        // 256 texels.
        int yawOffset = (int)Math.Floor(Shooter98Util.WrapAngle(camera.Yaw) / 6.2831855f * texelsPer360);
        int maskU = sky.MaskU;
        // Each colormap level is a 256-entry row, so level << 8 is that row's start and OR-ing in
        // the texel indexes within it.
        int levelBase = SkyLevel >= 0 ? Shooter98Util.Clamp(SkyLevel, 0, palette.MaxLevel) << 8 : -1;
        byte[] colormap = palette.Colormap;
        byte[] colors = raster.Color;
        int width = raster.Width;

        for (int row = 0; row < 240; row++)
        {
            // Rows above SkyTop repeat the first texture row and rows below the texture repeat the
            // last, because of the clamp.
            int texRow = Shooter98Util.Clamp(row - SkyTop, 0, sky.Height - 1) * sky.Width;
            int pixel = row * width;
            for (int column = 0; column < width; column++, pixel++)
            {
                byte texel = sky.Texels[texRow + ((skyColumnU[column] + yawOffset) & maskU)];
                colors[pixel] = levelBase >= 0 ? colormap[levelBase | texel] : texel;
            }
        }
    }

    /// <summary>
    /// Draws the level's quads cell by cell, nearest cells first, after culling
    /// cells against the view frustum and the draw distance.
    /// </summary>
    public void DrawLevel(Shooter98Level level)
    {
        // Without per-cell quad data the level draws nothing.
        if (level.CellQuadCount == null)
        {
            return;
        }

        int cellCount = level.Width * level.Depth;
        if (visibleCells.Length < cellCount)
        {
            visibleCells = new int[cellCount];
            visibleKeys = new int[cellCount];
            sortedCells = new int[cellCount];
        }

        float cellSize = level.CellSize;
        // About half the diagonal of a square cell, so the circle around the cell centre covers
        // its corners.
        float cellRadius = cellSize * 0.7072f;
        // By default, the level diagonal plus one unit, so every cell passes the distance test.
        float maxDistance = (float)Math.Sqrt(level.Width * level.Width + level.Depth * level.Depth) * cellSize + 1f;
        if (MaxDrawDistance > 0f && MaxDrawDistance < maxDistance)
        {
            maxDistance = MaxDrawDistance;
        }
        // Maps distances from 0 to maxDistance onto keys 0 to 255; for example, maxDistance 51
        // gives keyScale 5, so a cell 10 units away gets key 50.
        float keyScale = 255f / maxDistance;
        int visibleCount = 0;

        for (int i = 0; i < 257; i++)
        {
            bucketCounts[i] = 0;
        }

        for (int cellZ = 0; cellZ < level.Depth; cellZ++)
        {
            for (int cellX = 0; cellX < level.Width; cellX++)
            {
                int cell = cellZ * level.Width + cellX;
                if (level.CellQuadCount[cell] == 0)
                {
                    continue;
                }

                float worldX = (cellX + 0.5f) * cellSize;
                float worldZ = (cellZ + 0.5f) * cellSize;
                float viewX = view.M00 * worldX + view.M02 * worldZ + view.Tx;
                float viewZ = view.M20 * worldX + view.M22 * worldZ + view.Tz;
                // A cell is dropped when it lies entirely behind the camera or entirely outside
                // the left or right frustum plane; each side test is a signed distance to a plane
                // through the eye, compared with the cell radius.
                if (viewZ < -cellRadius
                    || (viewX - viewZ * tanHalf) / planeNorm > cellRadius
                    || (-viewX - viewZ * tanHalf) / planeNorm > cellRadius)
                {
                    continue;
                }

                // Distance to the near edge of the cell's circle; negative when the camera is
                // inside the circle, which maps to key 0.
                float distance = (float)Math.Sqrt(viewX * viewX + viewZ * viewZ) - cellRadius;
                if (distance <= maxDistance)
                {
                    int key = distance <= 0f ? 0 : (int)(distance * keyScale);
                    if (key > 255)
                    {
                        key = 255;
                    }
                    if (key < 0)
                    {
                        key = 0;
                    }
                    visibleCells[visibleCount] = cell;
                    visibleKeys[visibleCount] = key;
                    // Counted at key+1 so that the prefix sum below leaves bucketCounts[k] holding
                    // the first output slot for key k.
                    bucketCounts[key + 1]++;
                    visibleCount++;
                }
            }
        }

        // Counting sort by distance key.
        for (int i = 1; i < 257; i++)
        {
            bucketCounts[i] += bucketCounts[i - 1];
        }
        for (int i = 0; i < visibleCount; i++)
        {
            // A stable counting sort: cells with equal keys keep their row-major scan order, and
            // the result runs near to far.
            sortedCells[bucketCounts[visibleKeys[i]]++] = visibleCells[i];
        }

        Shooter98Raster raster = Raster;
        raster.DepthBias = 0f;
        float camX = camera.X;
        float camY = camera.Y;
        float camZ = camera.Z;

        for (int i = 0; i < visibleCount; i++)
        {
            int cell = sortedCells[i];
            int firstQuad = level.CellQuadStart[cell];
            int endQuad = firstQuad + level.CellQuadCount[cell];
            CellsDrawn++;
            for (int quad = firstQuad; quad < endQuad; quad++)
            {
                // Skip quads facing away from the camera.
                if (level.QNx[quad] * camX + level.QNy[quad] * camY + level.QNz[quad] * camZ - level.QD[quad] <= 0f)
                {
                    continue;
                }
                raster.BeginPolygon();
                for (int vertex = quad * 4; vertex < quad * 4 + 4; vertex++)
                {
                    float x = level.QX[vertex];
                    float y = level.QY[vertex];
                    float z = level.QZ[vertex];
                    // The yaw-only view matrix lets the transform be written out inline: X and Z
                    // are rotated, and Y is only shifted.
                    raster.Vertex(view.M00 * x + view.M02 * z + view.Tx, y + view.Ty, view.M20 * x + view.M22 * z + view.Tz, level.QU[vertex], level.QV[vertex]);
                }
                // Level quads pass colour 0 and flags 0; lighting comes from each quad's stored
                // QLight16.
                raster.DrawPolygon(level.Textures[level.QTex[quad]], 0, level.QLight16[quad], 0);
            }
        }
    }

    public void DrawMesh(Shooter98Mesh mesh, in Shooter98Xform objectToWorld, int light, int flags = 0)
    {
        // Combining view with objectToWorld gives object-to-view for positions, while
        // objectToWorld alone is passed as the lighting frame, so shading stays fixed to the world
        // as the camera turns.
        Shooter98Xform toView = Shooter98Xform.Combine(in view, in objectToWorld);
        Raster.DepthBias = 0f;
        DrawMeshInternal(mesh, in toView, in objectToWorld, light, flags);
    }

    public void DrawModel(Shooter98Model model, Shooter98Pose pose, in Shooter98Xform objectToWorld, int light, int flags = 0)
    {
        // Fills partWorld for every part before the loop reads it.
        ComputeParts(model, pose, in objectToWorld);
        Raster.DepthBias = 0f;
        for (int part = 0; part < model.PartCount; part++)
        {
            Shooter98Mesh mesh = model.Mesh(part);
            if (mesh != null && !IsHidden(pose, part))
            {
                Shooter98Xform toView = Shooter98Xform.Combine(in view, in partWorld[part]);
                DrawMeshInternal(mesh, in toView, in partWorld[part], light, flags);
            }
        }
    }

    /// <summary>
    /// Builds each part's transform from its pivot, pose and parent.
    /// </summary>
    public Shooter98Xform[] ComputeParts(Shooter98Model model, Shooter98Pose pose, in Shooter98Xform objectToWorld)
    {
        // A null pose, or parts beyond the pose's part count, get only their pivot translation.
        int posedParts = pose != null ? pose.PartCount : 0;
        for (int part = 0; part < model.PartCount; part++)
        {
            Dunk98Vec3 pivot = model.Pivot(part);
            Shooter98Xform local = part < posedParts
                ? Shooter98Xform.FromEulerDegrees(pose.Pitch[part], pose.Yaw[part], pose.Roll[part], pivot.X + pose.OffsetX[part], pivot.Y + pose.OffsetY[part], pivot.Z + pose.OffsetZ[part])
                : Shooter98Xform.Translation(pivot.X, pivot.Y, pivot.Z);
            int parent = model.Parent(part);
            // The parent's entry is read from this same pass, so a parent must have a lower index
            // than its children, or a stale transform from an earlier call is used.
            partWorld[part] = parent < 0
                ? Shooter98Xform.Combine(in objectToWorld, in local)
                : Shooter98Xform.Combine(in partWorld[parent], in local);
        }
        // Returns the shared internal array, which the next ComputeParts or model draw overwrites.
        return partWorld;
    }

    public void DrawViewMesh(Shooter98Mesh mesh, in Shooter98Xform objectToView, int light, int flags = 0)
    {
        BeginViewPass();
        // In a view pass the same transform serves as the lighting frame, so the light direction
        // stays fixed relative to the camera.
        DrawMeshInternal(mesh, in objectToView, in objectToView, light, flags);
        EndViewPass();
    }

    public void DrawViewModel(Shooter98Model model, Shooter98Pose pose, in Shooter98Xform objectToView, int light, int flags = 0)
    {
        // Parts are posed straight into view space, so partWorld holds object-to-view transforms
        // here.
        ComputeParts(model, pose, in objectToView);
        BeginViewPass();
        for (int part = 0; part < model.PartCount; part++)
        {
            Shooter98Mesh mesh = model.Mesh(part);
            if (mesh != null && !IsHidden(pose, part))
            {
                DrawMeshInternal(mesh, in partWorld[part], in partWorld[part], light, flags);
            }
        }
        EndViewPass();
    }

    private static bool IsHidden(Shooter98Pose pose, int part)
    {
        return pose != null && part < pose.PartCount && pose.Hidden[part];
    }

    private void BeginViewPass()
    {
        // The raster gets the view-model depth bias and no distance fade for this pass;
        // EndViewPass restores the values Begin set.
        Raster.DepthBias = ViewModelDepthBias;
        Raster.FadePerMetre16 = 0f;
    }

    private void EndViewPass()
    {
        Raster.DepthBias = 0f;
        Raster.FadePerMetre16 = FadeLevelsPerMetre * 16f;
    }

    private void DrawMeshInternal(Shooter98Mesh mesh, in Shooter98Xform toView, in Shooter98Xform toLightSpace, int light, int flags)
    {
        // Finish is run lazily on the first draw of a mesh.
        if (!mesh.Finished)
        {
            mesh.Finish();
        }

        // Bounding sphere cull against near plane and side planes.
        Dunk98Vec3 center = toView.Point(mesh.Center);
        float radius = mesh.Radius;
        // Bounding-sphere cull: the same plane tests as the level cells, with the near test moved
        // back by the radius.
        if (center.Z < 0.05f - radius
            || (center.X - center.Z * tanHalf) / planeNorm > radius
            || (-center.X - center.Z * tanHalf) / planeNorm > radius)
        {
            return;
        }

        float[] vx = mesh.WX;
        float[] vy = mesh.WY;
        float[] vz = mesh.WZ;
        float[] srcX = mesh.VX;
        float[] srcY = mesh.VY;
        float[] srcZ = mesh.VZ;
        // View-space positions are written into the mesh's own WX/WY/WZ arrays, so each draw
        // overwrites the previous draw's results for that mesh.
        for (int v = 0; v < mesh.VertexCount; v++)
        {
            float x = srcX[v];
            float y = srcY[v];
            float z = srcZ[v];
            vx[v] = toView.M00 * x + toView.M01 * y + toView.M02 * z + toView.Tx;
            vy[v] = toView.M10 * x + toView.M11 * y + toView.M12 * z + toView.Ty;
            vz[v] = toView.M20 * x + toView.M21 * y + toView.M22 * z + toView.Tz;
        }

        Shooter98Raster raster = Raster;
        Dunk98Vec3 lightDir = MeshLightDirection;
        int baseLight16 = Shooter98Util.Clamp(light, 0, palette.MaxLevel) << 4;
        int[] indices = mesh.Index;
        float[] uvs = mesh.TriUv;

        for (int tri = 0; tri < mesh.TriangleCount; tri++)
        {
            int i0 = indices[tri * 3];
            int i1 = indices[tri * 3 + 1];
            int i2 = indices[tri * 3 + 2];

            float e1x = vx[i1] - vx[i0];
            float e1y = vy[i1] - vy[i0];
            float e1z = vz[i1] - vz[i0];
            float e2x = vx[i2] - vx[i0];
            float e2y = vy[i2] - vy[i0];
            float e2z = vz[i2] - vz[i0];
            float nx = e1y * e2z - e1z * e2y;
            float ny = e1z * e2x - e1x * e2z;
            float nz = e1x * e2y - e1y * e2x;
            // With the eye at the view origin, a triangle faces the camera when its normal points
            // back toward it, so the dot product with a vertex position is negative.
            bool frontFacing = nx * vx[i0] + ny * vy[i0] + nz * vz[i0] < 0f;
            int triFlags = mesh.TriFlags[tri];

            // Flag 1 marks double-sided triangles.
            if (!frontFacing && (triFlags & 1) == 0)
            {
                continue;
            }
            // Only triangles wholly in front of the near plane are skipped here; partly clipped
            // ones go to the raster.
            if (vz[i0] < 0.05f && vz[i1] < 0.05f && vz[i2] < 0.05f)
            {
                continue;
            }

            float normalX = mesh.NX[tri];
            float normalY = mesh.NY[tri];
            float normalZ = mesh.NZ[tri];
            // The stored normal is turned by the rotation part of toLightSpace only; translation
            // does not apply to directions.
            float lightX = toLightSpace.M00 * normalX + toLightSpace.M01 * normalY + toLightSpace.M02 * normalZ;
            float lightY = toLightSpace.M10 * normalX + toLightSpace.M11 * normalY + toLightSpace.M12 * normalZ;
            float lightZ = toLightSpace.M20 * normalX + toLightSpace.M21 * normalY + toLightSpace.M22 * normalZ;
            // Facing is 1 when the normal points straight against the light direction (fully lit)
            // and -1 when it points along it; back faces of double-sided triangles are flipped so
            // their visible side is shaded.
            float facing = -(lightX * lightDir.X + lightY * lightDir.Y + lightZ * lightDir.Z);
            if (!frontFacing)
            {
                facing = -facing;
            }

            // Example with 3 steps: facing 1 gives 0, facing 0 gives round(1.5) = 2 (Math.Round
            // rounds halves to even), and facing -1 gives 3 levels darker.
            int shade = (int)Math.Round((1f - facing) * 0.5f * MeshShadeSteps);
            int light16 = baseLight16 - (shade << 4);
            int drawFlags = flags;
            // Triangle flags 2 and 4 become draw flags 1 and 2, OR-ed into the caller's flags.
            if ((triFlags & 2) != 0)
            {
                drawFlags |= 1;
            }
            if ((triFlags & 4) != 0)
            {
                drawFlags |= 2;
            }

            raster.BeginPolygon();
            // Each triangle stores its own six UV floats, so vertices shared between triangles can
            // have different UVs.
            raster.Vertex(vx[i0], vy[i0], vz[i0], uvs[tri * 6], uvs[tri * 6 + 1]);
            raster.Vertex(vx[i1], vy[i1], vz[i1], uvs[tri * 6 + 2], uvs[tri * 6 + 3]);
            raster.Vertex(vx[i2], vy[i2], vz[i2], uvs[tri * 6 + 4], uvs[tri * 6 + 5]);
            raster.DrawPolygon(mesh.TriTexture[tri], mesh.TriColor[tri], light16, drawFlags);
        }
    }

    public void DrawBillboard(Shooter98Texture sprite, float x, float y, float z, float width, float height, int light, int flags = 0, bool flipX = false)
    {
        Dunk98Vec3 viewPoint = view.Point(new Dunk98Vec3(x, y, z));
        if (viewPoint.Z < 0.05f)
        {
            return;
        }
        Shooter98Raster raster = Raster;
        // The sprite is centred on x, sits with its bottom edge at y and extends height upward,
        // scaled by focal over depth.
        float scale = raster.Focal / viewPoint.Z;
        float halfWidth = width * 0.5f;
        raster.DepthBias = 0f;
        raster.SpriteDepth(sprite,
            raster.CenterX + (viewPoint.X - halfWidth) * scale,
            raster.HorizonY - (viewPoint.Y + height) * scale,
            raster.CenterX + (viewPoint.X + halfWidth) * scale,
            raster.HorizonY - viewPoint.Y * scale,
            viewPoint.Z, flipX, Shooter98Util.Clamp(light, 0, palette.MaxLevel) << 4, flags);
    }

    public void ResetEffectStats()
    {
        EffectMaxDrawnPx = 0f;
        EffectsDrawn = 0;
        EffectsCulled = 0;
    }

    /// <summary>
    /// Draws an effect sprite. With the cap enabled, effects too close to the
    /// camera are skipped and large ones are shrunk around their centre.
    /// </summary>
    public void DrawEffectBillboard(Shooter98Texture sprite, float x, float y, float z, float width, float height, int light, int flags = 0, bool flipX = false, bool cullNear = true)
    {
        if (EffectsHidden)
        {
            // Hidden effects return before any counter changes.
            return;
        }
        Dunk98Vec3 viewPoint = view.Point(new Dunk98Vec3(x, y, z));
        if (viewPoint.Z < 0.05f)
        {
            return;
        }
        if (EffectCapEnabled && cullNear && viewPoint.Z < EffectCullDistance)
        {
            // Near culling is counted, unlike effects behind the near plane above.
            EffectsCulled++;
            return;
        }

        Shooter98Raster raster = Raster;
        float scale = raster.Focal / viewPoint.Z;
        float halfWidth = width * 0.5f;
        float left = raster.CenterX + (viewPoint.X - halfWidth) * scale;
        float right = raster.CenterX + (viewPoint.X + halfWidth) * scale;
        float top = raster.HorizonY - (viewPoint.Y + height) * scale;
        float bottom = raster.HorizonY - viewPoint.Y * scale;

        if (EffectCapEnabled)
        {
            // Example: a projected effect 200 by 100 pixels shrinks by 0.4 to 80 by 40, keeping
            // the same centre.
            float maxPx = 80f;
            float size = Math.Max(right - left, bottom - top);
            if (size > maxPx)
            {
                float shrink = maxPx / size;
                float midX = (left + right) * 0.5f;
                float midY = (top + bottom) * 0.5f;
                left = midX + (left - midX) * shrink;
                right = midX + (right - midX) * shrink;
                top = midY + (top - midY) * shrink;
                bottom = midY + (bottom - midY) * shrink;
            }
        }

        EffectsDrawn++;
        // Records the largest drawn size after the cap is applied.
        EffectMaxDrawnPx = Math.Max(EffectMaxDrawnPx, Math.Max(right - left, bottom - top));
        raster.DepthBias = 0f;
        raster.SpriteDepth(sprite, left, top, right, bottom, viewPoint.Z, flipX, Shooter98Util.Clamp(light, 0, palette.MaxLevel) << 4, flags);
    }

    public void DrawBillboard(Shooter98SpriteSet spriteSet, float x, float y, float z, float objectYaw, int light, int flags = 0)
    {
        // The sprite set picks a facing from the object's yaw and the camera position; a null
        // facing draws nothing, and each facing can be mirrored through FlipX.
        int facing = spriteSet.FacingFor(x, z, objectYaw, camera.X, camera.Z);
        Shooter98Texture sprite = spriteSet.Facings[facing];
        if (sprite != null)
        {
            DrawBillboard(sprite, x, y, z, spriteSet.Width, spriteSet.Height, light, flags, spriteSet.FlipX[facing]);
        }
    }
}
}

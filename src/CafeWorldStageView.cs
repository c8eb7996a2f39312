using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Mirrors the flat 2D cafe world onto a 3D stage and renders it with a perspective camera placed at
    /// the active vending machine's camera mount.
    ///
    /// Every source sprite gets its own mirror. Sprites under the floor roots lie flat, sprites under the
    /// far wall roots stand on one plane at the far wall's base, side wall strips stand along the depth
    /// axis at their inner edge, and sprites under the ignore roots are not shown. The nearest listed
    /// ancestor decides; everything else stands upright, on the floor at its own foot, on the desk of
    /// its PC slot, or on the surface below its anchor.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    [DisallowMultipleComponent]
    public sealed class CafeWorldStageView : MonoBehaviour
    {
        private enum MirrorKind
        {
            Upright,
            Floor,
            FarWall,
            SideWall,
            Ignore
        }

        /// <summary>
        /// One stage copy per bound source renderer. Anchor fields cache the picked surface height
        /// between frames.
        /// </summary>
        private sealed class Mirror
        {
            public SpriteRenderer Source;
            public SpriteRenderer Renderer;
            public Transform Transform;
            public MirrorKind Kind;
            public bool Visible;
            public bool IsWallStructure;
            public GroundSupport Support;
            public int SurfaceIndex = -1;
            public Transform Anchor;
            public bool AnchorPicked;
            public float AnchorPickX;
            public float AnchorGroundY;
        }

        private enum GroundSupport
        {
            Own,
            Surface,
            Anchor
        }

        /// <summary>
        /// A desk's lateral extent and lowest edge, in the cafe root's space.
        /// </summary>
        private struct SupportSurface
        {
            public float MinX;
            public float MaxX;
            public float GroundY;
        }

        /// <summary>
        /// Tags on source transforms; the nearest tagged ancestor decides an upright sprite's
        /// GroundSupport.
        /// </summary>
        private enum SupportTag
        {
            OwnGround,
            SlotSurface,
            Anchor,
            Duck
        }

        private struct SupportTagInfo
        {
            public SupportTag Tag;
            public int SurfaceIndex;
        }

        [Header("Source World")]
        [SerializeField]
        [Tooltip("Root of the 2D cafe world to mirror (CafeWorld). Every SpriteRenderer below it is mirrored.")]
        private Transform sourceRoot;

        [Tooltip("Roots whose sprites lie flat on the stage floor.")]
        [SerializeField]
        private Transform[] floorRoots = new Transform[0];

        [Tooltip("Roots whose sprites stand on the far wall plane at their height above the far wall's base (walls, windows, posters, signs).")]
        [SerializeField]
        private Transform[] farWallRoots = new Transform[0];

        [Tooltip("Structural far wall strips (base, middle, top trim). Only these set the far wall's base line and height; posters, signs and other decorations keep their own height on the wall but never move it. Empty = every far wall sprite counts.")]
        [SerializeField]
        private Transform[] farWallStructureRoots = new Transform[0];

        [Tooltip("Roots whose vertical wall strips become side wall planes along the depth axis, as tall as the far wall. Each plane stands at the strip's inner opaque edge and reaches from the floor's near edge to the far wall.")]
        [SerializeField]
        private Transform[] sideWallRoots = new Transform[0];

        [Tooltip("Roots that are not mirrored (near wall, things beside or behind the camera). The nearest listed ancestor decides; everything not listed stands upright.")]
        [SerializeField]
        private Transform[] ignoreRoots = new Transform[0];

        [Header("Stage")]
        [Tooltip("Stage depth units per 2D world unit along the 2D Y axis. Above 1 undoes the 3/4 view's foreshortening of the floor.")]
        [SerializeField]
        [Min(0.1f)]
        private float depthScale = 1.8f;

        [Tooltip("Tiles added to the near side and to both lateral sides of tiled floor sprites on the stage, so the floor reaches under the camera, under the nearest furniture and under the side walls' base. Use an even number to keep the tile pattern in place.")]
        [SerializeField]
        [Min(0)]
        private int floorExtensionTiles = 2;

        [Tooltip("Seconds (unscaled) between safety rescans of the source renderers. Added or removed transforms trigger a rescan at once.")]
        [SerializeField]
        [Min(0.1f)]
        private float rescanIntervalSeconds = 1f;

        [Tooltip("Stage depth offset of the camera from the machine's base. Negative pulls the camera back into the near wall so the nearest tables stay in view.")]
        [SerializeField]
        private float cameraDepthOffset = -1.2f;

        [Header("Camera")]
        [Tooltip("Perspective camera that renders the stage into the feed texture. Keep it disabled in the scene; it is enabled only while a feed shows the stage. Its culling mask must include this object's layer and the Global Light 2D's layer (unlit sprites render black otherwise).")]
        [SerializeField]
        private Camera stageCamera;

        [Tooltip("Vending machine whose camera mount defines the stage camera viewpoint. No signal while it is missing or hidden.")]
        [SerializeField]
        private CafeWorldVendingMachineView activeMachine;

        [Tooltip("Feed texture size used when no viewer reports a size.")]
        [SerializeField]
        private Vector2Int fallbackOutputSize = new Vector2Int(462, 357);

        // Sort bands keep the flat floor, the far wall, the side walls and everything upright in separate
        // ranges (bands are 1000 wide, source orders are clamped to +-400 within their band).
        private const int FloorSortingBand = -32000;
        private const int FarWallSortingBand = -31000;
        private const int SideWallSortingBand = -30000;
        private const int SortingBandHalfRange = 400;
        private const int MinimumUprightSortingOrder = -29000;

        // Smallest camera height, and the smallest gap upright mirrors keep in front of the far wall's base.
        private const float UprightWallGap = 0.05f;

        // Far wall height used when no far wall height is measured.
        private const float FallbackWallHeight = 4f;

        private const int MinimumOutputSize = 16;
        private const int MaximumOutputSize = 2048;

        private readonly List<SpriteRenderer> scanBuffer = new List<SpriteRenderer>(512);
        private readonly List<Mirror> mirrors = new List<Mirror>(512);
        private readonly List<CafeWorldStageFeedView> viewers = new List<CafeWorldStageFeedView>(2);
        private readonly List<CafeWorldPcSlotMarker> markerBuffer = new List<CafeWorldPcSlotMarker>(8);
        private readonly List<CafeWorldMoneyBillBurst> billBuffer = new List<CafeWorldMoneyBillBurst>(16);
        private readonly List<CafeWorldTraitPopup> popupBuffer = new List<CafeWorldTraitPopup>(8);
        private readonly List<CafeWorldRubberDuckView> duckBuffer = new List<CafeWorldRubberDuckView>(2);
        private readonly List<SpriteRenderer> surfaceRendererBuffer = new List<SpriteRenderer>(16);
        private readonly List<SupportSurface> surfaces = new List<SupportSurface>(8);
        private readonly Dictionary<Transform, SupportTagInfo> supportTags = new Dictionary<Transform, SupportTagInfo>(128);
        private Transform mirrorRoot;
        private RenderTexture outputTexture;
        private MaterialPropertyBlock propertyBlock;

        private int boundCount;
        private int lastHierarchyCount = -1;
        private bool rescanRequested = true;
        private float nextRescanTime;

        private bool hasSignal;
        private bool hasFarWall;
        private float farWallBaseY;
        private float farWallHeight = FallbackWallHeight;
        private float roomCenterX;
        private bool hasFloor;
        private float floorNearY;

        public RenderTexture OutputTexture
        {
            get { return outputTexture; }
        }

        public bool HasSignal
        {
            get { return hasSignal; }
        }

        public CafeWorldVendingMachineView ActiveMachine
        {
            get { return activeMachine; }
        }

        public int SourceRendererCount
        {
            get { return boundCount; }
        }

        public int VisibleMirrorCount
        {
            get
            {
                int visible = 0;

                for (int i = 0; i < boundCount; i++)
                {
                    if (mirrors[i].Visible)
                    {
                        visible++;
                    }
                }

                return visible;
            }
        }

        /// <summary>
        /// Looks from this machine's camera mount. Break views pass their own machine, game views the active one.
        /// </summary>
        public void SetActiveMachine(CafeWorldVendingMachineView machine)
        {
            activeMachine = machine;
        }

        /// <summary>
        /// Registered feed widgets report the texture size they want. The largest requested size wins.
        /// </summary>
        public void RegisterViewer(CafeWorldStageFeedView viewer)
        {
            if (viewer != null && !viewers.Contains(viewer))
            {
                viewers.Add(viewer);
            }
        }

        public void UnregisterViewer(CafeWorldStageFeedView viewer)
        {
            viewers.Remove(viewer);
        }

        private void OnDisable()
        {
            SetLive(false);
            hasSignal = false;
            DestroyMirrors();
            ReleaseOutputTexture();
        }

        private void OnDestroy()
        {
            ReleaseOutputTexture();
        }

        private void LateUpdate()
        {
            PruneViewers();

            Vector3 cameraPosition;
            Quaternion cameraRotation;
            // sourceRoot is checked before TryGetCameraPose, which reads it. Losing any input
            // drops the texture as well, not just the camera.
            if (viewers.Count == 0 || sourceRoot == null || stageCamera == null || !TryGetCameraPose(out cameraPosition, out cameraRotation))
            {
                SetLive(false);
                hasSignal = false;
                ReleaseOutputTexture();
                return;
            }

            // The texture is set up first because it assigns the camera target. The mirror root
            // must exist before SetLive can activate it and before a rescan parents new mirrors
            // under it.
            EnsureOutputTexture();
            EnsureMirrorRoot();
            SetLive(true);

            RescanIfNeeded();
            UpdateMirrors();

            // The mirror root is a child of this object with an identity local transform, so stage
            // space equals this object's local space. The pose is converted to world space the
            // same way.
            stageCamera.transform.SetPositionAndRotation(transform.TransformPoint(cameraPosition), transform.rotation * cameraRotation);
            hasSignal = outputTexture != null;
        }

        private void PruneViewers()
        {
            // The loop runs backwards so RemoveAt does not skip the next viewer.
            for (int i = viewers.Count - 1; i >= 0; i--)
            {
                CafeWorldStageFeedView viewer = viewers[i];
                if (viewer == null || !viewer.isActiveAndEnabled)
                {
                    viewers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Camera position in stage space and look rotation relative to the stage, from the active machine's camera mount.
        /// </summary>
        private bool TryGetCameraPose(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            if (activeMachine == null || !activeMachine.IsShown)
            {
                return false;
            }

            Transform mount = activeMachine.CameraPoint;
            SpriteRenderer machineRenderer = activeMachine.MachineRenderer;
            if (mount == null || machineRenderer == null)
            {
                return false;
            }

            Vector3 mountInSource = sourceRoot.InverseTransformPoint(mount.position);
            float machineBaseY = sourceRoot.InverseTransformPoint(machineRenderer.bounds.min).y;

            // The camera height is the mount's height above the machine's base, at least
            // UprightWallGap. With the mount at 2.3 and the base at 1.0, the height is 1.3.
            float uprightY = Mathf.Max(UprightWallGap, mountInSource.y - machineBaseY);
            // The depth follows the floor mapping and then the offset. A base at 1.0 with a depth
            // scale of 1.8 and an offset of -1.2 gives 0.6.
            position = new Vector3(mountInSource.x, uprightY, machineBaseY * depthScale + cameraDepthOffset);

            rotation = Quaternion.Euler(activeMachine.CameraPitchDegrees, activeMachine.CameraYawDegrees, 0f);
            return true;
        }

        private void SetLive(bool value)
        {
            if (stageCamera != null && stageCamera.enabled != value)
            {
                stageCamera.enabled = value;
            }

            if (mirrorRoot != null && mirrorRoot.gameObject.activeSelf != value)
            {
                mirrorRoot.gameObject.SetActive(value);
            }
        }

        private void EnsureOutputTexture()
        {
            Vector2Int requested = GetRequestedOutputSize();

            if (outputTexture == null || outputTexture.width != requested.x || outputTexture.height != requested.y)
            {
                ReleaseOutputTexture();

                outputTexture = new RenderTexture(requested.x, requested.y, 16, RenderTextureFormat.ARGB32)
                {
                    name = "CafeWorldStage_FeedRT",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                    autoGenerateMips = false,
                    antiAliasing = 1,
                    hideFlags = HideFlags.DontSave
                };

                outputTexture.Create();
            }

            if (stageCamera.targetTexture != outputTexture)
            {
                stageCamera.targetTexture = outputTexture;
            }
        }

        private Vector2Int GetRequestedOutputSize()
        {
            int width = 0;
            int height = 0;

            for (int i = 0; i < viewers.Count; i++)
            {
                Vector2Int requested = viewers[i].RequestedPixelSize;
                // The largest area wins, and on a tie the earlier viewer is kept. For example,
                // 462x357 (164,934 pixels) beats 600x200 (120,000). The chosen pair is then
                // clamped per axis.
                if (requested.x * requested.y > width * height)
                {
                    width = requested.x;
                    height = requested.y;
                }
            }

            if (width <= 0 || height <= 0)
            {
                width = fallbackOutputSize.x;
                height = fallbackOutputSize.y;
            }

            // Each axis is clamped on its own to 16..2048, so a requested 4000x100 becomes
            // 2048x100.
            return new Vector2Int(Mathf.Clamp(width, MinimumOutputSize, MaximumOutputSize), Mathf.Clamp(height, MinimumOutputSize, MaximumOutputSize));
        }

        private void ReleaseOutputTexture()
        {
            // The camera is detached before the texture is destroyed, so it never holds a
            // destroyed target.
            if (stageCamera != null && stageCamera.targetTexture == outputTexture)
            {
                stageCamera.targetTexture = null;
            }

            if (outputTexture == null)
            {
                return;
            }

            outputTexture.Release();
            // Destroy is deferred to the end of the frame, so the field is cleared now. Releasing
            // twice is a no-op, which lets OnDisable and OnDestroy both call this.
            Destroy(outputTexture);
            outputTexture = null;
        }

        private void EnsureMirrorRoot()
        {
            if (mirrorRoot != null)
            {
                return;
            }

            GameObject go = new GameObject("StageMirrors");
            go.hideFlags = HideFlags.DontSave;
            go.layer = gameObject.layer;
            mirrorRoot = go.transform;
            // Passing false keeps the new object's zero position, identity rotation and unit scale
            // as local values. This is what makes the mirror root's space this object's space.
            mirrorRoot.SetParent(transform, false);

            // A fresh root has no mirror objects under it, so every old binding is dropped and a
            // rescan is forced.
            mirrors.Clear();
            boundCount = 0;
            rescanRequested = true;
        }

        private void DestroyMirrors()
        {
            if (mirrorRoot != null)
            {
                Destroy(mirrorRoot.gameObject);
                mirrorRoot = null;
            }

            mirrors.Clear();
            boundCount = 0;
            // -1 never matches a real hierarchy count, so the next check rescans.
            lastHierarchyCount = -1;
            rescanRequested = true;
        }

        /// <summary>
        /// Rescans the source renderers when the cafe hierarchy changed or an interval elapsed, and
        /// reclassifies the mirrors.
        /// </summary>
        private void RescanIfNeeded()
        {
            // hierarchyCount only changes when transforms are added or removed. Renderers added to
            // or removed from existing objects are picked up by the interval rescan.
            int hierarchyCount = sourceRoot.hierarchyCount;
            bool timeForRescan = Time.unscaledTime >= nextRescanTime;

            if (!rescanRequested && hierarchyCount == lastHierarchyCount && !timeForRescan)
            {
                return;
            }

            rescanRequested = false;
            lastHierarchyCount = hierarchyCount;
            nextRescanTime = Time.unscaledTime + rescanIntervalSeconds;

            // Keep the existing binding while the set of renderers is unchanged, so sprite sheet animations
            // do not hop between mirrors. New sources get new mirrors, and mirrors left over are hidden.
            sourceRoot.GetComponentsInChildren(true, scanBuffer);

            // Mirrors are bound by scan index. Any change in count or order rebinds from the first
            // difference on, while an unchanged list keeps every binding.
            bool sourcesChanged = scanBuffer.Count != boundCount;
            for (int i = 0; !sourcesChanged && i < boundCount; i++)
            {
                sourcesChanged = mirrors[i].Source != scanBuffer[i];
            }

            if (sourcesChanged)
            {
                // Existing mirror objects are reused by index, and their renderer state is
                // overwritten by CopyAppearance on the next update.
                for (int i = 0; i < scanBuffer.Count; i++)
                {
                    if (i >= mirrors.Count)
                    {
                        mirrors.Add(CreateMirror());
                    }

                    mirrors[i].Source = scanBuffer[i];
                }

                // Mirrors past the new count stay in the list for later reuse but are hidden and
                // unbound. boundCount then shrinks, so the loops no longer visit them.
                for (int i = scanBuffer.Count; i < boundCount; i++)
                {
                    mirrors[i].Source = null;
                    SetMirrorVisible(mirrors[i], false);
                }

                boundCount = scanBuffer.Count;
            }

            scanBuffer.Clear();
            // Tags are rebuilt before classification because ClassifySupport reads them.
            BuildSupportTags();

            for (int i = 0; i < boundCount; i++)
            {
                Mirror mirror = mirrors[i];
                Transform sourceTransform = mirror.Source != null ? mirror.Source.transform : null;
                // The support fields are reset on every rescan so stale anchors or surface indices
                // from an earlier binding never carry over.
                mirror.Kind = sourceTransform != null ? Classify(sourceTransform) : MirrorKind.Ignore;
                mirror.IsWallStructure = mirror.Kind == MirrorKind.FarWall && IsUnderAny(sourceTransform, farWallStructureRoots);
                mirror.Support = GroundSupport.Own;
                mirror.SurfaceIndex = -1;
                mirror.Anchor = null;
                mirror.AnchorPicked = false;
                if (mirror.Kind == MirrorKind.Upright)
                {
                    ClassifySupport(i);
                }
            }

            // Both measurements read Kind and IsWallStructure, so they run after classification.
            MeasureFarWall();
            MeasureFloor();
        }

        private Mirror CreateMirror()
        {
            GameObject go = new GameObject("StageMirror");
            go.hideFlags = HideFlags.DontSave;
            go.layer = gameObject.layer;

            Transform goTransform = go.transform;
            goTransform.SetParent(mirrorRoot, false);

            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            // The renderer starts disabled to match Visible = false. SetMirrorVisible only acts on
            // a change.
            renderer.enabled = false;

            return new Mirror
            {
                Renderer = renderer,
                Transform = goTransform,
                Kind = MirrorKind.Ignore,
                Visible = false
            };
        }

        /// <summary>
        /// Tags the transforms that decide what an upright sprite rests on: each PC slot marker gets the
        /// desk surface built from its shared furniture, the furniture itself keeps its own ground, and
        /// money bills, trait popups and rubber ducks are tagged on their own objects.
        /// </summary>
        private void BuildSupportTags()
        {
            supportTags.Clear();
            surfaces.Clear();

            sourceRoot.GetComponentsInChildren(true, markerBuffer);
            for (int markerIndex = 0; markerIndex < markerBuffer.Count; markerIndex++)
            {
                CafeWorldPcSlotMarker marker = markerBuffer[markerIndex];
                // A marker gets a surface tag only when its furniture yielded bounds; otherwise
                // its sprites fall through to tags higher up.
                int surfaceIndex = AddSurface(marker.SharedFurnitureObjects);
                if (surfaceIndex >= 0)
                {
                    supportTags[marker.transform] = new SupportTagInfo { Tag = SupportTag.SlotSurface, SurfaceIndex = surfaceIndex };
                }

                // The desk furniture is tagged OwnGround after the marker, so its own sprites
                // stand at their own foot. The walk stops at them before it reaches the marker's
                // SlotSurface tag.
                TagObjects(marker.SharedFurnitureObjects, SupportTag.OwnGround);
                TagLayoutFurniture(marker.FrontLayout);
                TagLayoutFurniture(marker.BackLayout);
            }

            markerBuffer.Clear();

            // Money bills rest on the surface below their own transform.
            sourceRoot.GetComponentsInChildren(true, billBuffer);
            for (int billIndex = 0; billIndex < billBuffer.Count; billIndex++)
            {
                // The dictionary indexer overwrites, so on a shared transform a later tag wins:
                // duck over popup, popup over bill, and any of these over the furniture tags.
                supportTags[billBuffer[billIndex].transform] = new SupportTagInfo { Tag = SupportTag.Anchor, SurfaceIndex = -1 };
            }

            billBuffer.Clear();

            // Trait popups, likewise.
            sourceRoot.GetComponentsInChildren(true, popupBuffer);
            for (int popupIndex = 0; popupIndex < popupBuffer.Count; popupIndex++)
            {
                supportTags[popupBuffer[popupIndex].transform] = new SupportTagInfo { Tag = SupportTag.Anchor, SurfaceIndex = -1 };
            }

            popupBuffer.Clear();

            // A rubber duck only hides its drop shadow; its support comes from the tags above it.
            sourceRoot.GetComponentsInChildren(true, duckBuffer);
            for (int duckIndex = 0; duckIndex < duckBuffer.Count; duckIndex++)
            {
                supportTags[duckBuffer[duckIndex].transform] = new SupportTagInfo { Tag = SupportTag.Duck, SurfaceIndex = -1 };
            }

            duckBuffer.Clear();
        }

        /// <summary>
        /// Builds one support surface from a slot's shared furniture: its lateral extent and its lowest edge,
        /// in the cafe root's space. Enabled renderers count; hidden ones only when no enabled one was found.
        /// </summary>
        private int AddSurface(GameObject[] tableObjects)
        {
            if (tableObjects == null)
            {
                return -1;
            }

            bool hasBounds = false;
            SupportSurface surface = default(SupportSurface);

            // Pass 0 sees only enabled renderers on active objects. Pass 1, which runs only if
            // pass 0 found nothing, also takes inactive objects and disabled renderers, so a
            // hidden desk still yields a surface.
            for (int pass = 0; pass < 2 && !hasBounds; pass++)
            {
                bool includeInactive = pass == 1;

                for (int objectIndex = 0; objectIndex < tableObjects.Length; objectIndex++)
                {
                    GameObject tableObject = tableObjects[objectIndex];
                    if (tableObject == null)
                    {
                        continue;
                    }

                    tableObject.GetComponentsInChildren(includeInactive, surfaceRendererBuffer);
                    for (int rendererIndex = 0; rendererIndex < surfaceRendererBuffer.Count; rendererIndex++)
                    {
                        SpriteRenderer stacked = surfaceRendererBuffer[rendererIndex];
                        if (stacked.sprite == null || (!includeInactive && !stacked.enabled))
                        {
                            continue;
                        }

                        Bounds bounds = stacked.bounds;
                        Vector3 local = sourceRoot.InverseTransformPoint(bounds.min);
                        Vector3 localMax = sourceRoot.InverseTransformPoint(bounds.max);
                        if (!hasBounds)
                        {
                            surface.MinX = local.x;
                            surface.MaxX = localMax.x;
                            surface.GroundY = local.y;
                            hasBounds = true;
                        }
                        else
                        {
                            surface.MinX = Mathf.Min(surface.MinX, local.x);
                            surface.MaxX = Mathf.Max(surface.MaxX, localMax.x);
                            surface.GroundY = Mathf.Min(surface.GroundY, local.y);
                        }
                    }

                    surfaceRendererBuffer.Clear();
                }
            }

            if (!hasBounds)
            {
                return -1;
            }

            surfaces.Add(surface);
            return surfaces.Count - 1;
        }

        private void TagObjects(GameObject[] objects, SupportTag tag)
        {
            if (objects == null)
            {
                return;
            }

            for (int i = 0; i < objects.Length; i++)
            {
                if (objects[i] != null)
                {
                    supportTags[objects[i].transform] = new SupportTagInfo { Tag = tag, SurfaceIndex = -1 };
                }
            }
        }

        private void TagLayoutFurniture(CafeWorldPcTableLayout layout)
        {
            if (layout == null)
            {
                return;
            }

            // Only slots 0 to 2 of each layout are tagged.
            for (int slotIndex = 0; slotIndex < 3; slotIndex++)
            {
                CafeWorldPcSlotEntry slot = layout.GetSlot(slotIndex);
                if (slot != null)
                {
                    TagObjects(slot.FurnitureObjects, SupportTag.OwnGround);
                }
            }
        }

        /// <summary>
        /// Walks up from the sprite to the cafe root and takes the support of the nearest tagged transform.
        /// Drop shadows of anchored sprites and of rubber ducks are not mirrored.
        /// </summary>
        private void ClassifySupport(int mirrorIndex)
        {
            Mirror mirror = mirrors[mirrorIndex];
            // The walk stops below the cafe root, so a tag on the root itself is never read. With
            // no tag found, the sprite keeps its own ground.
            for (Transform current = mirror.Source.transform; current != null && current != sourceRoot; current = current.parent)
            {
                SupportTagInfo tag;
                if (!supportTags.TryGetValue(current, out tag))
                {
                    continue;
                }

                switch (tag.Tag)
                {
                    case SupportTag.OwnGround:
                        return;
                    case SupportTag.SlotSurface:
                        mirror.Support = GroundSupport.Surface;
                        mirror.SurfaceIndex = tag.SurfaceIndex;
                        return;
                    case SupportTag.Anchor:
                        if (IsDropShadow(mirrorIndex))
                        {
                            mirror.Kind = MirrorKind.Ignore;
                            return;
                        }

                        mirror.Support = GroundSupport.Anchor;
                        mirror.Anchor = current;
                        return;
                    case SupportTag.Duck:
                        if (IsDropShadow(mirrorIndex))
                        {
                            mirror.Kind = MirrorKind.Ignore;
                            return;
                        }

                        // A non-shadow sprite under a duck does not stop here: the walk goes on to
                        // the ancestor tags for its support.
                        break;
                }
            }
        }

        /// <summary>
        /// A drop shadow shares its parent and sprite with a neighbouring renderer on the same sorting layer
        /// that draws above it.
        /// </summary>
        private bool IsDropShadow(int mirrorIndex)
        {
            SpriteRenderer shadow = mirrors[mirrorIndex].Source;
            Transform shadowParent = shadow.transform.parent;
            if (shadowParent == null || shadow.sprite == null)
            {
                return false;
            }

            // Only the direct scan neighbours are tested. This relies on the renderers keeping
            // hierarchy order, so a shadow and its caster under one parent sit next to each other.
            return IsShadowCaster(mirrorIndex - 1, shadow, shadowParent) || IsShadowCaster(mirrorIndex + 1, shadow, shadowParent);
        }

        private bool IsShadowCaster(int mirrorIndex, SpriteRenderer shadow, Transform parent)
        {
            // Neighbours outside the bound range never count as casters.
            if (mirrorIndex < 0 || mirrorIndex >= boundCount)
            {
                return false;
            }

            SpriteRenderer caster = mirrors[mirrorIndex].Source;
            return caster != null
                && caster.transform.parent == parent
                && caster.sprite == shadow.sprite
                && caster.sortingLayerID == shadow.sortingLayerID
                && caster.sortingOrder > shadow.sortingOrder;
        }

        /// <summary>
        /// True when the sprite sits at or below one of the roots, up to the cafe root.
        /// </summary>
        private bool IsUnderAny(Transform sourceTransform, Transform[] roots)
        {
            if (roots == null || roots.Length == 0)
            {
                return false;
            }

            // The cafe root itself counts as a listed root here, but nothing above it does.
            for (Transform current = sourceTransform; current != null; current = current.parent)
            {
                if (Contains(roots, current))
                {
                    return true;
                }

                if (current == sourceRoot)
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Nearest listed ancestor wins, from the sprite's own object up to the cafe root; a sprite under
        /// no category root is a prop and stands upright.
        /// </summary>
        private MirrorKind Classify(Transform sourceTransform)
        {
            // On one transform, ignore wins over floor, floor over far wall, and far wall over
            // side wall. The cafe root itself is checked before the walk stops.
            for (Transform current = sourceTransform; current != null; current = current.parent)
            {
                if (Contains(ignoreRoots, current))
                {
                    return MirrorKind.Ignore;
                }

                if (Contains(floorRoots, current))
                {
                    return MirrorKind.Floor;
                }

                if (Contains(farWallRoots, current))
                {
                    return MirrorKind.FarWall;
                }

                if (Contains(sideWallRoots, current))
                {
                    return MirrorKind.SideWall;
                }

                if (current == sourceRoot)
                {
                    break;
                }
            }

            return MirrorKind.Upright;
        }

        private static bool Contains(Transform[] roots, Transform candidate)
        {
            if (roots == null)
            {
                return false;
            }

            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == candidate)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Measures the far wall's base line, height and lateral center from its active sprites, only the
        /// structural ones when structure roots are set.
        /// </summary>
        private void MeasureFarWall()
        {
            hasFarWall = false;
            // With no structure roots set, every active far wall sprite counts toward the
            // measurement.
            bool structureOnly = farWallStructureRoots != null && farWallStructureRoots.Length > 0;
            float minY = 0f;
            float maxY = 0f;
            float minX = 0f;
            float maxX = 0f;

            for (int i = 0; i < boundCount; i++)
            {
                Mirror mirror = mirrors[i];
                SpriteRenderer source = mirror.Source;
                if (mirror.Kind != MirrorKind.FarWall
                    || (structureOnly && !mirror.IsWallStructure)
                    || source == null
                    || source.sprite == null
                    || source.gameObject.activeInHierarchy == false)
                {
                    continue;
                }

                Bounds bounds = source.bounds;
                Vector3 min = sourceRoot.InverseTransformPoint(bounds.min);
                Vector3 max = sourceRoot.InverseTransformPoint(bounds.max);

                if (!hasFarWall)
                {
                    minY = min.y;
                    maxY = max.y;
                    minX = min.x;
                    maxX = max.x;
                    hasFarWall = true;
                }
                else
                {
                    minY = Mathf.Min(minY, min.y);
                    maxY = Mathf.Max(maxY, max.y);
                    minX = Mathf.Min(minX, min.x);
                    maxX = Mathf.Max(maxX, max.x);
                }
            }

            farWallBaseY = minY;
            // The fallback height is used with no far wall and also when the measured height is
            // 0.1 or less. The base stays 0 when there is no far wall.
            farWallHeight = hasFarWall && maxY - minY > 0.1f ? maxY - minY : FallbackWallHeight;

            // The room's center decides on which side a side wall strip stands.
            roomCenterX = hasFarWall ? (minX + maxX) * 0.5f : 0f;
        }

        /// <summary>
        /// The floor's near edge, including the tile extension on the stage, is where the side walls end.
        /// </summary>
        private void MeasureFloor()
        {
            hasFloor = false;
            floorNearY = 0f;

            for (int i = 0; i < boundCount; i++)
            {
                Mirror mirror = mirrors[i];
                SpriteRenderer source = mirror.Source;
                if (mirror.Kind != MirrorKind.Floor || source == null || source.sprite == null || source.gameObject.activeInHierarchy == false)
                {
                    continue;
                }

                // The tile extension lies on the near side, so it lowers the near edge. With a
                // bottom at -3, 2 tiles of height 1 and scale 1, the near edge is -5.
                float nearEdge = sourceRoot.InverseTransformPoint(source.bounds.min).y - GetFloorExtension(source).y * Mathf.Abs(GetRelativeScale(source.transform).y);
                floorNearY = hasFloor ? Mathf.Min(floorNearY, nearEdge) : nearEdge;
                hasFloor = true;
            }
        }

        /// <summary>
        /// Extra size in sprite units: the extension tiles on the near side and on both lateral sides.
        /// Only tiled sprites grow, so their pattern stays intact.
        /// </summary>
        private Vector2 GetFloorExtension(SpriteRenderer source)
        {
            if (floorExtensionTiles <= 0 || source.drawMode != SpriteDrawMode.Tiled || source.sprite == null)
            {
                return Vector2.zero;
            }

            Vector3 sprite = source.sprite.bounds.size;
            // X gets twice the tiles because they are added on both lateral sides; Y gets them
            // only on the near side. With 2 tiles of a 1x0.5 sprite, the extension is (4, 1).
            return new Vector2(2f * floorExtensionTiles * sprite.x, floorExtensionTiles * sprite.y);
        }

        /// <summary>
        /// Scale of a transform relative to the cafe root.
        /// </summary>
        private Vector3 GetRelativeScale(Transform sourceTransform)
        {
            // The scale is divided by the cafe root's scale so the root's own scaling is not
            // applied twice; a zero root axis leaves the value undivided. Z is always 1.
            Vector3 scale = sourceTransform.lossyScale;
            Vector3 parentScale = sourceRoot.lossyScale;
            return new Vector3(
                parentScale.x != 0f ? scale.x / parentScale.x : scale.x,
                parentScale.y != 0f ? scale.y / parentScale.y : scale.y,
                1f);
        }

        /// <summary>
        /// Copies sprite, color and material onto the stage mirrors and places each one. Called every frame,
        /// so per-frame animation, recolouring and parent transforms are never missed; the copies are no-ops
        /// while the mirrored renderers are unchanged.
        /// </summary>
        private void UpdateMirrors()
        {
            for (int i = 0; i < boundCount; i++)
            {
                Mirror mirror = mirrors[i];
                SpriteRenderer source = mirror.Source;
                // A destroyed source compares equal to null, so its mirror is hidden and the next
                // frame rescans.
                if (source == null)
                {
                    SetMirrorVisible(mirror, false);
                    rescanRequested = true;
                    continue;
                }

                // A source that is hidden in any way hides its mirror, but the mirror stays bound.
                bool visible = mirror.Kind != MirrorKind.Ignore
                    && source.enabled
                    && source.gameObject.activeInHierarchy
                    && source.sprite != null;

                SetMirrorVisible(mirror, visible);
                if (!visible)
                {
                    continue;
                }

                CopyAppearance(mirror, source);
                PlaceMirror(mirror, source);
            }
        }

        /// <summary>
        /// Hidden mirrors drop their anchor pick, so it is picked again when they show.
        /// </summary>
        private static void SetMirrorVisible(Mirror mirror, bool visible)
        {
            if (mirror.Visible == visible)
            {
                return;
            }

            mirror.Visible = visible;
            mirror.Renderer.enabled = visible;
            if (!visible)
            {
                mirror.AnchorPicked = false;
            }
        }

        /// <summary>
        /// A draw mode change clears the sprite before the mode is switched; tile mode and size are copied
        /// for sliced and tiled sprites, floor sprites with their extension.
        /// </summary>
        private void CopyAppearance(Mirror mirror, SpriteRenderer source)
        {
            SpriteRenderer target = mirror.Renderer;

            SpriteDrawMode drawMode = source.drawMode;
            if (target.drawMode != drawMode)
            {
                // Clearing the sprite first makes the check below assign it again under the new
                // draw mode.
                target.sprite = null;
                target.drawMode = drawMode;
            }

            if (target.sprite != source.sprite)
            {
                target.sprite = source.sprite;
            }

            Color color = source.color;
            if (target.color != color)
            {
                target.color = color;
            }

            if (target.flipX != source.flipX)
            {
                target.flipX = source.flipX;
            }

            if (target.flipY != source.flipY)
            {
                target.flipY = source.flipY;
            }

            if (drawMode != SpriteDrawMode.Simple)
            {
                if (target.tileMode != source.tileMode)
                {
                    target.tileMode = source.tileMode;
                }

                Vector2 size = source.size;
                if (mirror.Kind == MirrorKind.Floor)
                {
                    // The added tiles here must match the position shift in PlaceMirror and the
                    // near edge in MeasureFloor, which all use GetFloorExtension.
                    size += GetFloorExtension(source);
                }

                if (target.size != size)
                {
                    target.size = size;
                }
            }

            Material material = source.sharedMaterial;
            if (target.sharedMaterial != material)
            {
                target.sharedMaterial = material;
            }

            if (target.sortingLayerID != source.sortingLayerID)
            {
                target.sortingLayerID = source.sortingLayerID;
            }

            int sortingOrder = GetStageSortingOrder(mirror.Kind, source.sortingOrder);
            if (target.sortingOrder != sortingOrder)
            {
                target.sortingOrder = sortingOrder;
            }

            if (source.HasPropertyBlock())
            {
                if (propertyBlock == null)
                {
                    propertyBlock = new MaterialPropertyBlock();
                }

                source.GetPropertyBlock(propertyBlock);
                target.SetPropertyBlock(propertyBlock);
            }
            else if (target.HasPropertyBlock())
            {
                // A block left over from an earlier source is cleared when the current source has
                // none.
                target.SetPropertyBlock(null);
            }
        }

        /// <summary>
        /// Each category sorts inside its own fixed band, so the stage never depends on how deep the
        /// source hierarchy is; upright mirrors stay above every wall band.
        /// </summary>
        private static int GetStageSortingOrder(MirrorKind kind, int sourceOrder)
        {
            switch (kind)
            {
                case MirrorKind.Floor:
                    // The bands never overlap. Floor spans -32400..-31600, far wall
                    // -31400..-30600, side walls -30400..-29600, and upright mirrors start at
                    // -29000. A floor order of 950 becomes -31600.
                    return FloorSortingBand + Mathf.Clamp(sourceOrder, -SortingBandHalfRange, SortingBandHalfRange);
                case MirrorKind.SideWall:
                    return SideWallSortingBand + Mathf.Clamp(sourceOrder, -SortingBandHalfRange, SortingBandHalfRange);
                case MirrorKind.FarWall:
                    return FarWallSortingBand + Mathf.Clamp(sourceOrder, -SortingBandHalfRange, SortingBandHalfRange);
                default:
                    // Upright orders above the minimum pass through unchanged, so the props keep
                    // their relative order from the source.
                    return Mathf.Max(MinimumUprightSortingOrder, sourceOrder);
            }
        }

        private void PlaceMirror(Mirror mirror, SpriteRenderer source)
        {
            Transform sourceTransform = source.transform;
            Vector3 pivot = sourceRoot.InverseTransformPoint(sourceTransform.position);
            Vector3 boundsMin = sourceRoot.InverseTransformPoint(source.bounds.min);
            Vector3 boundsMax = sourceRoot.InverseTransformPoint(source.bounds.max);

            Vector3 relativeScale = GetRelativeScale(sourceTransform);
            float scaleX = relativeScale.x;
            float scaleY = relativeScale.y;
            // Only the Z spin relative to the cafe root is carried over. Tilts about the other
            // axes are dropped.
            Quaternion spin = Quaternion.Inverse(sourceRoot.rotation) * sourceTransform.rotation;
            float zRotation = spin.eulerAngles.z;

            Vector3 mirrorPosition;
            Quaternion mirrorRotation;
            Vector3 mirrorScale;

            switch (mirror.Kind)
            {
                case MirrorKind.Floor:
                {
                    Sprite sprite = source.sprite;
                    Rect rect = sprite.rect;
                    // A zero-sized rect counts as a centered pivot and does not divide by zero.
                    Vector2 pivotNormalized = new Vector2(rect.width > 0f ? sprite.pivot.x / rect.width : 0.5f,
                        rect.height > 0f ? sprite.pivot.y / rect.height : 0.5f);

                    // A tiled sprite grows around its pivot, so the quad shifts to keep the added tiles
                    // on the near side and evenly on both lateral sides.
                    Vector2 extension = GetFloorExtension(source);
                    // A tiled sprite grows around its pivot, so this shift splits the lateral
                    // growth evenly. With 4 added units and a pivot at the left edge (0), the
                    // offset is -2: the quad grows 2 units to each side instead of 4 to the right.
                    float pivotOffsetX = extension.x * (pivotNormalized.x - 0.5f) * scaleX;
                    // This shift puts all the depth growth on the near side. With 1 added unit and
                    // a centered pivot (0.5), the quad moves 0.5 towards the camera, so its far
                    // edge stays in place.
                    float pivotOffsetZ = extension.y * (1f - pivotNormalized.y) * scaleY;

                    mirrorPosition = new Vector3(pivot.x + pivotOffsetX, 0f, (pivot.y - pivotOffsetZ) * depthScale);
                    // The 90-degree pitch lays the quad flat with the sprite's up along +Z depth,
                    // so the 2D Y axis becomes depth. The source's own spin is applied first,
                    // inside the sprite plane.
                    mirrorRotation = Quaternion.Euler(90f, 0f, 0f) * Quaternion.Euler(0f, 0f, zRotation);
                    mirrorScale = new Vector3(scaleX, scaleY * depthScale, 1f);
                    break;
                }
                case MirrorKind.FarWall:
                {
                    // Every far wall sprite stands at its height above the wall's base, on one plane at
                    // the base's depth.
                    float height = pivot.y - farWallBaseY;
                    mirrorPosition = new Vector3(pivot.x, height, farWallBaseY * depthScale);
                    mirrorRotation = Quaternion.Euler(0f, 0f, zRotation);
                    mirrorScale = new Vector3(scaleX, scaleY, 1f);
                    break;
                }
                case MirrorKind.SideWall:
                {
                    PlaceSideWall(pivot, boundsMin, boundsMax, scaleX, scaleY, out mirrorPosition, out mirrorRotation, out mirrorScale);
                    break;
                }
                default:
                {
                    // An upright sprite stands on its ground at that ground's depth, but never behind the
                    // far wall's base.
                    float groundY = GetUprightGroundY(mirror, boundsMin.y);
                    // Only the depth is clamped, to at least UprightWallGap in front of the far
                    // wall's base. With a ground at 5.0, a base at 4.0 and a depth scale of 1.8,
                    // the mirror stands at depth 3.95 * 1.8 = 7.11.
                    float minGroundY = hasFarWall ? Mathf.Min(groundY, farWallBaseY - UprightWallGap) : groundY;
                    // The height above ground uses the unclamped ground, so a clamped sprite keeps
                    // its lift above its desk or foot.
                    mirrorPosition = new Vector3(pivot.x, pivot.y - groundY, minGroundY * depthScale);
                    mirrorRotation = Quaternion.Euler(0f, 0f, zRotation);
                    mirrorScale = new Vector3(scaleX, scaleY, 1f);
                    break;
                }
            }

            Transform mirrorTransform = mirror.Transform;
            mirrorTransform.SetLocalPositionAndRotation(mirrorPosition, mirrorRotation);
            mirrorTransform.localScale = mirrorScale;
        }

        /// <summary>
        /// A side wall strip stands as a plane along the depth axis at its inner edge (the edge facing the
        /// room's center), as tall as the far wall. It reaches from the floor's near edge to the far wall's
        /// base, or spans its own sprite height when there is no room for that.
        /// </summary>
        private void PlaceSideWall(Vector3 pivot, Vector3 boundsMin, Vector3 boundsMax,
            float scaleX, float scaleY, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            float width = Mathf.Max(0.001f, boundsMax.x - boundsMin.x);
            // The side is decided against the far wall's lateral center. A strip exactly on the
            // center counts as a left wall, and with no far wall the center is 0.
            bool isRightWall = (boundsMin.x + boundsMax.x) * 0.5f > roomCenterX;
            float planeX = isRightWall ? boundsMin.x : boundsMax.x;

            // The strip's width maps to the far wall's height. A strip 0.5 wide under a 4-unit
            // wall gives a factor of 8, so a pivot 0.25 from the inner edge stands 2 units up.
            float heightScale = farWallHeight / width;
            float uprightY = Mathf.Abs(pivot.x - planeX) * heightScale;
            float sourceHeight = Mathf.Max(0.001f, boundsMax.y - boundsMin.y);

            // The plane is extended towards the camera to the floor's near edge, and never
            // shortened if the strip reaches closer.
            float floorY = hasFloor ? Mathf.Min(boundsMin.y, floorNearY) : boundsMin.y;
            float targetY = hasFarWall ? farWallBaseY : boundsMax.y;
            // If the plane would be shorter than 0.01 or inverted, it spans the strip's own 2D
            // height instead.
            if (targetY - floorY < 0.01f)
            {
                floorY = boundsMin.y;
                targetY = boundsMax.y;
            }

            // The pivot keeps its relative position along the strip: a pivot at 25% of the strip's
            // height sits at 25% of the plane's length.
            float heightAlongPlane = (pivot.y - boundsMin.y) / sourceHeight;
            float planeHeight = targetY - floorY;

            position = new Vector3(planeX, uprightY, (floorY + heightAlongPlane * planeHeight) * depthScale);
            // LookRotation(right, forward) turns the sprite's local X into stage height, its local
            // Y into stage depth and its face towards +X. The strip's width therefore becomes wall
            // height and its length becomes the wall's run into the room.
            rotation = Quaternion.LookRotation(Vector3.right, Vector3.forward);
            // X is negated for a left wall so that its inner edge (max X) ends at the floor and
            // its outer edge at the top; a right wall's inner edge is min X, which is already the
            // low side. Y stretches the strip's 2D height to the plane's length: a 2-unit strip
            // spanning a 6-unit plane gets 3 times the depth scale.
            scale = new Vector3(scaleX * heightScale * (isRightWall ? 1f : -1f), scaleY * depthScale * (planeHeight / sourceHeight), 1f);
        }

        /// <summary>
        /// What an upright sprite rests on: its desk surface, the surface below its anchor, or its own
        /// foot.
        /// </summary>
        private float GetUprightGroundY(Mirror mirror, float ownGroundY)
        {
            switch (mirror.Support)
            {
                case GroundSupport.Surface:
                    // An index outside the current surface list falls back to the sprite's own
                    // foot.
                    if (mirror.SurfaceIndex < 0 || mirror.SurfaceIndex >= surfaces.Count)
                    {
                        return ownGroundY;
                    }

                    return surfaces[mirror.SurfaceIndex].GroundY;
                case GroundSupport.Anchor:
                    if (mirror.Anchor == null)
                    {
                        return ownGroundY;
                    }

                    // The surface is picked once and held until the anchor moves sideways or the mirror
                    // is hidden, so an anchor moving up or down keeps its support.
                    Vector3 anchor = sourceRoot.InverseTransformPoint(mirror.Anchor.position);
                    // The comparison is exact, so any sideways change at all picks again.
                    if (!mirror.AnchorPicked || anchor.x != mirror.AnchorPickX)
                    {
                        int index = FindSurfaceBelow(anchor);
                        // Without a surface under the anchor, the sprite rests at the anchor's own
                        // height.
                        mirror.AnchorGroundY = index >= 0 ? surfaces[index].GroundY : anchor.y;
                        mirror.AnchorPickX = anchor.x;
                        mirror.AnchorPicked = true;
                    }

                    return mirror.AnchorGroundY;
                default:
                    return ownGroundY;
            }
        }

        /// <summary>
        /// The highest surface whose columns cover the point and whose ground lies on or below it; -1 when
        /// none does.
        /// </summary>
        private int FindSurfaceBelow(Vector3 point)
        {
            int best = -1;

            for (int surfaceIndex = 0; surfaceIndex < surfaces.Count; surfaceIndex++)
            {
                SupportSurface surface = surfaces[surfaceIndex];
                // A surface qualifies when its X range covers the point, edges included, and its
                // ground is at or below the point.
                if (point.x < surface.MinX || point.x > surface.MaxX || surface.GroundY > point.y)
                {
                    continue;
                }

                // The highest qualifying ground wins; on a tie the first surface listed is kept.
                if (best < 0 || surface.GroundY > surfaces[best].GroundY)
                {
                    best = surfaceIndex;
                }
            }

            return best;
        }
    }
}

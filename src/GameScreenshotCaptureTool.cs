/*
 * Saves screenshots of the running game as PNG files. The hotkey in Update, or a call to Capture,
 * starts a coroutine that waits for the end of the frame and calls ScreenCapture.CaptureScreenshot
 * with a super-size snapped to 1, 2 or 4. It then polls for up to 120 frames for a non-empty file
 * before logging the outcome. A captureInProgress flag rejects overlapping captures until that
 * coroutine finishes. A separate static fallback renders one camera into a RenderTexture and
 * encodes it, so it leaves out overlay UI. Each public helper that touches the file system first
 * checks that the platform allows screenshot writes, and otherwise returns an empty path or false.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class GameScreenshotCaptureTool : MonoBehaviour
    {
        public const string ProjectFolderName = "InternetCafeIdle";
        public const string ScreenshotFolderName = "Screenshots";
        public const string FilePrefix = "GameScreenshot";

        /// <summary>
        /// The file may not exist right after the capture call, so the coroutine polls this many
        /// frames, about two seconds at 60 frames per second.
        /// </summary>
        private const int FileWaitFrameLimit = 120;

        [Header("Capture")]
        [SerializeField]
        [Tooltip(
            "Optional camera used only by Editor fallback capture. " +
            "Runtime final-frame capture includes Screen Space - Overlay UI " +
            "and does not render this camera manually.")]
        private Camera captureCamera;

        [SerializeField]
        [Tooltip("Runtime ScreenCapture superSize value. 1x is the default.")]
        private ScreenshotResolutionScale resolutionScale = ScreenshotResolutionScale.X1;

        [SerializeField]
        [Tooltip("Enables the runtime/play mode screenshot hotkey.")]
        private bool enableHotkey = true;

        [SerializeField]
        [Tooltip("Default runtime/play mode capture hotkey.")]
        private KeyCode captureHotkey = KeyCode.F12;

        [SerializeField]
        [HideInInspector]
        [Tooltip("Legacy serialized secondary hotkey. Retained for scene compatibility and intentionally ignored.")]
        private KeyCode secondaryCaptureHotkey = KeyCode.F2;

        [Header("Runtime Hotkey")]
        [SerializeField]
        [Tooltip("Allows screenshot capture in a standalone player build. " +
                 "Editor Play Mode capture remains available when this is disabled.")]
        private bool enableInPlayerBuild;

        /// <summary>
        /// Stays set through the whole coroutine, including the polling frames. Every exit path
        /// inside the coroutine clears it.
        /// </summary>
        private bool captureInProgress;

        public Camera CaptureCamera
        {
            get => captureCamera;
            set => captureCamera = value;
        }

        public ScreenshotResolutionScale ResolutionScale
        {
            get => resolutionScale;
            set => resolutionScale = value;
        }

        /// <summary>
        /// The enum is cast to int and then snapped, so an underlying value of 3 becomes 2.
        /// </summary>
        public int ResolutionScaleValue => NormalizeSuperSize((int)resolutionScale);

        public bool EnableInPlayerBuild
        {
            get => enableInPlayerBuild;
            set => enableInPlayerBuild = value;
        }

        private void Update()
        {
            // The runtime check comes first, so a player build with capture disabled never polls
            // input.
            if (!IsCaptureEnabledForCurrentRuntime() || !enableHotkey)
            {
                return;
            }

            try
            {
                if (IsCaptureHotkeyPressed())
                {
                    Capture();
                }
            }
            catch (InvalidOperationException exception)
            {
                enableHotkey = false;
                Debug.LogWarning(
                    "[GameScreenshotCaptureTool] Runtime hotkey disabled because " +
                    "the legacy Input API is unavailable: " + exception.Message,
                    this);
            }
        }

        [ContextMenu("Capture Screenshot")]
        public void Capture()
        {
            if (!IsCaptureEnabledForCurrentRuntime())
            {
                Debug.LogWarning(
                    "[GameScreenshotCaptureTool] Capture ignored because player build capture is disabled.",
                    this);
                return;
            }

            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("[GameScreenshotCaptureTool] Capture ignored because the component is disabled.", this);
                return;
            }

            if (captureInProgress)
            {
                Debug.LogWarning("[GameScreenshotCaptureTool] Capture already in progress.", this);
                return;
            }

            StartCoroutine(CaptureRuntimeFinalFrame());
        }

        public Camera ResolveCamera()
        {
            return captureCamera != null ? captureCamera : Camera.main;
        }

        public static string GetDefaultScreenshotDirectory()
        {
            // The Editor writes inside the project's Assets folder and players write under
            // persistentDataPath in a Screenshots folder. The result is empty when writes are
            // unsupported.
            return RuntimePlatformCapabilities.Current.SupportsRuntimeScreenshotFileWrite
                ? (Application.isEditor
                    ? GetProjectScreenshotDirectory()
                    : Path.Combine(Application.persistentDataPath, ScreenshotFolderName))
                : string.Empty;
        }

        public static string GetProjectScreenshotDirectory()
        {
            return RuntimePlatformCapabilities.Current.SupportsRuntimeScreenshotFileWrite
                ? Path.Combine(Application.dataPath, ProjectFolderName, ScreenshotFolderName)
                : string.Empty;
        }

        public static string CreateTimestampedPath(string directory)
        {
            if (!RuntimePlatformCapabilities.Current.SupportsRuntimeScreenshotFileWrite)
            {
                return string.Empty;
            }

            // The local time stamp includes milliseconds, so two captures within the same second
            // still get distinct file names.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            return Path.Combine(directory, $"{FilePrefix}_{timestamp}.png");
        }

        /// <summary>
        /// Values snap down to a supported factor: 0 or negative gives 1, 3 gives 2, and 8 gives 4.
        /// </summary>
        public static int NormalizeSuperSize(int superSize)
        {
            if (superSize >= 4)
            {
                return 4;
            }

            if (superSize >= 2)
            {
                return 2;
            }

            return 1;
        }

        public static void LogCaptureRequest(string mode, string path, int superSize)
        {
            Debug.Log(
                "[GameScreenshotCaptureTool] Capture requested\n" +
                "Mode: " + mode + "\n" +
                "Target path: " + path + "\n" +
                "Screen: " + Screen.width + "x" + Screen.height + "\n" +
                "SuperSize: " + superSize);
        }

        public static void LogCaptureResult(string mode, string path)
        {
            if (!RuntimePlatformCapabilities.Current.SupportsRuntimeScreenshotFileWrite)
            {
                return;
            }

            // A missing or zero-byte file is logged as an error. Nothing is logged at all when
            // writes are unsupported.
            bool exists = File.Exists(path);
            long sizeBytes = exists ? new FileInfo(path).Length : 0L;
            string result =
                "[GameScreenshotCaptureTool] Capture result\n" +
                "Mode: " + mode + "\n" +
                "Target path: " + path + "\n" +
                "Screen: " + Screen.width + "x" + Screen.height + "\n" +
                "File exists: " + exists + "\n" +
                "File size bytes: " + sizeBytes;

            if (exists && sizeBytes > 0L)
            {
                Debug.Log(result);
            }
            else
            {
                Debug.LogError(result + "\nScreenshot file was not written or is empty.");
            }
        }

        public static bool TryEnsureDirectory(string directory)
        {
            if (!RuntimePlatformCapabilities.Current.SupportsRuntimeScreenshotFileWrite)
            {
                return false;
            }

            try
            {
                // CreateDirectory also succeeds when the directory already exists. Failures are
                // logged and become false.
                Directory.CreateDirectory(directory);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    "[GameScreenshotCaptureTool] Could not create screenshot directory: " +
                    directory + "\n" + exception);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a non-empty file exists after writing. The base size arguments
        /// apply only when both are positive.
        /// </summary>
        public static bool CaptureCameraFallbackToPng(
            Camera camera,
            int superSize,
            string path,
            int baseWidth = 0,
            int baseHeight = 0)
        {
            if (!RuntimePlatformCapabilities.Current.SupportsRuntimeScreenshotFileWrite)
            {
                return false;
            }

            // The factor is normalized before logging, so the log shows the value actually used.
            superSize = NormalizeSuperSize(superSize);
            LogCaptureRequest("Editor Camera RenderTexture fallback", path, superSize);

            if (camera == null)
            {
                Debug.LogWarning(
                    "[GameScreenshotCaptureTool] No fallback capture camera found. " +
                    "Assign a camera, select a camera, or tag one as MainCamera.");
                return false;
            }

            Debug.LogWarning(
                "[GameScreenshotCaptureTool] Editor fallback renders only the camera. " +
                "Screen Space - Overlay UI is not captured by this fallback.");

            string directory = Path.GetDirectoryName(path);
            // A path with no directory part gives an empty directory and is rejected here.
            if (string.IsNullOrEmpty(directory) || !TryEnsureDirectory(directory))
            {
                return false;
            }

            Vector2Int baseSize = ResolveBaseSize(camera, baseWidth, baseHeight);
            if (baseSize.x <= 0 || baseSize.y <= 0)
            {
                Debug.LogWarning(
                    "[GameScreenshotCaptureTool] Could not resolve a valid " +
                    "fallback screenshot size.");
                return false;
            }

            // For example, a 1920x1080 base at super-size 2 gives a 3840x2160 texture.
            int outputWidth = baseSize.x * superSize;
            int outputHeight = baseSize.y * superSize;
            // The previous targets are kept so that finally can restore them on every outcome.
            // Without this the camera would keep rendering into the texture destroyed below.
            RenderTexture previousTarget = camera.targetTexture;
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture renderTexture = null;
            Texture2D texture = null;

            try
            {
                renderTexture = new RenderTexture(
                    outputWidth,
                    outputHeight,
                    24,
                    RenderTextureFormat.ARGB32);
                texture = new Texture2D(
                    outputWidth,
                    outputHeight,
                    TextureFormat.RGBA32,
                    false);

                camera.targetTexture = renderTexture;
                camera.Render();

                // ReadPixels reads from the active RenderTexture, so it must point at the freshly
                // rendered texture first.
                RenderTexture.active = renderTexture;
                texture.ReadPixels(
                    new Rect(0f, 0f, outputWidth, outputHeight),
                    0,
                    0);
                texture.Apply(updateMipmaps: false);

                File.WriteAllBytes(path, texture.EncodeToPNG());
                LogCaptureResult("Editor Camera RenderTexture fallback", path);
                // Success is judged by the file on disk, not by WriteAllBytes returning.
                return File.Exists(path) && new FileInfo(path).Length > 0L;
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    "[GameScreenshotCaptureTool] Fallback screenshot capture failed: " +
                    exception);
                return false;
            }
            finally
            {
                camera.targetTexture = previousTarget;
                RenderTexture.active = previousActive;

                // Release frees the texture's GPU memory before the object is destroyed. Both
                // temporary objects are destroyed, so repeated captures do not pile up.
                if (renderTexture != null)
                {
                    renderTexture.Release();
                    DestroyUnityObject(renderTexture);
                }

                if (texture != null)
                {
                    DestroyUnityObject(texture);
                }
            }
        }

        private IEnumerator CaptureRuntimeFinalFrame()
        {
            captureInProgress = true;

            string directory = GetDefaultScreenshotDirectory();
            string path = CreateTimestampedPath(directory);
            int superSize = ResolutionScaleValue;

            LogCaptureRequest("Runtime ScreenCapture final frame", path, superSize);

            if (!TryEnsureDirectory(directory))
            {
                captureInProgress = false;
                yield break;
            }

            // Capturing after the end of the frame includes everything drawn in that frame,
            // overlay UI included.
            yield return new WaitForEndOfFrame();

            try
            {
                ScreenCapture.CaptureScreenshot(path, superSize);
            }
            catch (Exception exception)
            {
                captureInProgress = false;
                Debug.LogError(
                    "[GameScreenshotCaptureTool] " +
                    "ScreenCapture.CaptureScreenshot failed: " + exception);
                yield break;
            }

            // The loop breaks as soon as a non-empty file appears. Otherwise it gives up after the
            // limit and LogCaptureResult reports an error.
            for (int frame = 0; frame < FileWaitFrameLimit; frame++)
            {
                if (File.Exists(path) && new FileInfo(path).Length > 0L)
                {
                    break;
                }

                yield return null;
            }

            LogCaptureResult("Runtime ScreenCapture final frame", path);
            captureInProgress = false;
        }

        private bool IsCaptureHotkeyPressed()
        {
            // Only the primary hotkey is ever tested.
            _ = secondaryCaptureHotkey;
            return IsHotkeyPressed(captureHotkey);
        }

        private bool IsCaptureEnabledForCurrentRuntime()
        {
            // When writes are supported, the Editor can always capture, while player builds also
            // need enableInPlayerBuild.
            return RuntimePlatformCapabilities.Current.SupportsRuntimeScreenshotFileWrite
                && (Application.isEditor || enableInPlayerBuild);
        }

        private static bool IsHotkeyPressed(KeyCode keyCode)
        {
            // KeyCode.None turns the hotkey off without calling Input at all.
            return keyCode != KeyCode.None && Input.GetKeyDown(keyCode);
        }

        /// <summary>
        /// Sizes are tried in priority order: the explicit size, then the camera's target texture,
        /// then the camera's pixel size, then the screen size.
        /// </summary>
        private static Vector2Int ResolveBaseSize(
            Camera camera,
            int baseWidth,
            int baseHeight)
        {
            if (baseWidth > 0 && baseHeight > 0)
            {
                return new Vector2Int(baseWidth, baseHeight);
            }

            if (camera.targetTexture != null &&
                camera.targetTexture.width > 0 &&
                camera.targetTexture.height > 0)
            {
                return new Vector2Int(
                    camera.targetTexture.width,
                    camera.targetTexture.height);
            }

            int width = Mathf.RoundToInt(camera.pixelWidth);
            int height = Mathf.RoundToInt(camera.pixelHeight);
            return width > 0 && height > 0
                ? new Vector2Int(width, height)
                : new Vector2Int(Screen.width, Screen.height);
        }

        private static void DestroyUnityObject(UnityEngine.Object unityObject)
        {
            // Destroy is deferred and meant for play mode, while edit mode needs DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(unityObject);
            }
            else
            {
                DestroyImmediate(unityObject);
            }
        }
    }
}

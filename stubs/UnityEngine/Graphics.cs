// Stand-in for the Unity engine: graphics services, drawing nothing (not Unity itself; see README).
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            buffer.Execute();
        }
    }

    public static class SystemInfo
    {
        /// <summary>The stand-in has no graphics device.</summary>
        public static GraphicsDeviceType graphicsDeviceType
        {
            get { return GraphicsDeviceType.Null; }
        }

        public static int maxTextureSize
        {
            get { return 16384; }
        }

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format)
        {
            return true;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Writes a blank (opaque black) PNG of the screen's size times superSize, as nothing is
        /// drawn.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int scale = Mathf.Max(1, superSize);
            int width = Mathf.Max(1, Screen.width) * scale;
            int height = Mathf.Max(1, Screen.height) * scale;
            Debug.Log("ScreenCapture: writing a blank " + width + "x" + height + " PNG to " + filename);
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(0, 0, 0, 255);
            }

            File.WriteAllBytes(filename, PngWriter.Encode(width, height, pixels));
        }
    }
}

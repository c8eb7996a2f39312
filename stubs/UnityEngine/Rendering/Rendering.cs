// Stand-in for the Unity engine: UnityEngine.Rendering, drawing nothing (not Unity itself; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        /// <summary>No graphics device: what the stand-in reports, as it draws nothing.</summary>
        Null = 4
    }

    public static class SplashScreen
    {
        /// <summary>The stand-in shows no splash screen.</summary>
        public static bool isFinished
        {
            get { return true; }
        }
    }

    /// <summary>
    /// A list of rendering commands. Executing it applies the global shader values it sets and
    /// draws nothing.
    /// </summary>
    public class CommandBuffer
    {
        private readonly List<Action> commands = new List<Action>();

        public string name { get; set; }

        public void SetRenderTarget(RenderTexture renderTarget)
        {
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
        }

        public void SetGlobalVector(int nameID, Vector4 value)
        {
            commands.Add(() => Shader.SetGlobalVector(nameID, value));
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
        }

        public void Release()
        {
            commands.Clear();
        }

        internal void Execute()
        {
            for (int i = 0; i < commands.Count; i++)
            {
                commands[i]();
            }
        }
    }
}

// Stand-in for the Universal Render Pipeline package (not the package itself; see README).
namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Base of a renderer feature asset. The stand-in has no render pipeline, so a feature only
    /// holds its settings.
    /// </summary>
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
    }
}

// Stand-in for TextMesh Pro (not the package itself; see README).
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
}

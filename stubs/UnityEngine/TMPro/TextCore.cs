// Stand-in for the Unity engine: font face and glyph metrics (not Unity itself; see README).
using System;

namespace UnityEngine.TextCore
{
    [Serializable]
    public struct FaceInfo
    {
        public float pointSize { get; set; }

        public float ascentLine { get; set; }

        public float descentLine { get; set; }
    }

    [Serializable]
    public struct GlyphMetrics
    {
        public float horizontalBearingY { get; set; }
    }

    [Serializable]
    public class Glyph
    {
        public GlyphMetrics metrics { get; set; }
    }
}

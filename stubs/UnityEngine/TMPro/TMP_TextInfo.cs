// Stand-in for TextMesh Pro: the generated text's character, line, link and mesh data (not the package itself; see README).
using UnityEngine;

namespace TMPro
{
    /// <summary>What the last text generation produced; TMP_Text fills it.</summary>
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int lineCount;
        public int linkCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public TMP_FontAsset fontAsset;
        public int materialReferenceIndex;
        public int vertexIndex;
        public float origin;
        public float xAdvance;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public struct TMP_LineInfo
    {
        public float baseline;
        public float ascender;
        public float descender;
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string linkId;

        public string GetLinkID()
        {
            return linkId ?? string.Empty;
        }
    }

    /// <summary>
    /// The quads of one material: four vertices per visible character, from its bottom-left
    /// corner clockwise. No mesh or material is made, since nothing is drawn.
    /// </summary>
    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Material material;
        public int vertexCount;
        public Vector3[] vertices;
        public Color32[] colors32;
    }
}

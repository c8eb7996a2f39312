// Stand-in for the Unity engine: materials and shaders, drawing nothing (not Unity itself; see README).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader known by name only.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();

        private Shader()
        {
        }

        /// <summary>Every name finds a shader: the same object for the same name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            Shader shader;
            if (!byName.TryGetValue(name, out shader) || shader == null)
            {
                shader = new Shader { name = name };
                byName[name] = shader;
            }

            return shader;
        }

        /// <summary>A stable id per property name (1, 2, 3... in order of first use).</summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (!propertyIds.TryGetValue(name, out id))
            {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }

            return id;
        }

        public static Vector4 GetGlobalVector(int nameID)
        {
            Vector4 value;
            return globalVectors.TryGetValue(nameID, out value) ? value : default(Vector4);
        }

        public static void SetGlobalVector(int nameID, Vector4 value)
        {
            globalVectors[nameID] = value;
        }
    }

    /// <summary>
    /// Keeps the values set on it by property id, and its keywords. A property counts as present
    /// once a value is stored for it (the stand-in's shaders declare none).
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of the source's shader, values, keywords and name.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<int, object> pair in source.values)
            {
                values[pair.Key] = pair.Value;
            }

            keywords.UnionWith(source.keywords);
        }

        public bool HasProperty(int nameID)
        {
            return values.ContainsKey(nameID);
        }

        public void SetFloat(int nameID, float value)
        {
            values[nameID] = value;
        }

        public float GetFloat(int nameID)
        {
            object value;
            return values.TryGetValue(nameID, out value) && value is float number ? number : 0f;
        }

        public void SetColor(int nameID, Color value)
        {
            values[nameID] = value;
        }

        public Color GetColor(int nameID)
        {
            object value;
            return values.TryGetValue(nameID, out value) && value is Color color ? color : default(Color);
        }

        public void SetVector(int nameID, Vector4 value)
        {
            values[nameID] = value;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }
    }
}

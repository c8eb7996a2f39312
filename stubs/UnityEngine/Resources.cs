// Stand-in for the Unity engine: Resources.Load from JSON files (not Unity itself; see README).
//
// Resources.Load<T>(path) reads <program folder>/Resources/<path>.json (the game's project copies
// src/Resources/**/*.json there) into a new T, once: later loads of the same path and type return
// the same object. No file: null. The JSON format:
//
//   - The file is one JSON object. Its keys are the names of T's serialized fields: public fields
//     and [SerializeField] non-public fields of T and its base classes (not static, readonly or
//     [NonSerialized]); a [FormerlySerializedAs] name is accepted too. "name" sets the object's
//     name (default: the last part of the path). An unknown key is logged as a warning.
//   - Values: numbers; strings; true/false; enums by member name (or number, or "A, B" for
//     flags); arrays and List<T> as JSON arrays; nested [Serializable] classes and structs as
//     objects; Vector2/3/4 as {"x":..,"y":..,"z":..,"w":..}; Color as {"r":..,"g":..,"b":..,"a":..};
//     Rect as {"x":..,"y":..,"width":..,"height":..}; other engine value types by their field or
//     property names. Missing keys keep the values a new object has (Unity's defaults: "" for
//     strings, empty arrays and lists).
//   - A field holding an engine object (UnityEngine.Object):
//       "Some/Path"  a string is an asset path. Art (Texture2D, Sprite, AudioClip, Font,
//                    TMP_FontAsset, Material) loads from that path's own JSON if there is one,
//                    otherwise it is a blank placeholder named after the path's last part (a
//                    clear 1x1 texture or sprite, a silent clip, an empty font or material).
//                    A ScriptableObject loads from that path (if absent: a fresh instance named
//                    so); a component type loads the prefab at that path (if absent: null).
//       {"name":"x","width":w,"height":h}   for art: a placeholder of that size (default 1x1);
//                    a clip takes "length" in seconds instead (default one sample).
//       {...}        for a ScriptableObject: a new instance filled from this object.
//       null         no object.
//   - T may be a ScriptableObject, art (the file then holds {"name","width","height"}, or
//     {"name","length"} for a clip), or a component: the file then describes that component of
//     a prefab GameObject, which is never active itself; Instantiate gives active clones.
//   - TextAsset: <path>.bytes (raw bytes), else <path>.txt or <path>.json (the file's bytes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
    /// A text or binary file loaded by Resources.Load.
    public class TextAsset : Object
    {
        internal TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            return LoadAsset(path, typeof(T)) as T;
        }

        /// Every live object of type T: scene objects, inactive ones and loaded assets alike.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Engine.FindAll<T>().ToArray();
        }

        internal static void ClearCache()
        {
            cache.Clear();
        }

        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static Object LoadAsset(string path, Type type)
        {
            string key = type.FullName + "|" + path;
            if (cache.TryGetValue(key, out Object cached) && cached != null)
            {
                return cached;
            }
            Object loaded = type == typeof(TextAsset) ? LoadText(path) : LoadJson(path, type);
            if (loaded != null)
            {
                cache[key] = loaded;
            }
            return loaded;
        }

        private static Object LoadText(string path)
        {
            foreach (string extension in new[] { ".bytes", ".txt", ".json" })
            {
                string file = Path.Combine(Root, path + extension);
                if (File.Exists(file))
                {
                    return new TextAsset(File.ReadAllBytes(file)) { name = LastPart(path) };
                }
            }
            return null;
        }

        private static Object LoadJson(string path, Type type)
        {
            string file = Path.Combine(Root, path + ".json");
            if (!File.Exists(file))
            {
                return null;
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
                {
                    return new Reader(path).CreateAsset(type, document.RootElement, LastPart(path));
                }
            }
            catch (Exception exception) when (exception is JsonException || exception is FormatException || exception is InvalidOperationException || exception is ArgumentException || exception is OverflowException)
            {
                Debug.LogError("Resources: cannot read " + file + " as " + type.Name + ": " + exception.Message);
                return null;
            }
        }

        private static string LastPart(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash >= 0 ? path.Substring(slash + 1) : path;
        }

        private static bool IsArt(Type type)
        {
            return typeof(Texture).IsAssignableFrom(type)
                || type == typeof(Sprite)
                || type == typeof(AudioClip)
                || typeof(Font).IsAssignableFrom(type)
                || type.FullName == "UnityEngine.Material"
                || typeof(TMPro.TMP_FontAsset).IsAssignableFrom(type);
        }

        // ---- Placeholders: blank stand-ins for art that the game's files name ----

        // A blank placeholder for art, audio or a font: a clear texture of the size, a sprite over
        // it, a silent clip of the length, a named font or material; other asset types are bare
        // named instances.
        private static Object CreatePlaceholder(Type type, string name, int width, int height, float length)
        {
            Object placeholder;
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Sprite))
            {
                Texture2D texture = new Texture2D(width, height);
                texture.SetPixels32(new Color32[width * height]);
                texture.Apply();
                texture.name = name;
                placeholder = type == typeof(Sprite)
                    ? Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f))
                    : texture;
            }
            else if (type == typeof(AudioClip))
            {
                placeholder = AudioClip.Create(name, Math.Max(1, (int)(length * 44100)), 1, 44100, false);
            }
            else if (type == typeof(Font))
            {
                placeholder = new Font(name);
            }
            else if (type == typeof(Material))
            {
                placeholder = new Material(Shader.Find("UI/Default"));
            }
            else
            {
                placeholder = typeof(ScriptableObject).IsAssignableFrom(type)
                    ? ScriptableObject.CreateInstance(type)
                    : (Object)Activator.CreateInstance(type, true);
            }
            placeholder.name = name;
            return placeholder;
        }

        // ---- JSON to objects ----

        private sealed class Reader
        {
            private readonly string path;

            internal Reader(string path)
            {
                this.path = path;
            }

            internal Object CreateAsset(Type type, JsonElement json, string defaultName)
            {
                string name = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("name", out JsonElement nameValue) && nameValue.ValueKind == JsonValueKind.String
                    ? nameValue.GetString()
                    : defaultName;
                if (IsArt(type))
                {
                    return CreatePlaceholder(type, name, SizeOf(json, "width"), SizeOf(json, "height"), LengthOf(json));
                }
                if (typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    var asset = (ScriptableObject)Activator.CreateInstance(type, true);
                    Serializer.InitializeDefaults(asset);
                    Fill(asset, json);
                    asset.name = name;
                    Engine.StartScriptableObject(asset);
                    return asset;
                }
                if (typeof(Component).IsAssignableFrom(type))
                {
                    var prefab = new GameObject(name) { isPrefabAsset = true };
                    Component component = prefab.AddComponent(type);
                    if (component != null)
                    {
                        Fill(component, json);
                    }
                    return component;
                }
                Debug.LogError("Resources: " + type.Name + " cannot be loaded from JSON (" + path + ").");
                return null;
            }

            private static int SizeOf(JsonElement json, string key)
            {
                return (int)NumberOf(json, key, 1);
            }

            private static float LengthOf(JsonElement json)
            {
                return (float)NumberOf(json, "length", 0);
            }

            private static double NumberOf(JsonElement json, string key, double fallback)
            {
                return json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.Number
                    ? value.GetDouble()
                    : fallback;
            }

            private void Fill(object target, JsonElement json)
            {
                if (json.ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException("expected a JSON object for " + target.GetType().Name);
                }
                Dictionary<string, FieldInfo> fields = FieldsByName(target.GetType());
                foreach (JsonProperty property in json.EnumerateObject())
                {
                    if (property.Name == "name" && target is Object)
                    {
                        continue;
                    }
                    if (!fields.TryGetValue(property.Name, out FieldInfo field))
                    {
                        Debug.LogWarning("Resources: " + path + ": " + target.GetType().Name + " has no serialized field '" + property.Name + "'.");
                        continue;
                    }
                    field.SetValue(target, Read(field.FieldType, property.Value));
                }
            }

            private static Dictionary<string, FieldInfo> FieldsByName(Type type)
            {
                var byName = new Dictionary<string, FieldInfo>();
                foreach (FieldInfo field in Serializer.Fields(type))
                {
                    if (Serializer.IsStandIn(field.DeclaringType))
                    {
                        continue;
                    }
                    byName[field.Name] = field;
                    foreach (FormerlySerializedAsAttribute former in field.GetCustomAttributes<FormerlySerializedAsAttribute>())
                    {
                        byName[former.oldName] = field;
                    }
                }
                return byName;
            }

            private object Read(Type type, JsonElement json)
            {
                if (json.ValueKind == JsonValueKind.Null)
                {
                    return type.IsValueType ? Activator.CreateInstance(type) : null;
                }
                if (type == typeof(string))
                {
                    return json.GetString();
                }
                if (type == typeof(bool))
                {
                    return json.GetBoolean();
                }
                if (type.IsEnum)
                {
                    return json.ValueKind == JsonValueKind.String
                        ? Enum.Parse(type, json.GetString(), true)
                        : Enum.ToObject(type, json.GetInt64());
                }
                if (type.IsPrimitive)
                {
                    return type == typeof(float) || type == typeof(double)
                        ? Convert.ChangeType(json.GetDouble(), type)
                        : Convert.ChangeType(json.GetInt64(), type);
                }
                if (type.IsArray)
                {
                    Type elementType = type.GetElementType();
                    var items = new List<object>();
                    foreach (JsonElement item in json.EnumerateArray())
                    {
                        items.Add(Read(elementType, item));
                    }
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(items[i], i);
                    }
                    return array;
                }
                if (Serializer.IsList(type))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (JsonElement item in json.EnumerateArray())
                    {
                        list.Add(Read(type.GetGenericArguments()[0], item));
                    }
                    return list;
                }
                if (typeof(Object).IsAssignableFrom(type))
                {
                    return ReadReference(type, json);
                }
                // Unity fills a serialized class that has no parameterless constructor too.
                object value = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                if (Serializer.IsStandIn(type))
                {
                    FillMembers(value, json);
                }
                else
                {
                    Serializer.InitializeDefaults(value);
                    Fill(value, json);
                }
                return value;
            }

            // An engine value type (Vector3, Color, Rect...): its public fields or settable
            // properties by name. The value is boxed, so it is filled in place.
            private void FillMembers(object target, JsonElement json)
            {
                Type type = target.GetType();
                foreach (JsonProperty property in json.EnumerateObject())
                {
                    FieldInfo field = type.GetField(property.Name, BindingFlags.Instance | BindingFlags.Public);
                    if (field != null)
                    {
                        field.SetValue(target, Read(field.FieldType, property.Value));
                        continue;
                    }
                    PropertyInfo member = type.GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public);
                    if (member != null && member.CanWrite)
                    {
                        member.SetValue(target, Read(member.PropertyType, property.Value));
                        continue;
                    }
                    Debug.LogWarning("Resources: " + path + ": " + type.Name + " has no member '" + property.Name + "'.");
                }
            }

            private Object ReadReference(Type type, JsonElement json)
            {
                if (json.ValueKind == JsonValueKind.String)
                {
                    string assetPath = json.GetString();
                    Object loaded = LoadAsset(assetPath, type);
                    if (loaded != null || typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject))
                    {
                        return loaded;
                    }
                    if (IsArt(type))
                    {
                        return CreatePlaceholder(type, LastPart(assetPath), 1, 1, 0f);
                    }
                    if (typeof(ScriptableObject).IsAssignableFrom(type))
                    {
                        ScriptableObject fresh = ScriptableObject.CreateInstance(type);
                        fresh.name = LastPart(assetPath);
                        return fresh;
                    }
                    return null;
                }
                return CreateAsset(type, json, type.Name);
            }
        }
    }
}

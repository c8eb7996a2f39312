// Stand-in for the Unity engine: which fields are serialized, their defaults and their copies (not Unity itself; see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

// The NotSerialized and Serializable metadata flags are what [NonSerialized] and [Serializable]
// set; the obsolescence warning concerns the old binary formatter, not these flags.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    /// The serialization rules that Instantiate and Resources.Load follow.
    /// A field of a game class is serialized as in Unity: public or [SerializeField], not
    /// static, readonly or [NonSerialized], of a serializable type (primitive, enum, string, an
    /// engine object reference, an engine value type, a [Serializable] class or struct, or an
    /// array or List of those). A field of a stand-in class (a UI component's state, say) is
    /// always copied unless [NonSerialized]. Delegates are never copied, and UnityEvents keep
    /// the fresh instance of the copy (there are no listeners saved in a scene).
    internal static class Serializer
    {
        private const int MaxDepth = 10;
        private static readonly Assembly StandIn = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> fieldsByType = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> plainValueTypes = new Dictionary<Type, bool>();

        internal static bool IsStandIn(Type type) => type.Assembly == StandIn;

        /// The fields to copy or fill, base classes first.
        internal static FieldInfo[] Fields(Type type)
        {
            if (fieldsByType.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }
            var chain = new List<Type>();
            for (Type current = type; current != null && current != typeof(Object) && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
            {
                chain.Insert(0, current);
            }
            var fields = new List<FieldInfo>();
            foreach (Type declaring in chain)
            {
                foreach (FieldInfo field in declaring.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsCopied(field))
                    {
                        fields.Add(field);
                    }
                }
            }
            FieldInfo[] result = fields.ToArray();
            fieldsByType[type] = result;
            return result;
        }

        private static bool IsCopied(FieldInfo field)
        {
            if ((field.Attributes & FieldAttributes.NotSerialized) != 0 || field.IsLiteral || typeof(Delegate).IsAssignableFrom(field.FieldType))
            {
                return false;
            }
            if (IsStandIn(field.DeclaringType))
            {
                return true;
            }
            return !field.IsInitOnly
                && (field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                && IsSerializable(field.FieldType, true);
        }

        private static bool IsSerializable(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (type.IsArray)
            {
                return allowCollection && type.GetArrayRank() == 1 && IsSerializable(type.GetElementType(), false);
            }
            if (IsList(type))
            {
                return allowCollection && IsSerializable(type.GetGenericArguments()[0], false);
            }
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsInterface || type.IsAbstract || type.IsPointer)
            {
                return false;
            }
            if (IsStandIn(type))
            {
                return true;
            }
            return (type.Attributes & TypeAttributes.Serializable) != 0 && (type.Namespace == null || !type.Namespace.StartsWith("System", StringComparison.Ordinal));
        }

        internal static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        private static bool IsEvent(Type type) => type.Namespace == "UnityEngine.Events";

        /// Gives the null serialized fields of a new game object the values Unity's serializer
        /// gives them: "" for strings, empty arrays and lists, new instances of serializable
        /// classes and UnityEvents. Engine object references stay null.
        internal static void InitializeDefaults(object target)
        {
            InitializeDefaults(target, 0);
        }

        private static void InitializeDefaults(object target, int depth)
        {
            if (depth >= MaxDepth)
            {
                return;
            }
            foreach (FieldInfo field in Fields(target.GetType()))
            {
                if (IsStandIn(field.DeclaringType))
                {
                    continue;
                }
                Type type = field.FieldType;
                object value = field.GetValue(target);
                if (value == null)
                {
                    value = DefaultValue(type, depth);
                    if (value != null)
                    {
                        field.SetValue(target, value);
                    }
                }
                else if (!type.IsValueType && !IsStandIn(type) && !(value is Object) && !(value is string) && !(value is IEnumerable))
                {
                    InitializeDefaults(value, depth + 1);
                }
            }
        }

        private static object DefaultValue(Type type, int depth)
        {
            if (type == typeof(string))
            {
                return "";
            }
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (typeof(Object).IsAssignableFrom(type) || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
            {
                return null;
            }
            if (IsList(type) || IsEvent(type))
            {
                return Activator.CreateInstance(type, true);
            }
            if (IsStandIn(type) || depth + 1 >= MaxDepth)
            {
                return null;
            }
            object instance = Activator.CreateInstance(type, true);
            InitializeDefaults(instance, depth + 1);
            return instance;
        }

        /// State of one copy operation: the originals mapped to their clones (engine objects of
        /// a cloned tree) and the plain objects already copied.
        internal sealed class CopyContext
        {
            internal readonly Dictionary<Object, Object> clones = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            internal readonly Dictionary<object, object> copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        }

        /// Copies the fields of source onto target (of the same class).
        internal static void CopyFields(object source, object target, CopyContext context, int depth = 0)
        {
            foreach (FieldInfo field in Fields(source.GetType()))
            {
                if (IsEvent(field.FieldType))
                {
                    continue;
                }
                field.SetValue(target, CopyValue(field.GetValue(source), context, depth));
            }
        }

        private static object CopyValue(object value, CopyContext context, int depth)
        {
            if (value == null || value is string)
            {
                return value;
            }
            if (value is Object engineObject)
            {
                return context.clones.TryGetValue(engineObject, out Object clone) ? clone : engineObject;
            }
            Type type = value.GetType();
            if (type.IsValueType)
            {
                if (IsPlainValue(type) || depth >= MaxDepth)
                {
                    return value;
                }
                // The box is already a copy; its reference fields are copied in place.
                CopyFields(value, value, context, depth + 1);
                return value;
            }
            if (context.copies.TryGetValue(value, out object copied))
            {
                return copied;
            }
            if (depth >= MaxDepth || typeof(Delegate).IsAssignableFrom(type))
            {
                return null;
            }
            if (value is Array array)
            {
                Array arrayCopy = Array.CreateInstance(type.GetElementType(), array.Length);
                context.copies[value] = arrayCopy;
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(CopyValue(array.GetValue(i), context, depth + 1), i);
                }
                return arrayCopy;
            }
            if (IsList(type))
            {
                var list = (IList)value;
                var listCopy = (IList)Activator.CreateInstance(type, list.Count);
                context.copies[value] = listCopy;
                foreach (object item in list)
                {
                    listCopy.Add(CopyValue(item, context, depth + 1));
                }
                return listCopy;
            }
            if (type.Namespace != null && type.Namespace.StartsWith("System", StringComparison.Ordinal))
            {
                // Other collections (dictionaries, sets) of stand-in state: a new collection
                // holding the same items.
                object collectionCopy = CopyCollection(value, type);
                context.copies[value] = collectionCopy;
                return collectionCopy;
            }
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
            {
                return value;
            }
            object instance = Activator.CreateInstance(type, true);
            context.copies[value] = instance;
            CopyFields(value, instance, context, depth + 1);
            return instance;
        }

        // A dictionary or set gets a new instance through its copy constructor; anything else
        // is shared.
        private static object CopyCollection(object value, Type type)
        {
            if (!type.IsGenericType)
            {
                return value;
            }
            Type definition = type.GetGenericTypeDefinition();
            Type[] arguments = type.GetGenericArguments();
            Type source = definition == typeof(Dictionary<,>) ? typeof(IDictionary<,>).MakeGenericType(arguments)
                : definition == typeof(HashSet<>) ? typeof(IEnumerable<>).MakeGenericType(arguments)
                : null;
            ConstructorInfo constructor = source != null ? type.GetConstructor(new[] { source }) : null;
            return constructor != null ? constructor.Invoke(new[] { value }) : value;
        }

        // A value type whose fields are all primitives, enums or such value types (Vector3,
        // Color...): copying the value copies everything.
        private static bool IsPlainValue(Type type)
        {
            if (type.IsPrimitive || type.IsEnum)
            {
                return true;
            }
            if (plainValueTypes.TryGetValue(type, out bool plain))
            {
                return plain;
            }
            plainValueTypes[type] = true;
            plain = true;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type fieldType = field.FieldType;
                if (!fieldType.IsValueType || (fieldType != type && !IsPlainValue(fieldType)))
                {
                    plain = false;
                    break;
                }
            }
            plainValueTypes[type] = plain;
            return plain;
        }
    }
}

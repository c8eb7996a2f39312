// Stand-in for the Unity engine: Instantiate (not Unity itself; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// Clones objects as Instantiate does. A GameObject is cloned with its children and all
    /// their components; the serialized fields are copied (see Serializer) and references to
    /// objects inside the cloned tree point to their clones. The clone's Awake and OnEnable run
    /// once the whole tree is built, if it is active.
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            switch (original)
            {
                case GameObject gameObject:
                    return CloneTree(gameObject, parent, worldPositionStays, new Serializer.CopyContext());
                case Component component:
                    var context = new Serializer.CopyContext();
                    CloneTree(component.gameObject, parent, worldPositionStays, context);
                    return context.clones[component];
                default:
                    return CloneAsset(original);
            }
        }

        private static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays, Serializer.CopyContext context)
        {
            GameObject root = BuildClone(original, null, context);
            root.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in context.clones)
            {
                if (pair.Key is Component)
                {
                    Serializer.CopyFields(pair.Key, pair.Value, context);
                }
            }

            Transform rootTransform = root.transform;
            Transform originalTransform = original.transform;
            if (parent != null)
            {
                rootTransform.parentTransform = parent;
                parent.children.Add(rootTransform);
            }
            if (parent == null || worldPositionStays)
            {
                rootTransform.rotation = originalTransform.rotation;
                rootTransform.position = originalTransform.position;
            }
            Engine.HierarchyActiveChanged(root, false);
            return root;
        }

        // Creates the clone of one object and its children, with components of the same classes
        // (constructed, not yet filled) and no lifecycle call.
        private static GameObject BuildClone(GameObject original, Transform parentClone, Serializer.CopyContext context)
        {
            var clone = new GameObject(original.name);
            if (original.transform is RectTransform)
            {
                clone.EnsureRectTransform();
            }
            clone.activeSelfFlag = original.activeSelfFlag;
            clone.layer = original.layer;
            clone.hideFlags = original.hideFlags;
            context.clones[original] = clone;
            context.clones[original.transform] = clone.transform;
            foreach (Component component in original.components)
            {
                if (component is Transform)
                {
                    continue;
                }
                context.clones[component] = Engine.AddComponentCore(clone, component.GetType(), false);
            }
            if (parentClone != null)
            {
                clone.transform.parentTransform = parentClone;
                parentClone.children.Add(clone.transform);
            }
            foreach (Transform child in original.transform.children)
            {
                BuildClone(child.gameObject, clone.transform, context);
            }
            return clone;
        }

        // A ScriptableObject clone is a new instance with the serialized fields copied (then its
        // Awake and OnEnable); any other asset (material, texture...) is a copy of all its fields.
        private static Object CloneAsset(Object original)
        {
            var context = new Serializer.CopyContext();
            Object clone;
            if (original is ScriptableObject)
            {
                clone = (Object)Activator.CreateInstance(original.GetType(), true);
                Serializer.InitializeDefaults(clone);
                Serializer.CopyFields(original, clone, context);
            }
            else
            {
                clone = original.CopyAllFields();
                Serializer.CopyFields(original, clone, context);
            }
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            if (clone is ScriptableObject asset)
            {
                Engine.StartScriptableObject(asset);
            }
            return clone;
        }
    }
}

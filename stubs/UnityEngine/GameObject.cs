// Stand-in for the Unity engine: game objects (not Unity itself; see README).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// An object of the scene: a list of components, the first of which is its Transform (a
    /// RectTransform once a UI component needs one).
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfFlag = true;
        // A prefab loaded by Resources: never active in the scene; its clones are.
        [NonSerialized] internal bool isPrefabAsset;
        [NonSerialized] private Transform transformComponent;

        public GameObject(string name)
        {
            this.name = name;
            transformComponent = Engine.AddComponentCore(this, typeof(Transform), false) as Transform;
        }

        public GameObject(string name, params Type[] components)
            : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform => transformComponent;

        /// <summary>
        /// Every object that is not a prefab reports the active scene in this stub, whereas Unity
        /// gives the scene the object actually belongs to, which can be another loaded scene.
        /// </summary>
        public Scene scene => isPrefabAsset ? default(Scene) : SceneManager.GetActiveScene();

        public int layer { get; set; }

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                if (isDestroyed || isPrefabAsset || !activeSelfFlag)
                {
                    return false;
                }
                Transform parent = transformComponent.parentTransform;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        /// Activates or deactivates the object: OnEnable/OnDisable run on it and on its children
        /// whose state in the hierarchy changes (Awake first, on their first activation).
        public void SetActive(bool value)
        {
            // A destroyed object is ignored without an error here, whereas Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (activeSelfFlag == value || isDestroyed)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            Engine.HierarchyActiveChanged(this, wasActive);
        }

        public T AddComponent<T>() where T : Component
        {
            return AddComponent(typeof(T)) as T;
        }

        public Component AddComponent(Type componentType)
        {
            return Engine.AddComponentCore(this, componentType, true);
        }

        // Replaces a plain Transform by a RectTransform (as Unity does for UI components).
        internal RectTransform EnsureRectTransform()
        {
            if (transformComponent is RectTransform rect)
            {
                return rect;
            }
            RectTransform replacement = Engine.CreateComponent(this, typeof(RectTransform)) as RectTransform;
            transformComponent.ReplaceWith(replacement);
            components[0] = replacement;
            Transform old = transformComponent;
            transformComponent = replacement;
            Engine.Forget(old);
            return replacement;
        }

        internal void SetTransform(Transform value)
        {
            transformComponent = value;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            CollectOwn(found);
            return found.ToArray();
        }

        private void CollectOwn<T>(List<T> found)
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
        }

        /// Depth first, this object included; only active objects unless includeInactive.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default(T);
            }
            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            Transform self = transformComponent;
            for (int i = 0; i < self.childCount; i++)
            {
                T inChild = self.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (inChild != null)
                {
                    return inChild;
                }
            }
            return default(T);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// Clears the list, then fills it depth first (this object included).
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> found)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            CollectOwn(found);
            Transform self = transformComponent;
            for (int i = 0; i < self.childCount; i++)
            {
                self.GetChild(i).gameObject.CollectInChildren(includeInactive, found);
            }
        }

        /// This object, then its parents; only active objects unless includeInactive.
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform current = transformComponent; current != null; current = current.parentTransform)
            {
                GameObject holder = current.gameObject;
                if (!includeInactive && !holder.activeInHierarchy)
                {
                    continue;
                }
                T match = holder.GetComponent<T>();
                if (match != null)
                {
                    return match;
                }
            }
            return default(T);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    }
}

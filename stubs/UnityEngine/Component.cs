// Stand-in for the Unity engine: components (not Unity itself; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// A part of a GameObject. Created only through AddComponent (or a GameObject constructor),
    /// which hands the owner to the constructor.
    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public Component()
        {
            owner = Engine.ConstructingOwner;
        }

        public GameObject gameObject => owner;

        public Transform transform => owner != null ? owner.transform : null;

        internal override string GetNameCore() => owner != null ? owner.name : base.GetNameCore();

        internal override void SetNameCore(string value)
        {
            if (owner != null)
            {
                owner.name = value;
            }
            else
            {
                base.SetNameCore(value);
            }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    }

    /// A component that can be enabled and disabled.
    public class Behaviour : Component
    {
        // Serialized state: a clone keeps it.
        private bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value)
                {
                    return;
                }
                enabledSelf = value;
                if (this is MonoBehaviour script)
                {
                    Engine.EnabledChanged(script);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get
            {
                if (this is MonoBehaviour script)
                {
                    return script.onEnableCalled && !isDestroyed;
                }
                return enabledSelf && owner != null && owner.activeInHierarchy;
            }
        }
    }

    /// The base of game scripts. Its lifecycle methods (Awake, OnEnable, Start, Update,
    /// LateUpdate, OnDisable, OnDestroy, OnApplicationFocus/Pause/Quit) are found by name and
    /// called by the stand-in as Unity calls them (see Engine).
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awakeCalled;
        [NonSerialized] internal bool onEnableCalled;
        [NonSerialized] internal bool startCalled;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// Starts a coroutine; its first step runs at once, as in Unity. On an inactive object it
        /// logs an error and returns null.
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            Coroutines.Stop(this, routine);
        }

        public void StopCoroutine(System.Collections.IEnumerator routine)
        {
            Coroutines.Stop(this, routine);
        }

        public void StopAllCoroutines()
        {
            Coroutines.StopAll(this);
        }
    }
}

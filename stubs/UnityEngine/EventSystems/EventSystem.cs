// Stand-in for the Unity engine: the UI event system (not Unity itself; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components; the core calls its lifecycle methods by name.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerMoveHandler : IEventSystemHandler
    {
        void OnPointerMove(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IInitializePotentialDragHandler : IEventSystemHandler
    {
        void OnInitializePotentialDrag(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }

        private bool used;

        // Nothing in the stand-in dispatches events, so the flag only records the call.
        public void Use()
        {
            used = true;
        }

        public virtual void Reset()
        {
            used = false;
        }
    }

    /// <summary>
    /// What the host or a test fills in before it hands a pointer event to a handler. The event
    /// cameras are null: every canvas is looked at as a screen-space overlay.
    /// </summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }

        public Vector2 position { get; set; }

        public Vector2 delta { get; set; }

        public Vector2 scrollDelta { get; set; }

        public int clickCount { get; set; }

        public bool useDragThreshold { get; set; }

        public Camera enterEventCamera
        {
            get { return null; }
        }

        public Camera pressEventCamera
        {
            get { return null; }
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        private static readonly List<BaseRaycaster> active = new List<BaseRaycaster>();

        internal static List<BaseRaycaster> Active
        {
            get { return active; }
        }

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!active.Contains(this))
            {
                active.Add(this);
            }
        }

        protected override void OnDisable()
        {
            active.Remove(this);
            base.OnDisable();
        }
    }

    /// <summary>
    /// The scene's event system: the selection, and raycasts through the active raycasters. The
    /// stand-in polls no input module; the host delivers pointer events to handlers itself.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        [NonSerialized]
        private GameObject selected;

        // As in Unity, the first enabled event system is the current one.
        public static EventSystem current
        {
            get { return systems.Count > 0 ? systems[0] : null; }
            set
            {
                if (value == null)
                {
                    return;
                }

                systems.Remove(value);
                systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject
        {
            get { return selected; }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            this.selected = selected;
        }

        /// <summary>Hits of every active raycaster at eventData.position, front to back.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var raycasters = new List<BaseRaycaster>(BaseRaycaster.Active);
            // Canvases sorted later are drawn on top: ask them first.
            raycasters.Sort((a, b) => SortOrder(b).CompareTo(SortOrder(a)));
            foreach (BaseRaycaster raycaster in raycasters)
            {
                if (raycaster != null && raycaster.IsActive())
                {
                    raycaster.Raycast(eventData, raycastResults);
                }
            }
        }

        private static int SortOrder(BaseRaycaster raycaster)
        {
            Canvas canvas = raycaster != null ? raycaster.GetComponent<Canvas>() : null;
            return canvas != null ? canvas.sortingOrder : 0;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!systems.Contains(this))
            {
                systems.Add(this);
            }
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }
    }
}

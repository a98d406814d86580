// Stand-in for the Unity engine's uGUI (UnityEngine.UI, Canvas, CanvasGroup, RectTransformUtility),
// its UnityEvents, and the EventSystems, SceneManagement and Scripting namespaces, written from
// this plug-in's calls; not the real engine. Nothing is rendered: the components keep their state
// (sprites, colours, texts, flags, listeners) and a run reads it or invokes Button.onClick.

using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    /// <summary>
    /// A root overlay canvas covers the screen: its rect is the screen and its world units are
    /// screen pixels (y up), so RectTransformUtility needs no camera.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public float scaleFactor = 1f;

        /// <summary>Raised every frame before the canvases would be drawn (after LateUpdate).</summary>
        public static event Action willRenderCanvases;

        internal static void WillRender()
        {
            try { willRenderCanvases?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
        internal static void ClearListeners() => willRenderCanvases = null;

        void Awake()
        {
            if (transform is RectTransform rect && rect.parent == null && renderMode == RenderMode.ScreenSpaceOverlay)
            {
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(Screen.width, Screen.height) / scaleFactor;
                rect.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                rect.localScale = new Vector3(scaleFactor, scaleFactor, 1f);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    /// <summary>Screen points are pixels from the bottom left; overlay canvases need no camera.</summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local);
            return rect.rect.Contains(local);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public enum UnityEventCallState { Off, RuntimeOnly }

    /// <summary>A listener set up on the prefab (a method of an object): copied with the object, unlike AddListener's.</summary>
    [Serializable]
    public sealed class PersistentCall
    {
        public Object target;
        public string methodName;
        public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public class UnityEvent
    {
        [SerializeField] List<PersistentCall> persistentCalls = new List<PersistentCall>();
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        /// <summary>How game code sets up what the editor would have saved with the prefab.</summary>
        public int GetPersistentEventCount() => persistentCalls.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistentCalls[index].callState = state;

        /// <summary>Calls the persistent listeners that are on, then the added ones.</summary>
        public void Invoke()
        {
            foreach (var call in persistentCalls.ToArray())
            {
                if (call.callState == UnityEventCallState.Off || !call.target) continue;
                call.target.GetType().GetMethod(call.methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(call.target, null);
            }
            foreach (var listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public struct Navigation
    {
        public enum Mode { None, Explicit }
        public Mode mode;
        public Selectable selectOnUp;
        public Selectable selectOnDown;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color disabledColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, disabledColor = Color.white,
        };
    }

    public struct SpriteState { }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { ColorTint }
        public bool interactable = true;
        public Navigation navigation;
        public Transition transition;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public SpriteState spriteState;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        /// <summary>A run clicks the button by invoking it.</summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform viewport;
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

// src imports these namespaces without using a type from them.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.Scripting
{
    public sealed class PreserveAttribute : Attribute { }
}

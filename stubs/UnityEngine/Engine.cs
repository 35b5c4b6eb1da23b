// Stand-in for the Unity engine, not a rebuild: the scene hierarchy, components, MonoBehaviour
// messages and coroutines that the launcher's scripts use, headless, with no drawing or layout.
// Player does the Unity player's part for the example and the tests: it runs frames, lists what
// is on screen and clicks buttons.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name;

        public virtual string name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// Destroy takes effect at once here: a GameObject leaves its sibling list immediately and
        /// a component is only flagged. Unity defers destruction to the end of the frame and sends
        /// OnDestroy, which this stub never sends.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null) { obj.destroyed = true; return; }
            go.transform.Siblings().Remove(go.transform);
            go.MarkDestroyed();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            _components.Add(transform);
            Player.roots.Add(transform);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes. Unity would also send OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        // The transform serves as the RectTransform, as UI objects have in Unity.
        public T AddComponent<T>() where T : Component
        {
            if (transform is T) return (T)(Component)transform;
            T component = (T)Activator.CreateInstance(typeof(T));
            component.gameObject = this;
            _components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Player.behaviours.Add(behaviour);
                // Awake is sent here even when the GameObject is inactive. Unity waits until the
                // object first becomes active.
                behaviour.Send("Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Component c in _components) c.destroyed = true;
            foreach (Transform child in transform.children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) { return children[index]; }

        /// <summary>
        /// worldPositionStays is ignored because this stub keeps no world positions. In Unity, true
        /// keeps the object's world placement.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Siblings().Remove(this);
            parent = newParent;
            Siblings().Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings();
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        internal List<Transform> Siblings() { return parent != null ? parent.children : Player.roots; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        // The lower-left and upper-right corners relative to the anchors, kept as Unity derives
        // them from the position, size and pivot.
        public Vector2 offsetMin
        {
            get { return new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y); }
            set
            {
                Vector2 old = offsetMin;
                SetCorners(value, new Vector2(old.x + sizeDelta.x, old.y + sizeDelta.y));
            }
        }

        public Vector2 offsetMax
        {
            get { return new Vector2(offsetMin.x + sizeDelta.x, offsetMin.y + sizeDelta.y); }
            set { SetCorners(offsetMin, value); }
        }

        private void SetCorners(Vector2 min, Vector2 max)
        {
            sizeDelta = new Vector2(max.x - min.x, max.y - min.y);
            anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            Player.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        // Sends a message such as Awake or Start; an exception in it is logged, as Unity does.
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class AsyncOperation
    {
        private volatile bool _done;
        public bool isDone { get { return _done; } }
        internal void Finish() { _done = true; }
    }

    /// <summary>
    /// A running coroutine. <c>yield return null</c> resumes on the next frame, a yielded
    /// IEnumerator runs to its end first, and a yielded AsyncOperation waits until it is done.
    /// </summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _waitFor;
        private int _yieldFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal bool Ready
        {
            get
            {
                AsyncOperation op = _waitFor as AsyncOperation;
                return Time.frameCount > _yieldFrame && (op == null || op.isDone);
            }
        }

        internal void Step()
        {
            try
            {
                while (_stack.Count > 0)
                {
                    IEnumerator top = _stack.Peek();
                    if (!top.MoveNext()) { _stack.Pop(); continue; }
                    IEnumerator nested = top.Current as IEnumerator;
                    if (nested != null) { _stack.Push(nested); continue; }
                    _waitFor = top.Current;
                    _yieldFrame = Time.frameCount;
                    return;
                }
            }
            catch (Exception e)
            {
                // An exception ends only this coroutine; its using blocks still close.
                Debug.LogException(e);
                foreach (IEnumerator routine in _stack) (routine as IDisposable)?.Dispose();
            }
            done = true;
        }
    }

    /// <summary>
    /// The Unity player's part: runs frames, lists the active Texts and Buttons in hierarchy
    /// order, clicks a Button, and clears the scene between runs.
    /// </summary>
    public static class Player
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Start for components that have not had it, then the coroutines that are due.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                // Start is sent here whether or not enabled is set, while Unity skips disabled
                // behaviours. No Update or LateUpdate is ever sent.
                if (behaviour.started || behaviour.destroyed || !behaviour.gameObject.activeInHierarchy) continue;
                behaviour.started = true;
                behaviour.Send("Start");
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                // Coroutines keep stepping here while the owner's GameObject is inactive. Unity
                // stops them when that object is deactivated.
                if (!coroutine.done && !coroutine.owner.destroyed && coroutine.Ready) coroutine.Step();
            }
            coroutines.RemoveAll(c => c.done || c.owner.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        /// <summary>The active Buttons, in the order that Describe numbers them from 1.</summary>
        public static List<Button> Buttons()
        {
            return OnScreen().OfType<Button>().ToList();
        }

        /// <summary>One line for each active Text, and "[n] label" for each active Button.</summary>
        public static string Describe()
        {
            StringBuilder lines = new StringBuilder();
            int n = 0;
            foreach (Component c in OnScreen())
            {
                Text text = c as Text;
                if (text != null) lines.AppendLine("    " + text.text);
                else lines.AppendLine("[" + ++n + "] " + ((Button)c).GetComponentInChildren<Text>().text);
            }
            return lines.ToString();
        }

        public static void Click(int number)
        {
            List<Button> buttons = Buttons();
            if (number >= 1 && number <= buttons.Count) Click(buttons[number - 1]);
        }

        /// <summary>Clicks an active Button; an exception in its handler is logged.</summary>
        public static void Click(Button button)
        {
            if (!button.gameObject.activeInHierarchy || !button.interactable) return;
            try { button.onClick.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Destroys the whole scene and its coroutines.</summary>
        public static void Reset()
        {
            foreach (Transform root in roots.ToArray()) Object.Destroy(root.gameObject);
            behaviours.Clear();
            coroutines.Clear();
            EventSystem.current = null;
        }

        private static IEnumerable<Component> OnScreen()
        {
            return roots.ToArray().SelectMany(OnScreen);
        }

        private static IEnumerable<Component> OnScreen(Transform t)
        {
            if (!t.gameObject.activeSelf) yield break;
            Button button = t.GetComponent<Button>();
            if (button != null) { yield return button; yield break; }
            Text text = t.GetComponent<Text>();
            if (text != null) yield return text;
            foreach (Transform child in t.children.ToArray())
            {
                foreach (Component c in OnScreen(child)) yield return c;
            }
        }
    }
}

// Stand-in for the Unity engine: objects, components, coroutines, the clock and the frame step
// that the host calls in place of Unity's player loop. Not Unity; only what the plug-in, the
// EpicLoot replacement and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public static implicit operator bool(Object exists)
        {
            return exists != null && !exists.destroyed;
        }

        /// <summary>
        /// Destroys at once: a game object takes its components along, and a behaviour gets its
        /// OnDestroy message and runs no more.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            target.destroyed = true;
            GameObject holder = target as GameObject;
            if (holder != null) foreach (Component component in holder.components.ToArray()) Destroy(component);
            MonoBehaviour behaviour = target as MonoBehaviour;
            if (behaviour != null)
            {
                behaviour.Send("OnDestroy");
                MonoBehaviour.Live.Remove(behaviour);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// As in Unity, a behaviour's Awake runs before this returns.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                MonoBehaviour.Live.Add(behaviour);
                behaviour.Send("Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components) if (component is T && component) return (T)component;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class RectTransform : Component
    {
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;

        internal Coroutine(IEnumerator routine)
        {
            Routine = routine;
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>
        /// As in Unity, the routine runs to its first yield at once; each later frame resumes it
        /// once.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            Coroutines.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            Coroutines.Remove(coroutine);
        }

        /// <summary>
        /// Runs the coroutine to its next yield; one that ends or throws is dropped.
        /// </summary>
        internal void Resume(Coroutine coroutine)
        {
            bool running = false;
            try
            {
                running = coroutine.Routine.MoveNext();
            }
            catch (Exception exception)
            {
                // Unity logs a coroutine's exception and ends that coroutine only.
                System.Console.WriteLine("[Error:Unity] " + exception);
            }
            if (!running) Coroutines.Remove(coroutine);
        }

        /// <summary>
        /// Calls a message method such as Awake, Update or OnDestroy when the behaviour has one,
        /// public or not.
        /// </summary>
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                if (method != null) method.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                System.Console.WriteLine("[Error:Unity] " + exception.InnerException);
            }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// The game clock: it moves only when the host steps a frame, so seconds pass without
    /// sleeping.
    /// </summary>
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>
        /// One frame: the clock moves on, every live behaviour gets Update, then each coroutine
        /// resumes once.
        /// </summary>
        public static void Step(float seconds)
        {
            ++frameCount;
            realtimeSinceStartup += seconds;
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray()) if (behaviour) behaviour.Send("Update");
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray())
            {
                foreach (Coroutine coroutine in behaviour.Coroutines.ToArray())
                {
                    if (behaviour && behaviour.Coroutines.Contains(coroutine)) behaviour.Resume(coroutine);
                }
            }
        }

        /// <summary>
        /// True while any live behaviour has a coroutine left.
        /// </summary>
        public static bool Busy
        {
            get { return MonoBehaviour.Live.Exists(behaviour => behaviour.Coroutines.Count > 0); }
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public bool interactable = true;
        public readonly List<Action> onClick = new List<Action>();

        /// <summary>
        /// A pointer press: it reaches the click listeners only while the button is interactable.
        /// </summary>
        public void Press()
        {
            if (interactable) foreach (Action listener in onClick.ToArray()) listener();
        }
    }
}

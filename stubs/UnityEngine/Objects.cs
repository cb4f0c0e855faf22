// Stand-in for the Unity engine, which can't be had here: objects, components and the hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Unlike Unity, the clone's components get no Awake call, fields are copied shallowly,
            // and references to objects inside the copied hierarchy still point at the original.
            var clone = new GameObject(original.name + "(Clone)") { activeSelf = original.activeSelf };
            clone.transform.parent = parent;
            foreach (var component in original.components.Skip(1))
            {
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                clone.components.Add(copy);
            }
            foreach (var child in original.transform.children.ToArray())
            {
                Instantiate(child.gameObject, clone.transform);
            }
            return clone;
        }

        /// <summary>
        /// Destruction happens at once here; Unity delays it until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
                foreach (var child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                GameObject.live.Remove(gameObject);
                gameObject.components.ForEach(component => component.destroyed = true);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// Empty here; in Unity it keeps the object alive through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .Where(type.IsInstanceOfType).ToArray<Object>();
        }

        public static Object FindObjectOfType(Type type)
        {
            return FindObjectsOfType(type).FirstOrDefault();
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            return a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy); }
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even when the object is inactive, whereas Unity waits until it is
            // activated.
            PlayerLoop.Call(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            if (activeSelf != value)
            {
                // Only prints here; Unity also calls OnEnable or OnDisable.
                Console.WriteLine($"[{name}] active = {value}");
            }
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // The console stand-in for rendering: one line for each change that a user would see.
        protected void Show<T>(string what, ref T field, T value)
        {
            if (!Equals(field, value))
            {
                field = value;
                Console.WriteLine($"[{name}] {what} = {value}");
            }
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.done)
            {
                PlayerLoop.coroutines.Add(coroutine);
            }
            return coroutine;
        }
    }

    public class CanvasGroup : Component
    {
        private float alphaValue = 1;
        public bool interactable = true;
        public bool blocksRaycasts = true;

        public float alpha
        {
            get { return alphaValue; }
            set { Show("alpha", ref alphaValue, value); }
        }
    }

    public class Canvas : Component
    {
        /// <summary>
        /// Does nothing here; Unity brings every canvas's layout up to date.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }
}

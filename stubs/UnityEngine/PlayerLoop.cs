// Stand-in for the Unity engine, which can't be had here: the player loop and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Unity's PlayerLoop, in UnityEngine.LowLevel, only edits the loop's systems and has none of
    /// these members; here it runs the frames itself.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

        // Awake, Start and Update are found by name, private ones too, as the engine does.
        internal static void Call(Component component, string method)
        {
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                Type.EmptyTypes)?.Invoke(component, null);
        }

        /// <summary>One frame: Start once before the first Update, Update on active objects, then coroutines.</summary>
        public static void RunFrame()
        {
            var behaviours = GameObject.live.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (var behaviour in behaviours.Where(b => b != null))
            {
                if (started.Add(behaviour))
                {
                    Call(behaviour, "Start");
                }
                if (behaviour != null)
                {
                    Call(behaviour, "Update");
                }
            }
            foreach (var coroutine in coroutines.ToList())
            {
                // Only a destroyed owner ends a coroutine here; Unity also stops coroutines when
                // the owner's GameObject is deactivated.
                if (coroutine.owner == null)
                {
                    coroutine.done = true;
                }
                else if (coroutine.Ready())
                {
                    coroutine.Step();
                }
            }
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>Runs frames until Application.Quit, until the condition holds, or until the seconds have passed.</summary>
        public static void Run(Func<bool> until = null, double seconds = double.PositiveInfinity)
        {
            var clock = Stopwatch.StartNew();
            while (!Application.quitCalled && until?.Invoke() != true && clock.Elapsed.TotalSeconds < seconds)
            {
                RunFrame();
                Thread.Sleep(10);
            }
        }

        /// <summary>Destroys every object and coroutine, and forgets Application.Quit.</summary>
        public static void Reset()
        {
            GameObject.live.ToList().ForEach(Object.Destroy);
            coroutines.Clear();
            started.Clear();
            Application.quitCalled = false;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready()
        {
            switch (routine.Current)
            {
                case WaitForSeconds _:
                    return Time.realtimeSinceStartup >= resumeAt;
                case AsyncOperation operation:
                    return operation.isDone;
                case Coroutine coroutine:
                    return coroutine.done;
                default:
                    return true;
            }
        }

        // An exception is logged and ends this coroutine only.
        internal void Step()
        {
            try
            {
                done = !routine.MoveNext();
                if (routine.Current is WaitForSeconds wait)
                {
                    // Waits count real time here, while Unity's WaitForSeconds follows scaled game
                    // time.
                    resumeAt = Time.realtimeSinceStartup + wait.seconds;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                done = true;
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation
    {
        public virtual bool isDone { get; }
    }
}

// Stand-in for the Unity engine's player loop (not Unity itself). EngineLoop is not a Unity API: the host
// (the example or a test) calls it to run frames: starts, coroutines and playing directors, with a fixed
// Time.deltaTime and a simulated Time.time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Playables;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Fixed at 1/32 second on every frame, unlike Unity, where deltaTime is measured for each
        /// frame.
        /// </summary>
        public static float deltaTime { get { return EngineLoop.DeltaTime; } }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waiting;
        internal float resumeAt;
        internal bool done;
    }

    public static class EngineLoop
    {
        public const float DeltaTime = 1f / 32f;

        private static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<PlayableDirector> directors = new List<PlayableDirector>();

        /// <summary>Destroys every object and forgets all state, for a new scene.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToList()) Object.Destroy(go);
            GameObject.all.Clear();
            pendingStarts.Clear();
            coroutines.Clear();
            directors.Clear();
            Resources.registered.Clear();
            Time.time = 0;
            Time.frameCount = 0;
            Application.ResetPaths();
        }

        /// <summary>Runs frames until the condition holds (true) or maxFrames have run (false).</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 20000)
        {
            for (int i = 0; i < maxFrames; i++) {
                if (condition()) return true;
                Frame();
            }
            return condition();
        }

        public static void RunFrames(int count) { for (int i = 0; i < count; i++) Frame(); }

        /// <summary>
        /// A frame here runs pending Starts, coroutines and playing directors only; no Update or
        /// LateUpdate message is sent, unlike Unity, which sends them to enabled behaviours every
        /// frame.
        /// </summary>
        public static void Frame()
        {
            System.Threading.Thread.Sleep(1);
            Time.frameCount++;
            Time.time += DeltaTime;

            foreach (var behaviour in pendingStarts.ToList()) {
                if (!behaviour) { pendingStarts.Remove(behaviour); continue; }
                // Only activeInHierarchy is checked and the behaviour's enabled flag is ignored,
                // while Unity does not call Start on a disabled behaviour until it is enabled.
                if (!behaviour.gameObject.activeInHierarchy) continue;
                pendingStarts.Remove(behaviour);
                var result = SendMessage(behaviour, "Start") as IEnumerator;
                if (result != null) Start(behaviour, result);
            }

            foreach (var routine in coroutines.ToList()) {
                if (routine.done || !routine.owner) { coroutines.Remove(routine); continue; }
                if (Ready(routine)) Advance(routine);
            }

            foreach (var director in directors.ToList()) {
                if (!director) directors.Remove(director);
                else director.Tick(DeltaTime);
            }
        }

        internal static void Playing(PlayableDirector director) { if (!directors.Contains(director)) directors.Add(director); }

        internal static void Enabled(Component component)
        {
            // Awake and OnEnable are sent at once even when the GameObject is inactive, unlike
            // Unity, which waits until the object becomes active.
            SendMessage(component, "Awake");
            SendMessage(component, "OnEnable");
            var behaviour = component as MonoBehaviour;
            if (behaviour != null) pendingStarts.Add(behaviour);
        }

        /// <summary>Calls a message method by name, private ones too; an exception is logged, as in Unity.</summary>
        internal static object SendMessage(Component target, string message)
        {
            for (var type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType) {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try {
                    return method.Invoke(target, null);
                } catch (TargetInvocationException e) {
                    Debug.LogException(e.InnerException);
                    return null;
                }
            }
            return null;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var routine in coroutines.Where(c => c.owner == owner)) routine.done = true;
        }

        private static bool Ready(Coroutine routine)
        {
            var waiting = routine.waiting;
            if (waiting is WaitForSeconds) return Time.time >= routine.resumeAt;
            if (waiting is Coroutine) return ((Coroutine)waiting).done;
            if (waiting is CustomYieldInstruction) return !((CustomYieldInstruction)waiting).keepWaiting;
            return true;
        }

        private static void Advance(Coroutine routine)
        {
            try {
                if (!routine.routine.MoveNext()) {
                    routine.done = true;
                    return;
                }
            } catch (Exception e) {
                routine.done = true;
                Debug.LogException(e);
                return;
            }
            var current = routine.routine.Current;
            if (current is IEnumerator && !(current is CustomYieldInstruction))
                current = Start(routine.owner, (IEnumerator)current);
            if (current is WaitForSeconds) routine.resumeAt = Time.time + ((WaitForSeconds)current).seconds;
            routine.waiting = current;
        }
    }
}

// Stand-in for UnityEngine's player loop and clocks (the engine can't be had here): Time and
// Application, and Engine, the small driver the example and the tests call to step frames.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Time
    {
        internal static double real, scaled;
        static float scale = 1f;

        public static float time => (float)scaled;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)real;
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }

        internal static void Advance(float realSeconds)
        {
            frameCount++;
            real += realSeconds;
            unscaledDeltaTime = realSeconds;
            deltaTime = realSeconds * scale;
            scaled += deltaTime;
        }

        internal static void ResetClock()
        {
            real = scaled = 0;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            scale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Application
    {
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
    }

    // The driver: each Step is one frame of the player loop.
    public static class Engine
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<(Object target, float due)> PendingDestroys = new List<(Object, float)>();

        // One frame: the clocks move, then Start, Update, coroutines, LateUpdate, end-of-frame
        // coroutines, and the Destroys that are due. Behaviours created during the frame wait for the next.
        public static void Step(float realSeconds = 1f / 60f)
        {
            Time.Advance(realSeconds);
            var behaviours = Object.Registry.OfType<MonoBehaviour>().Where(b => !b.destroyed).ToArray();

            foreach (var b in behaviours)
            {
                if (b.destroyed || b.started || !b.awoken || !b.isActiveAndEnabled) continue;
                b.started = true;
                Messages.Send(b, Messages.Start);
            }
            foreach (var b in behaviours)
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Messages.Send(b, Messages.Update);

            foreach (var co in Coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.Live) { co.Stop(); continue; }
                bool ready = co.waitKind switch
                {
                    0 => Time.frameCount > co.waitFrame,
                    1 => Time.frameCount > co.waitFrame && Time.time >= co.resumeAt,
                    2 => co.waitFor.done,
                    _ => false,
                };
                if (ready) Resume(co);
            }

            foreach (var b in behaviours)
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Messages.Send(b, Messages.LateUpdate);

            foreach (var co in Coroutines.ToArray())
                if (!co.done && co.waitKind == 3 && co.waitFrame <= Time.frameCount && !co.owner.destroyed && co.owner.go.Live) Resume(co);

            while (true)
            {
                var due = PendingDestroys.Where(p => p.due <= Time.time).ToArray();
                if (due.Length == 0) break;
                PendingDestroys.RemoveAll(p => p.due <= Time.time);
                foreach (var (target, _) in due) Object.DestroyNow(target);
            }

            Object.Registry.RemoveAll(o => o.destroyed);
            Coroutines.RemoveAll(c => c.done);
        }

        // Steps frames of `frame` seconds (the last one shorter) until `seconds` of real time have passed.
        public static void Advance(float seconds, float frame = 1f / 60f)
        {
            double left = seconds;
            while (left > 1e-6)
            {
                float dt = (float)Math.Min(frame, left);
                Step(dt);
                left -= dt;
            }
        }

        // For tests: every object destroyed at once (no messages), scenes back to one "SampleScene",
        // scene events cleared, clocks at zero, timeScale 1, the listener's volume 1 and unpaused.
        public static void Reset()
        {
            foreach (var o in Object.Registry) o.MarkDestroyed();
            Object.Registry.Clear();
            Coroutines.Clear();
            PendingDestroys.Clear();
            SceneManager.ResetScenes();
            Time.ResetClock();
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            Application.backgroundLoadingPriority = ThreadPriority.BelowNormal;
        }

        // Moves a root object out of every scene, as a prefab asset is: Find*, Update and scene
        // loads don't see it, its components don't wake, and Instantiate copies it into the active scene.
        public static GameObject AsPrefab(GameObject go)
        {
            var root = go.transform.root.gameObject;
            bool was = root.Live;
            root.ownScene = null;
            GameObject.Changed(root, was);
            return go;
        }

        // Runs a coroutine until it yields something that has to wait.
        internal static void Resume(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed) { co.Stop(); return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Log(e); co.Stop(); return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.Stop(); return; }
                    continue;
                }
                object y = top.Current;
                co.waitFrame = Time.frameCount;
                switch (y)
                {
                    case null:
                        co.waitKind = 0;
                        return;
                    case WaitForSeconds w:
                        co.waitKind = 1;
                        co.resumeAt = Time.time + w.Seconds;
                        return;
                    case WaitForEndOfFrame:
                        co.waitKind = 3;
                        return;
                    case Coroutine other:
                        if (other.done) continue;
                        co.waitKind = 2;
                        co.waitFor = other;
                        return;
                    case System.Collections.IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default: // AsyncOperation (always done here), WaitForFixedUpdate, anything else
                        co.waitKind = 0;
                        return;
                }
            }
        }

        internal static void Log(Exception e) => Console.Error.WriteLine(e.ToString());
    }
}

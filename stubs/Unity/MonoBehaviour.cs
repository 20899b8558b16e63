// Stand-in for UnityEngine's MonoBehaviour and coroutines (the engine can't be had here): message
// methods found by reflection, StartCoroutine and the yield instructions the scheduler in Engine.cs runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        internal override void ResetCopy()
        {
            base.ResetCopy();
            started = false;
            coroutines = new List<Coroutine>();
        }

        internal override void Deactivate()
        {
            base.Deactivate();
            StopAllCoroutines();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.Live)
            {
                Console.Error.WriteLine($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            Engine.Coroutines.Add(co);
            Engine.Resume(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in coroutines.ToArray()) co.Stop();
            coroutines.Clear();
        }
    }

    // Message methods (any access, declared on the class or a base), cached per type.
    internal static class Messages
    {
        internal const int Awake = 0, Start = 1, Update = 2, LateUpdate = 3, OnEnable = 4, OnDisable = 5, OnDestroy = 6;
        static readonly string[] Names = { "Awake", "Start", "Update", "LateUpdate", "OnEnable", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();

        internal static MethodInfo Get(Type type, int message)
        {
            if (!cache.TryGetValue(type, out var methods))
            {
                methods = new MethodInfo[Names.Length];
                for (int i = 0; i < Names.Length; i++)
                    for (Type t = type; t != null && t != typeof(MonoBehaviour) && methods[i] == null; t = t.BaseType)
                        methods[i] = t.GetMethod(Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[type] = methods;
            }
            return methods[message];
        }

        // Calls the message if the component has it; an exception is logged, as the engine does.
        internal static void Send(Component c, int message)
        {
            if (c is not MonoBehaviour mb) return;
            var m = Get(c.GetType(), message);
            if (m == null) return;
            try
            {
                var result = m.Invoke(c, null);
                if (result is IEnumerator routine && mb.go != null && mb.go.Live) mb.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Engine.Log(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int waitKind; // 0 next frame, 1 scaled seconds, 2 another coroutine, 3 end of frame
        internal int waitFrame;
        internal float resumeAt;
        internal Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
            owner?.coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
        public float Seconds => m_Seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Yielded, it runs as a nested routine: each frame MoveNext asks keepWaiting.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < until;
                if (!wait) until = -1f;
                return wait;
            }
        }

        public override void Reset() => until = -1f;
    }

    /// <summary>
    /// Unlike Unity's AsyncOperation, this one is an empty class: it has no isDone, progress,
    /// allowSceneActivation or completed event, so callers can't poll or wait on it here.
    /// </summary>
    public class AsyncOperation : YieldInstruction { }
}

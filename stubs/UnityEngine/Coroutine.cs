// Stand-in for the Unity engine: coroutines and yield instructions (not Unity itself; see README).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    /// A running coroutine; yielding it from another coroutine waits until it has finished.
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;
        internal Coroutines.Wait wait;
        internal int resumeFrame;
        internal double resumeTime;
        internal Coroutine awaited;

        internal Coroutine()
        {
        }
    }

    /// Waits the given number of seconds of scaled game time.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// Resumes after LateUpdate, at the end of the frame.
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// Waits the given number of seconds of unscaled time. Reusable: once it has elapsed (or
    /// after Reset) the next wait starts afresh.
    public class WaitForSecondsRealtime : IEnumerator
    {
        private double waitUntil = -1d;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public bool keepWaiting
        {
            get
            {
                if (waitUntil < 0d)
                {
                    waitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                }
                if (Time.realtimeSinceStartupAsDouble < waitUntil)
                {
                    return true;
                }
                waitUntil = -1d;
                return false;
            }
        }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
            waitUntil = -1d;
        }
    }

    /// The coroutine scheduler. A coroutine is a stack of enumerators (a yielded IEnumerator is
    /// pushed and stepped in place); the value its top yields says when it runs next.
    internal static class Coroutines
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            EndOfFrame,
            OtherCoroutine,
        }

        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (owner.isDestroyed || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!", owner);
                return null;
            }
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutine.stack.Push(routine);
            owner.coroutines.Add(coroutine);
            running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine coroutine)
        {
            if (coroutine != null && coroutine.owner == owner)
            {
                Finish(coroutine);
            }
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine coroutine in owner.coroutines.ToArray())
            {
                if (coroutine.routine == routine)
                {
                    Finish(coroutine);
                }
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in owner.coroutines.ToArray())
            {
                Finish(coroutine);
            }
        }

        private static void Finish(Coroutine coroutine)
        {
            coroutine.finished = true;
            coroutine.stack.Clear();
            coroutine.owner.coroutines.Remove(coroutine);
        }

        /// Runs after Update: resumes the coroutines waiting for a new frame, for time or for
        /// another coroutine.
        internal static void RunAfterUpdate()
        {
            running.RemoveAll(c => c.finished);
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (coroutine.finished)
                {
                    continue;
                }
                bool ready;
                switch (coroutine.wait)
                {
                    case Wait.NextFrame:
                        ready = Time.frameCount >= coroutine.resumeFrame;
                        break;
                    case Wait.Seconds:
                        ready = Time.frameCount >= coroutine.resumeFrame && Time.timeAsDouble >= coroutine.resumeTime;
                        break;
                    case Wait.OtherCoroutine:
                        ready = coroutine.awaited.finished;
                        break;
                    default:
                        ready = false;
                        break;
                }
                if (ready)
                {
                    Step(coroutine);
                }
            }
        }

        /// Runs after LateUpdate: resumes the coroutines that yielded WaitForEndOfFrame before.
        internal static void RunEndOfFrame()
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (!coroutine.finished && coroutine.wait == Wait.EndOfFrame)
                {
                    Step(coroutine);
                }
            }
        }

        internal static void Clear()
        {
            running.Clear();
        }

        // Advances the coroutine until it yields something to wait for, or ends.
        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.finished)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, coroutine.owner);
                    Finish(coroutine);
                    return;
                }
                if (coroutine.finished)
                {
                    // Stopped from inside its own step.
                    return;
                }
                if (!moved)
                {
                    coroutine.stack.Pop();
                    if (coroutine.stack.Count == 0)
                    {
                        Finish(coroutine);
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                coroutine.resumeFrame = Time.frameCount + 1;
                if (yielded is WaitForSeconds seconds)
                {
                    coroutine.wait = Wait.Seconds;
                    coroutine.resumeTime = Time.timeAsDouble + seconds.seconds;
                }
                else if (yielded is WaitForEndOfFrame)
                {
                    coroutine.wait = Wait.EndOfFrame;
                }
                else if (yielded is Coroutine other && !other.finished)
                {
                    coroutine.wait = Wait.OtherCoroutine;
                    coroutine.awaited = other;
                }
                else
                {
                    // Any other value waits one frame, even a value Unity waits on longer, such as
                    // an AsyncOperation.
                    coroutine.wait = Wait.NextFrame;
                }
                return;
            }
        }
    }
}

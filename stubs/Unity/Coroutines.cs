// Stand-in for the Unity engine: coroutines and the things a coroutine can yield.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal float deadline;
        internal bool done;
    }

    /// <summary>Resumes after the given seconds of game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Resumes after the given seconds of the clock (realtimeSinceStartup).</summary>
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public virtual bool isDone { get { return done; } }

        // Raised by the frame loop once the operation is done.
        public event Action<AsyncOperation> completed
        {
            add { handlers += value; EngineHost.watch(this); }
            remove { handlers -= value; }
        }
        Action<AsyncOperation> handlers;
        internal void raise() { Action<AsyncOperation> h = handlers; handlers = null; if (h != null) h(this); }
    }
}

// Stand-in for Unity's coroutines: Coroutine, yield instructions, and their stepping each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done;
        internal int _resumeFrame;
        internal float _resumeTime;
        internal bool _endOfFrame;
        internal Coroutine _waitFor;
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> _running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { _owner = owner };
            c._stack.Push(routine);
            Step(c);
            if (!c._done)
            {
                _running.Add(c);
            }
            return c;
        }

        internal static void Clear()
        {
            _running.ForEach(c => c._done = true);
            _running.Clear();
        }

        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine c in _running.ToList())
            {
                if (c._owner == null || !c._owner.gameObject.activeInHierarchy)
                {
                    c._done = true;
                }
                if (c._done || c._endOfFrame != endOfFrame || Time.frameCount < c._resumeFrame
                    || Time.time < c._resumeTime || (c._waitFor != null && !c._waitFor._done))
                {
                    continue;
                }
                Step(c);
            }
            _running.RemoveAll(c => c._done);
        }

        private static void Step(Coroutine c)
        {
            c._endOfFrame = false;
            c._waitFor = null;
            c._resumeFrame = Time.frameCount + 1;
            c._resumeTime = 0f;
            while (c._stack.Count > 0)
            {
                IEnumerator top = c._stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (!more)
                {
                    c._stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        c._stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        // Time.time here is the plain sum of frame deltas, with no time scale, so
                        // the wait lasts that much frame time. Unity's WaitForSeconds follows
                        // Time.timeScale.
                        c._resumeTime = Time.time + w._seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c._endOfFrame = true;
                        c._resumeFrame = Time.frameCount;
                        return;
                    case Coroutine other:
                        c._waitFor = other;
                        return;
                    default:
                        return;
                }
            }
            c._done = true;
        }
    }
}

// Stand-in for Unity's CoreModule coroutine types (Coroutine, YieldInstruction, WaitForSeconds …) and
// AsyncOperation. A Coroutine walks its IEnumerator (and nested ones) once per host frame, waiting on what
// it yields: null = next frame, WaitForSeconds = game time, AsyncOperation = until done, a Coroutine = until it ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waiting;
        float _until;
        internal bool done;
        internal int startFrame;

        internal Coroutine(IEnumerator routine)
        {
            _stack.Push(routine);
            startFrame = Time.frameCount;
        }

        bool Ready()
        {
            switch (_waiting)
            {
                case WaitForSeconds _: return Time.time >= _until;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Step()
        {
            if (done || !Ready()) return;
            _waiting = null;
            while (_stack.Count > 0)
            {
                var e = _stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); break; }
                if (!more) { _stack.Pop(); continue; }
                if (e.Current is IEnumerator inner) { _stack.Push(inner); continue; }
                _waiting = e.Current;
                if (_waiting is WaitForSeconds w) _until = Time.time + w.seconds;
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // An operation that finishes later; `completed` fires on the main thread (from UnityHost.Frame) once done.
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> _completed;
        volatile bool _done;

        public bool isDone => _done;

        public event Action<AsyncOperation> completed
        {
            add { if (_done) value?.Invoke(this); else _completed += value; }
            remove { _completed -= value; }
        }

        // Called by the stand-in when the work is over; the callbacks run on the main thread.
        internal void Finish()
        {
            UnityHost.RunOnMain(() =>
            {
                _done = true;
                var callbacks = _completed;
                _completed = null;
                callbacks?.Invoke(this);
            });
        }
    }
}

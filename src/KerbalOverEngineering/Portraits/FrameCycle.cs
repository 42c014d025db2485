/*
 * Wraps an enumerator so each step first checks that its owner is alive and visible. Hidden owners
 * wait a frame without advancing, and some waits are swapped for a single frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace KerbalOverEngineering.Portraits
{
    internal static class FrameCycle
    {
        internal static IEnumerator Run(IEnumerator original, Func<bool> alive, Func<bool> visible, Func<object, bool> timedWait)
        {
            try
            {
                while (true)
                {
                    if (!alive()) break;
                    if (!visible()) { yield return null; continue; }
                    if (!original.MoveNext()) break;
                    object wait = original.Current;
                    // Null resumes on the next frame, so an accepted timed wait is cut to one
                    // frame.
                    yield return timedWait(wait) ? null : wait;
                }
            }
            finally
            {
                IDisposable disposable = original as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }
    }
}

/*
 * Exposes the coroutine functions to scripts as a global module: creating threads that hold a
 * function, resuming them with arguments, yielding, querying status and closing them. Create and
 * Wrap both move a function onto a new thread. Resume and the closure built by Wrap share
 * ResumeCoroutine, which moves arguments onto the coroutine, resumes it, and moves results or an
 * error message back. Resume reports failure as false plus a message, while the wrap closure
 * raises the message as an error. GetCoStatus turns engine status and stack state into the four
 * states that Status and Close use.
 */
using System.Collections.Generic;
using YScript.Locales;
using YScript.Modules;
using YScript.Runtime;

namespace YScript.Libraries
{
    [Module("coroutine", IsGlobal = true)]
    public class CoroutineLibrary : BaseScriptModule
    {
        protected enum CoStatus
        {
            Running,
            Dead,
            Yield,
            Normal
        }
        /// <summary>
        /// Maps each state to the string that status returns and that Close puts in its error;
        /// Yield is shown as "suspended".
        /// </summary>
        protected readonly Dictionary<CoStatus, string> StatusName = new()
        {
            {CoStatus.Running, "running"},
            {CoStatus.Dead, "dead"},
            {CoStatus.Yield, "suspended"},
            {CoStatus.Normal, "normal"}
        };
        /// <summary>
        /// A coroutine is running when it is the calling thread itself, or a ThreadProxy whose
        /// Target is the caller. Otherwise any status besides Ok and Yield means it stopped on an
        /// error and is dead.
        /// </summary>
        private static CoStatus GetCoStatus(IScript script, IScript co)
        {
            if (script == co || (co as ThreadProxy)?.Target == script) return CoStatus.Running;

            switch (co.Status)
            {
                case ScriptStatus.Ok:
                    // A thread with Ok status but an active call frame is one that has resumed
                    // another coroutine, so it is reported as normal here.
                    if (co.GetDebugCall(0, DebugInfosKind.None) != null)
                    {
                        return CoStatus.Normal;
                    }

                    // With no active frame, an empty stack means the body has finished. Values
                    // left on it mean it has not started yet: after Create the function sits
                    // there, so Top is 1 and the coroutine reads as suspended.
                    if (co.Top() == 0)
                    {
                        return CoStatus.Dead;
                    }

                    return CoStatus.Yield;

                case ScriptStatus.Yield:
                    return CoStatus.Yield;

                default:
                    return CoStatus.Dead;
            }
        }

        [Function("create")]
        public int Create(IScript script)
        {
            // The first argument is checked before any thread is allocated.
            script.CheckType(1, "function", ScriptValueType.ExternalFunction, ScriptValueType.ScriptFunction);
            var co = script.NewThread();
            // A copy of the function is moved, so the new thread pushed by NewThread ends up on
            // top and is the single result.
            script.PushStack(1);
            script.XMove(co, 1);
            return 1;
        }
        private static IScript GetCoroutine(IScript script)
        {
            var co = script.ToThread(1);
            // ToThread gives null for a non-thread value, and ArgExpected then raises an argument
            // error naming "thread".
            script.ArgExpected(co != null, 1, "thread");
            return co;
        }
        [Function("isyieldable")]
        public int IsYieldable(IScript script) // coroutine.isyieldable ([co])
        {
            // With no argument the caller's own thread is tested.
            var co = script.IsNone(1) ? script : GetCoroutine(script);
            script.PushBool(co.IsYieldable());
            return 1;
        }
        [Function("status")]
        public int Status(IScript script) // coroutine.status (co)
        {
            var co = GetCoroutine(script);
            script.PushString(StatusName[GetCoStatus(script, co)]);
            return 1;
        }
        [Function("running")]
        public int Running(IScript script) // coroutine.running ()
        {
            // PushThread pushes the running thread and reports whether it is the main one; both
            // values are returned.
            var ismain = script.PushThread();
            script.PushBool(ismain);
            return 2;
        }
        private static int ResumeCoroutine(IScript script, IScript co, int narg)
        {
            // The target needs room for narg arguments. On failure -1 is returned with a message
            // pushed on the caller, which Resume and WrapIterator expect.
            if (!co.CheckStack(narg))
            {
                script.PushString(SRCoLib.Err_ToManyArgumentsToResume);
                return -1;
            }
            // The status before resuming is kept so the error branch can tell a failure inside the
            // coroutine from a refused resume.
            var before = co.Status;
            script.XMove(co, narg);
            var status = co.Resume(narg, out int nres);
            if (status == ScriptStatus.Ok || status == ScriptStatus.Yield)
            {
                // One extra slot is needed for the true that Resume inserts. On failure the
                // results are popped from the coroutine rather than left there.
                if (!script.CheckStack(nres + 1))
                {
                    co.Pop(nres);
                    script.PushString(SRCoLib.Err_ToManyResultsToResume);
                    return -1;
                }
                co.XMove(script, nres);
                return nres;
            }
            else
            {
                // An error of the coroutine's own is copied so that a copy stays on the dead
                // coroutine while the other copy moves to the caller. A refused resume leaves the
                // status as it was, and its message is moved, leaving the coroutine as it was.
                if (co.Status != before)
                    co.PushStack(-1);
                co.XMove(script, 1);
                return -1;
            }
        }
        [Function("resume")]
        public int Resume(IScript script) // coroutine.resume (co [, val1, ···])
        {
            var co = GetCoroutine(script);
            // Everything after the coroutine is an argument: resume(co, a, b) gives Top 3 and narg
            // 2, and XMove takes those top values.
            var r = ResumeCoroutine(script, co, script.Top() - 1);
            if (r < 0)
            {
                script.PushBool(false);
                // Puts false below the message, giving false, msg.
                script.Insert(-2);
                return 2;
            }
            else
            {
                script.PushBool(true);
                // For r = 2 the stack ends v1, v2, true; Insert(-3) makes it true, v1, v2 and 3
                // values are returned.
                script.Insert(-(r + 1));
                return r + 1;
            }
        }
        [Function("yield")]
        public int Yield(IScript script) // coroutine.yield (···)
        {
            // All arguments become the yielded values.
            return script.Yield(script.Top());
        }
        /// <summary>
        /// Upvalue 1 holds the thread. It is copied to the top to read and popped again, so the
        /// whole stack is arguments. A failure raises the message left on top instead of returning
        /// false.
        /// </summary>
        private static int WrapIterator(IScript script)
        {
            script.PushStack(script.UpValIndex(1));
            var co = script.ToThread(-1);
            script.Pop(1);
            var r = ResumeCoroutine(script, co, script.Top());
            return r < 0 ? script.Error() : r;
        }
        [Function("wrap")]
        public int Wrap(IScript script) // coroutine.wrap (f)
        {
            script.CheckType(1, "function", ScriptValueType.ExternalFunction, ScriptValueType.ScriptFunction);
            var co = script.NewThread();
            script.PushStack(1);
            script.XMove(co, 1);
            // The closure takes the new thread as its single upvalue, which WrapIterator reads
            // back.
            script.PushClosure(WrapIterator, 1);
            return 1;
        }
        [Function("close")]
        public int Close(IScript script) // coroutine.close (co)
        {
            var co = GetCoroutine(script);
            var costatus = GetCoStatus(script, co);
            // Only suspended or dead coroutines may be closed; running or normal ones raise an
            // error naming their state.
            switch (costatus)
            {
                case CoStatus.Yield:
                case CoStatus.Dead:
                    // An Ok result gives true alone; otherwise false is followed by the error
                    // value moved from the coroutine.
                    var st = co.CloseThread();
                    if (st == ScriptStatus.Ok)
                    {
                        script.PushBool(true);
                        return 1;
                    }
                    else
                    {
                        script.PushBool(false);
                        co.XMove(script, 1);
                        return 2;
                    }
                default:
                    return script.Error(SRCoLib.Err_CantCloseCoroutine, StatusName[costatus]);
            }
        }
    }
}

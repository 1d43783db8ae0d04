// Stand-in for XNA 4.0's Microsoft.Xna.Framework.GamerServices.Guide (the system overlay, trial
// mode) and GamerServicesDispatcher (which completes the gamer services' asynchronous calls).
// The title always runs as the trial: IsTrialMode answers true and only the test project
// (assembly "Tests") may set it. There is no overlay: the Show* calls change nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;

[assembly: InternalsVisibleTo("Tests")]

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        static volatile bool isTrialMode = true;

        /// <summary>True: the title is the unpaid trial. Only a test may set it.</summary>
        public static bool IsTrialMode
        {
            get { return isTrialMode; }
            internal set { isTrialMode = value; }
        }

        /// <summary>The overlay is never open.</summary>
        public static bool IsVisible { get { return false; } }

        public static void ShowSignIn(int paneCount, bool onlineOnly) { }

        public static void ShowMarketplace(PlayerIndex player) { }

        public static void ShowGameInvite(PlayerIndex player, IEnumerable<Gamer> recipients) { }
    }

    /// <summary>
    /// Runs the completions of the gamer services' Begin* calls. Call Update once per frame on the
    /// main thread; a call begun during one frame completes, and calls its callback, on the next.
    /// </summary>
    public static class GamerServicesDispatcher
    {
        sealed class Operation : IAsyncResult
        {
            internal Func<object> Work;
            internal AsyncCallback Callback;
            internal int DueUpdate;
            internal object Result;
            internal Exception Error;
            volatile bool completed;
            ManualResetEvent wait;

            public object AsyncState { get; internal set; }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return completed; } }
            public WaitHandle AsyncWaitHandle
            {
                get { lock (this) return wait ?? (wait = new ManualResetEvent(completed)); }
            }

            internal void Complete()
            {
                try { Result = Work(); }
                catch (Exception e) { Error = e; }
                lock (this) { completed = true; wait?.Set(); }
                Callback?.Invoke(this);
            }
        }

        static readonly List<Operation> pending = new List<Operation>();
        static int updates;

        internal static IAsyncResult Post(Func<object> work, AsyncCallback callback, object asyncState)
        {
            var op = new Operation { Work = work, Callback = callback, AsyncState = asyncState };
            lock (pending)
            {
                op.DueUpdate = updates + 2;
                pending.Add(op);
            }
            return op;
        }

        internal static object End(IAsyncResult result)
        {
            var op = result as Operation;
            if (op == null) throw new ArgumentException("Not a gamer services operation.", "result");
            // Ending before the due frame completes the call now rather than waiting for an
            // Update that the waiting thread may itself be blocking.
            bool runNow;
            lock (pending) runNow = pending.Remove(op);
            if (runNow) op.Complete();
            else if (!op.IsCompleted) op.AsyncWaitHandle.WaitOne();
            if (op.Error != null) throw op.Error;
            return op.Result;
        }

        public static void Update()
        {
            List<Operation> due = new List<Operation>();
            lock (pending)
            {
                updates++;
                pending.RemoveAll(op => { if (op.DueUpdate > updates) return false; due.Add(op); return true; });
            }
            foreach (Operation op in due) op.Complete();
        }
    }
}

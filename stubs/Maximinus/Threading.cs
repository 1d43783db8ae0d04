// Stand-in for the engine's worker threads (Maximinus.Threading.ManagedThread / ThreadTask), for
// the console-only Thread.SetProcessorAffinity the game calls, and the main-thread waits that keep
// MonoGame's graphics calls from worker threads from deadlocking (MainThread).
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Maximinus.Threading
{
    public class ThreadTask
    {
        public readonly Action Work;

        public ThreadTask(Action work)
        {
            Work = work;
        }
    }

    /// <summary>
    /// One background thread running its queued tasks in order. A task may never return; the
    /// thread keeps accepting tasks otherwise. The number is the console's hardware thread,
    /// only used for the thread's name here.
    /// </summary>
    public class ManagedThread
    {
        private readonly BlockingCollection<ThreadTask> tasks = new BlockingCollection<ThreadTask>();

        public ManagedThread(int hardwareThread)
        {
            new Thread(Loop) { IsBackground = true, Name = "ManagedThread " + hardwareThread }.Start();
        }

        public void AddTask(ThreadTask task)
        {
            tasks.Add(task);
        }

        private void Loop()
        {
            foreach (ThreadTask task in tasks.GetConsumingEnumerable())
            {
                try { task.Work(); }
                catch (Exception e) { Utils.BreakDebugger(e); }
            }
        }
    }

    /// <summary>
    /// For the main thread's waits on workers. MonoGame runs every graphics call on the main
    /// thread: a worker that makes one waits until the main thread runs it, which the main thread
    /// does between frames. A main-thread wait on a worker that sits in such a call would never
    /// end, so these waits run the queued graphics calls while they wait.
    /// </summary>
    public static class MainThread
    {
        private static readonly Action runQueuedGraphicsWork = (Action)Delegate.CreateDelegate(typeof(Action),
            typeof(Microsoft.Xna.Framework.Game).Assembly.GetType("Microsoft.Xna.Framework.Threading")
                .GetMethod("Run", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));

        /// <summary>Runs the graphics calls the worker threads are waiting for.</summary>
        public static void RunQueuedGraphicsWork()
        {
            runQueuedGraphicsWork();
        }

        /// <summary>Monitor.Enter for the main thread, running queued graphics calls while it waits.</summary>
        public static void Enter(object lockObject)
        {
            while (!Monitor.TryEnter(lockObject, 1)) runQueuedGraphicsWork();
        }
    }

    public static class ThreadExtensions
    {
        /// <summary>Console-only hardware thread pinning; the desktop scheduler places threads itself.</summary>
        public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads)
        {
        }
    }
}

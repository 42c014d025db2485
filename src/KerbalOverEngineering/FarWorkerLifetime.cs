/*
 * Finds a voxelization thread pool by reflection at startup. Whenever a scene load is requested
 * while in flight, it waits for the new scene to be ready, then tries for up to two seconds to
 * hand one task to every pool worker at a moment when the pool looks idle. Each task records its
 * thread and briefly waits for the others, so a sweep counts as complete only when every worker
 * ran one. A generation counter, bumped on each request, stops older coroutines. Results
 * accumulate in static counters and worst-case timings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class FarWorkerLifetime : MonoBehaviour
{
    /// <summary>
    /// Reflection handles set in Awake. They are used only after every check below passed, since
    /// only then is ChangingScene subscribed.
    /// </summary>
    FieldInfo poolInstance;
    FieldInfo threads;
    FieldInfo queuedWork;
    FieldInfo mainThreadWork;
    MethodInfo enqueue;
    /// <summary>
    /// Bumped on every load request. A coroutine holding an older value quits at its next check.
    /// </summary>
    int sceneGeneration;
    bool subscribed;

    /// <summary>
    /// Process-wide results: sweeps where all workers ran a task, sweeps that reached fewer
    /// distinct threads, and the largest enqueue and worker times in milliseconds.
    /// </summary>
    public static int CompletedSweeps { get; private set; }
    public static int IncompleteSweeps { get; private set; }
    public static double WorstEnqueueMs { get; private set; }
    public static double WorstWorkerMs { get; private set; }

    void Awake()
    {
        Type type = AccessTools.TypeByName("FerramAerospaceResearch.FARThreading.VoxelizationThreadpool");
        if (type is null)
            return;
        poolInstance = AccessTools.Field(type, "Instance");
        threads = AccessTools.Field(type, "_threads");
        queuedWork = AccessTools.Field(type, "queuedVoxelizations");
        mainThreadWork = AccessTools.Field(type, "queuedMainThreadTasks");
        enqueue = AccessTools.Method(type, "QueueVoxelization", new[] { typeof(Action) });

        // Any missing member or unexpected shape returns before subscribing, so the pool is never
        // touched.
        if (poolInstance is null
              || !poolInstance.IsStatic
              || poolInstance.FieldType != type
              || threads is null
              || threads.FieldType != typeof(Thread[])
              || queuedWork is null
              || queuedWork.FieldType != typeof(Queue<Action>)
              || mainThreadWork is null
              || !typeof(ICollection).IsAssignableFrom(mainThreadWork.FieldType)
              || enqueue is null
              || enqueue.IsStatic
              || enqueue.ReturnType != typeof(void))
            return;

        // Survives scene loads so its subscription and the coroutines it runs outlive the loads
        // they watch.
        DontDestroyOnLoad(gameObject);
        GameEvents.onGameSceneLoadRequested.Add(ChangingScene);
        subscribed = true;
    }

    void OnDestroy()
    {
        if (subscribed)
            GameEvents.onGameSceneLoadRequested.Remove(ChangingScene);
    }

    void ChangingScene(GameScenes scene)
    {
        // Bumped before the flight check, so a request from any scene also cancels a pending
        // coroutine.
        int generation = ++sceneGeneration;
        if (!HighLogic.LoadedSceneIsFlight)
            return;
        Vessel v = FlightGlobals.ActiveVessel;
        // Zero stands for no vessel. SceneReady then needs a different instance ID, so a reloaded
        // flight counts only once a new vessel object is active.
        int flightBefore = v == null ? 0 : v.GetInstanceID();
        StartCoroutine(AfterSceneLoad(scene, flightBefore, generation));
    }

    static bool SceneReady(GameScenes scene, int previousFlight)
    {
        if (HighLogic.LoadedScene != scene)
            return false;
        if (scene != GameScenes.FLIGHT)
            return true;
        Vessel v = FlightGlobals.ActiveVessel;
        return FlightGlobals.ready && v != null && v.GetInstanceID() != previousFlight;
    }

    /// <summary>
    /// Returns null, so the caller retries next frame, whenever the pool or main-thread queue is
    /// locked or non-empty or any worker is not waiting. Otherwise it queues one Visit per worker.
    /// </summary>
    CleanWork TryQueue(object pool, Thread[] workers, ICollection work, ICollection mainWork)
    {
        if (!Monitor.TryEnter(pool))
            return null;
        long t0 = Stopwatch.GetTimestamp();
        try
        {
            if (work.Count != 0)
                return null;
            if (!Monitor.TryEnter(mainWork))
                return null;
            try
            {
                if (mainWork.Count != 0)
                    return null;
                // A worker outside WaitSleepJoin is treated as busy.
                foreach (Thread t in workers)
                    if ((t.ThreadState & System.Threading.ThreadState.WaitSleepJoin) == 0)
                        return null;

                CleanWork sweep = new CleanWork(workers.Length);
                object[] call = { new Action(sweep.Visit) };
                // Monitor locks are reentrant, so enqueuing while holding the pool's lock works
                // even if the enqueue call locks the pool too.
                for (int i = 0; i < workers.Length; i++)
                    enqueue.Invoke(pool, call);
                // Timestamp ticks become milliseconds: 25,000 ticks at a frequency of 10,000,000
                // give 2.5 ms.
                WorstEnqueueMs = Math.Max(WorstEnqueueMs,
                    (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
                return sweep;
            }
            finally
            {
                Monitor.Exit(mainWork);
            }
        }
        finally
        {
            Monitor.Exit(pool);
        }
    }

    /// <summary>
    /// A one-shot barrier shared by the queued visits. Completed counts finished visits, and
    /// Visited counts distinct threads that ran one.
    /// </summary>
    sealed class CleanWork : IDisposable
    {
        readonly int workers;
        readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);
        readonly HashSet<int> visited = new HashSet<int>();
        readonly long started = Stopwatch.GetTimestamp();
        long ended;
        int completed;

        internal CleanWork(int workers) { this.workers = workers; }

        internal int Completed { get { return Volatile.Read(ref completed); } }
        internal int Visited { get { lock (visited) return visited.Count; } }
        /// <summary>
        /// Covers the time from construction to the last finished visit. For example, 30,000 ticks
        /// at 10,000,000 per second give 3 ms.
        /// </summary>
        internal double Milliseconds { get { return (Interlocked.Read(ref ended) - started) * 1000.0 / Stopwatch.Frequency; } }

        internal void Visit()
        {
            lock (visited)
            {
                visited.Add(Thread.CurrentThread.ManagedThreadId);
                if (visited.Count == workers)
                    ready.Set();
            }

            // If not every worker arrives within 15 ms, the first waiter releases the rest. With 4
            // workers where one thread runs two items, only 3 IDs are seen; after the timeout,
            // later visits pass at once.
            if (!ready.Wait(15))
                ready.Set();
            Interlocked.Exchange(ref ended, Stopwatch.GetTimestamp());
            Interlocked.Increment(ref completed);
        }

        public void Dispose() { ready.Dispose(); }
    }

    IEnumerator AfterSceneLoad(GameScenes scene, int previousFlight, int generation)
    {
        // Gives up if the scene is not ready within 60 real seconds.
        float deadline = Time.realtimeSinceStartup + 60f;
        do
        {
            yield return null;
            if (generation != sceneGeneration || Time.realtimeSinceStartup >= deadline)
                yield break;
        }
        while (!SceneReady(scene, previousFlight));

        object pool = poolInstance.GetValue(null);
        Thread[] workers = (Thread[])threads.GetValue(pool);
        if (workers.Length == 0)
            yield break;
        ICollection work = (ICollection)queuedWork.GetValue(pool);
        ICollection mainWork = (ICollection)mainThreadWork.GetValue(pool);

        float sweepDeadline = Time.realtimeSinceStartup + 2f;
        do
        {
            yield return null;
            if (generation != sceneGeneration)
                yield break;

            CleanWork sweep = TryQueue(pool, workers, work, mainWork);
            if (sweep == null)
                continue;

            // Waits frame by frame until every queued visit has finished, abandoning on a newer
            // request or when the two seconds run out.
            while (sweep.Completed < workers.Length)
            {
                if (generation != sceneGeneration || Time.realtimeSinceStartup >= sweepDeadline)
                    yield break;
                yield return null;
            }

            // A sweep counts only when each visit ran on a distinct thread. Otherwise it is
            // counted as incomplete and retried while time remains.
            if (sweep.Visited == workers.Length)
            {
                CompletedSweeps++;
                WorstWorkerMs = Math.Max(WorstWorkerMs, sweep.Milliseconds);
                sweep.Dispose();
                yield break;
            }

            IncompleteSweeps++;
            sweep.Dispose();
        }
        while (Time.realtimeSinceStartup < sweepDeadline);
    }
}

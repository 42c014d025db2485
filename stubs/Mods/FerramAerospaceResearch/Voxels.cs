// Stand-in for FAR's voxel machinery: VehicleVoxel.VoxelSetup fills a pool of cleared chunks up
// to its quota at start (FAR runs it at the main menu); chunks are rented from the pool or made
// when it is empty. The voxelization thread pool runs queued work on its worker threads, which
// wait on the pool's monitor while idle.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace FerramAerospaceResearch.FARPartGeometry
{
    public partial class VoxelChunk
    {
        public readonly byte[] voxels = new byte[8 * 8 * 8];
        public VoxelChunk() { VehicleVoxel.chunksAllocated++; }
        public void Clear() { Array.Clear(voxels, 0, voxels.Length); }
    }

    public partial class VehicleVoxel
    {
        private static int MAX_CHUNKS_IN_QUEUE = 4096;
        private static readonly Stack<VoxelChunk> clearedChunks = new Stack<VoxelChunk>();
        public static int chunksAllocated;

        public static void VoxelSetup()
        {
            lock (clearedChunks)
                for (int i = 0; i < MAX_CHUNKS_IN_QUEUE; i++) clearedChunks.Push(new VoxelChunk());
        }

        public static int PooledChunks { get { lock (clearedChunks) return clearedChunks.Count; } }

        public static VoxelChunk RentChunk()
        {
            lock (clearedChunks) if (clearedChunks.Count > 0) return clearedChunks.Pop();
            return new VoxelChunk();
        }

        public static void ReturnChunk(VoxelChunk chunk)
        {
            chunk.Clear();
            lock (clearedChunks) clearedChunks.Push(chunk);
        }
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public partial class FARVoxelStartup : MonoBehaviour
    {
        private void Start() { VehicleVoxel.VoxelSetup(); }
    }
}

namespace FerramAerospaceResearch.FARThreading
{
    public partial class VoxelizationThreadpool
    {
        public static VoxelizationThreadpool Instance = new VoxelizationThreadpool();
        private readonly Thread[] _threads;
        private readonly Queue<Action> queuedVoxelizations = new Queue<Action>();
        /// <summary>
        /// No method in this stub fills or drains this queue, while FAR's pool lets voxelization
        /// work hand actions back to the Unity main thread through it.
        /// </summary>
        private readonly Queue<Action> queuedMainThreadTasks = new Queue<Action>();

        private VoxelizationThreadpool()
        {
            _threads = new Thread[Math.Min(4, Environment.ProcessorCount)];
            for (int i = 0; i < _threads.Length; i++) {
                _threads[i] = new Thread(ExecuteQueuedVoxelization) { IsBackground = true, Name = "FAR voxelization " + i };
                _threads[i].Start();
            }
        }

        public void QueueVoxelization(Action voxelAction)
        {
            lock (this) {
                queuedVoxelizations.Enqueue(voxelAction);
                Monitor.Pulse(this);
            }
        }

        private void ExecuteQueuedVoxelization()
        {
            while (true) {
                Action task;
                lock (this) {
                    while (queuedVoxelizations.Count == 0) Monitor.Wait(this);
                    task = queuedVoxelizations.Dequeue();
                }
                try { task(); } catch (Exception error) { Debug.LogException(error); }
            }
        }
    }
}

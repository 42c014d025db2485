using System;

namespace PqsNoiseFix
{
    /// <summary>
    /// Limits of the loading-time noise preparation: points collected per batch, bytes of memory
    /// for prepared values (half of it for the values), and worker threads.
    /// </summary>
    internal sealed class LoadingResources
    {
        public static readonly LoadingResources Current = new LoadingResources();
        public readonly int NoiseCoordinateLimit = 1 << 20;
        public readonly long NoiseBudget = 256L << 20;
        public readonly int Workers = Math.Max(1, Environment.ProcessorCount - 1);
    }
}

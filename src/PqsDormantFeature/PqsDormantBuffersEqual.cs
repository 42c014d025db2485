using System;
using System.Runtime.InteropServices;
using UnityEngine;

public sealed partial class PqsDormantBuffers
{
    /// <summary>
    /// Bitwise equality of two vertex arrays of the same length, so a tile is deferred only when
    /// Restore would hand back exactly what it held.
    /// </summary>
    private static bool Equal(Vector3[] left, Vector3[] right)
    {
        if (left == null || right == null || left.Length != right.Length) return false;
        return MemoryMarshal.AsBytes(left.AsSpan()).SequenceEqual(MemoryMarshal.AsBytes(right.AsSpan()));
    }
}

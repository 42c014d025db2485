using System;
using System.Runtime.InteropServices;

namespace PlanetRingMemory
{
    /// <summary>
    /// The native tiles library (RALNOTRA.SharedTextureTiles.dll.bin) behind CloudTileMemory and
    /// IdenticalDatabaseTextures: each request is a native job on a D3D11 texture, polled with Status
    /// (below 0 failed, 1, 3, 5 or 6 wants another Submit, 2 done) and freed with Release. Loading
    /// throws when the library is missing, which the callers treat as unavailable.
    /// </summary>
    internal sealed unsafe class NativeTiles
    {
        readonly delegate* unmanaged[Cdecl]<IntPtr, char*, char*, IntPtr> request;
        readonly delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr> alias;
        readonly delegate* unmanaged[Cdecl]<IntPtr, int, void> submit;
        readonly delegate* unmanaged[Cdecl]<IntPtr, int*, int*, int*, IntPtr*, int> status;
        readonly delegate* unmanaged[Cdecl]<IntPtr, void> release;

        internal NativeTiles(string dll)
        {
            IntPtr library = NativeLibrary.Load(dll);
            request = (delegate* unmanaged[Cdecl]<IntPtr, char*, char*, IntPtr>)NativeLibrary.GetExport(library, "RequestTiles");
            alias = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr>)NativeLibrary.GetExport(library, "AliasTiles");
            submit = (delegate* unmanaged[Cdecl]<IntPtr, int, void>)NativeLibrary.GetExport(library, "SubmitTiles");
            status = (delegate* unmanaged[Cdecl]<IntPtr, int*, int*, int*, IntPtr*, int>)NativeLibrary.GetExport(library, "TilesStatus");
            release = (delegate* unmanaged[Cdecl]<IntPtr, void>)NativeLibrary.GetExport(library, "ReleaseTiles");
        }

        /// <summary>Starts retiling a texture from a tile map (empty: none), writing the map it builds.</summary>
        internal IntPtr Request(IntPtr texture, string map, string generated)
        {
            fixed (char* source = map) fixed (char* target = generated) return request(texture, source, target);
        }

        /// <summary>Starts sharing the target texture's memory with an identical source texture.</summary>
        internal IntPtr Alias(IntPtr target, IntPtr source) => alias(target, source);

        internal void Submit(IntPtr job, int pass) => submit(job, pass);

        internal int Status(IntPtr job, out int first, out int second, out int third, out IntPtr result)
        {
            int a, b, c; IntPtr texture;
            int state = status(job, &a, &b, &c, &texture);
            first = a; second = b; third = c; result = texture;
            return state;
        }

        internal void Release(IntPtr job) => release(job);
    }
}

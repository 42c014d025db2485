/*
 * Evaluates the surface drag curve for a face by linearly interpolating between tail, surface and
 * tip values read from an ISource, then scaling by a multiplier. Cache reads each source value at
 * most once per instance and keeps it for later faces.
 */
using UnityEngine;

internal static class DragSurfaceMath
{
    internal enum Curve { Tail, Surface, Tip, Multiplier }

    internal interface ISource
    {
        float Evaluate(Curve curve);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static float Interpolate(float a, float b, float t, float multiplier)
    {
        // Mathf.Lerp clamps t to [0, 1].
        return Mathf.Lerp(a, b, t) * multiplier;
    }

    internal struct Cache
    {
        /// <summary>
        /// Bit 1 marks tail as loaded and bit 2 marks tip; surface and multiplier are loaded
        /// together with whichever of those comes first.
        /// </summary>
        private int valid;
        private float tail, surface, tip, multiplier;

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal float Evaluate<T>(T source, float dot) where T : struct, ISource
        {
            // A dot at or below 0.5 blends tail toward surface, and a dot above blends surface
            // toward tip; for example, 0.8 gives t = 0.6 between surface and tip.
            if(dot <= 0.5f) {
                if((valid & 1) == 0) ReadTail(source);
                return Interpolate(tail, surface, dot * 2, multiplier);
            }
            if((valid & 2) == 0) ReadTip(source);
            return Interpolate(surface, tip, (dot - 0.5f) * 2, multiplier);
        }

        private void ReadTail<T>(T source) where T : struct, ISource
        {
            tail = source.Evaluate(Curve.Tail);
            if(valid == 0) {
                surface = source.Evaluate(Curve.Surface);
                multiplier = source.Evaluate(Curve.Multiplier);
            }
            valid |= 1;
        }

        private void ReadTip<T>(T source) where T : struct, ISource
        {
            if(valid == 0) surface = source.Evaluate(Curve.Surface);
            tip = source.Evaluate(Curve.Tip);
            if(valid == 0) multiplier = source.Evaluate(Curve.Multiplier);
            valid |= 2;
        }
    }
}

using UnityEngine;

namespace Quamevik.Menu
{
    internal static partial class ScattererMotionKernel
    {
        /// <summary>
        /// Translation first, as in TranslationFirst; then matrices with identical bits are
        /// unchanged without testing each element, and the rest fall back to the element tests.
        /// </summary>
        internal static unsafe bool TranslationAndBitsByReference(ref Matrix4x4 a, ref Matrix4x4 b)
        {
            if (Differs(a.m03, b.m03) || Differs(a.m13, b.m13) || Differs(a.m23, b.m23))
                return true;
            fixed (Matrix4x4* left = &a, right = &b) {
                ulong* x = (ulong*)left, y = (ulong*)right;
                bool same = true;
                for (int i = 0; i < sizeof(Matrix4x4) / sizeof(ulong) && same; i++)
                    same = x[i] == y[i];
                if (same) return false;
            }
            return TranslationFirst(a, b);
        }
    }
}

/*
 * Packs one float write as a native target pointer, an integer property and its value.
 */
using System;

namespace WaterfallWork
{
 internal struct NativeMaterialWrite
 {
  internal IntPtr Target;
  internal int Property;
  internal float Value;
 }
}

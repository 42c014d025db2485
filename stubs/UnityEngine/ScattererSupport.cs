// Stand-in for the Unity members the Scatterer add-ons reach:
// Renderer.localToWorldMatrix and the native motion-vector mode, and the player's operating system
// family (a Windows player, as measured).
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }

    public partial class Renderer
    {
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        // In Unity this property is a native internal call into the player; it has no managed body.
        public extern MotionVectorGenerationMode motionVectorGenerationMode {
            [MethodImpl(MethodImplOptions.InternalCall)] get;
            [MethodImpl(MethodImplOptions.InternalCall)] set;
        }
    }

    public static partial class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.Windows;
    }
}

// Stand-in for the Unity members the visual add-ons (Scatterer, Deferred, PlanetShine areas) reach:
// Renderer.localToWorldMatrix and the native motion-vector mode, GameObject.scene, and the player's
// operating system family (a Windows player, as measured), and UnsafeUtility.MemCmp.
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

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

    public partial class GameObject
    {
        /// <summary>Objects kept across loads live in Unity's DontDestroyOnLoad scene.</summary>
        public Scene scene => dontDestroyOnLoad ? new Scene { name = "DontDestroyOnLoad", buildIndex = -1 } : SceneManager.GetActiveScene();
    }

    public static partial class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.Windows;
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe partial class UnsafeUtility
    {
        public static int MemCmp(void* ptr1, void* ptr2, long size) =>
            System.MemoryExtensions.SequenceCompareTo(new System.ReadOnlySpan<byte>(ptr1, checked((int)size)),
                new System.ReadOnlySpan<byte>(ptr2, checked((int)size)));
    }
}

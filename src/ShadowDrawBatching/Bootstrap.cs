/*
 * Starts a native shadow-batching adapter at game startup: a startup addon hands off to a
 * persistent Bootstrap, which extracts the embedded native files, loads and initializes the
 * adapter and switches it on. It then fires a plugin render event after each camera renders and
 * clears adapter caches on scene-change requests, until destruction or quit switches it off.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class CandidateBootstrap : MonoBehaviour {
    public void Awake() {
        // A failed option check disarms this addon and creates nothing.
        if (!Quamevik.Menu.StartupOptions.Enabled("rendering")) { Quamevik.Menu.StartupOptions.Disarm(this); return; }
        // Bootstrap gets its own object that is kept across scene loads, and this startup object
        // is then destroyed.
        var root=new GameObject("RALNOTRA KerbalOverEngineering.ShadowDrawBatching.Bootstrap"); UnityEngine.Object.DontDestroyOnLoad(root); root.AddComponent<KerbalOverEngineering.ShadowDrawBatching.Bootstrap>(); Destroy(gameObject);
    }
}

namespace KerbalOverEngineering.ShadowDrawBatching {
    public sealed class Bootstrap : MonoBehaviour {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet=CharSet.Unicode)] private delegate int Initialize(string shader);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Mode(uint enabled);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Clear();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr RenderEvent();
        [DllImport("kernel32", CharSet=CharSet.Unicode)] private static extern IntPtr LoadLibraryW(string path);
        [DllImport("kernel32", CharSet=CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string name);
        [DllImport("kernel32", CharSet=CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        /// <summary>
        /// A missing export throws, which the catch in Awake turns into a disabled adapter.
        /// </summary>
        private static T Function<T>(IntPtr module,string name) where T:class { IntPtr p=GetProcAddress(module,name); if(p==IntPtr.Zero) throw new MissingMethodException(name); return Marshal.GetDelegateForFunctionPointer(p,typeof(T)) as T; }
        private Mode mode; private Clear clear; private IntPtr renderEvent; private bool camerasSubscribed, scenesSubscribed; private Clear clearFlight;
        public void Awake() {
            // Stops when the setting is off or when renderdoc.dll is already loaded in the
            // process.
            if(!Options.Settings.Enabled("Rendering.ShadowDrawBatching") || GetModuleHandleW("renderdoc.dll")!=IntPtr.Zero) { Destroy(gameObject); return; }
            try {
                string native=Options.NativeAssets.Extract(Assembly.GetExecutingAssembly()); IntPtr instance=LoadLibraryW(Path.Combine(native,"RalnotraShadowBatches.dll")); if(instance==IntPtr.Zero) throw new InvalidOperationException("Shadow native adapter did not load");
                // Only a return code of 0 means success.
                int code=Function<Initialize>(instance,"InitializeShadowBatches")(Path.Combine(native,"banked-vs.dxbc")); if(code!=0) throw new InvalidOperationException("Shadow initialization: "+code);
                mode=Function<Mode>(instance,"ShadowMode"); clear=Function<Clear>(instance,"ClearShadowBatchCaches"); clearFlight=Function<Clear>(instance,"ClearShadowFlightMirrors"); renderEvent=Function<RenderEvent>(instance,"GetRenderEventFunc")();
                // The flags let OnDestroy remove only the handlers that were actually added.
                if(renderEvent==IntPtr.Zero || mode(1)!=0) throw new InvalidOperationException("Shadow adapter could not start"); Camera.onPostRender+=PostRender; camerasSubscribed=true; GameEvents.onGameSceneLoadRequested.Add(SceneLoad); scenesSubscribed=true; Debug.Log("[RALNOTRA ShadowBatches] enabled; GPU matrix bank, Rust geometry packets, original-draw recovery");
            } catch(Exception e) { if(mode!=null) mode(0); Debug.LogError("[RALNOTRA ShadowBatches] disabled: "+e); Destroy(gameObject); }
        }
        private void PostRender(Camera camera) {
            // Queues event id 1 for the adapter's render callback after each camera renders.
            if(renderEvent!=IntPtr.Zero) GL.IssuePluginEvent(renderEvent,1);
        }
        /// <summary>
        /// Picks the cache from the currently loaded scene, not the requested one: in flight it
        /// clears the flight mirrors when that export was resolved, and otherwise the batch caches.
        /// </summary>
        private void SceneLoad(GameScenes scene) { if(HighLogic.LoadedSceneIsFlight && clearFlight!=null) clearFlight(); else if(clear!=null) clear(); }
        /// <summary>
        /// Also runs after a failed Awake destroys the object, so it must tolerate unresolved
        /// delegates and handlers that were never subscribed.
        /// </summary>
        public void OnDestroy() { if(camerasSubscribed) Camera.onPostRender-=PostRender; if(scenesSubscribed) GameEvents.onGameSceneLoadRequested.Remove(SceneLoad); if(mode!=null) mode(0); }
        public void OnApplicationQuit() { if(mode!=null) mode(0); }
    }
}

/*
 * Patches two other mods at runtime through Harmony and adds a memory-mapped file stream. For
 * Deferred's ScreenSpaceReflections, a postfix on Start attaches a DeferredSsrOwner to each
 * registered component; when that component or its GameObject is destroyed, Release unregisters
 * the camera and frees its command buffers, textures, materials and mesh. A transpiler on
 * Deferred.HandleCameras routes the OnCameraChange subscription through SubscribeOnce, which skips
 * duplicate handlers. For EVE's DDSToTexture, a transpiler swaps the whole-file byte array for
 * Open's stream and each ReadBytes/LoadRawTextureData pair for Upload. Upload passes a pointer
 * straight to Unity, while a prefix and a finalizer save, restore and dispose a per-thread reader
 * around each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using HarmonyLib;
using Microsoft.Win32.SafeHandles;
using UnityEngine;
using UnityEngine.Rendering;

namespace Quamevik.Menu
{
    /// <summary>
    /// Checks the ScreenSpaceReflections type, binds its fields by reflection and hooks Start;
    /// Release is then called by DeferredSsrOwner instances.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class DeferredSsrFix : MonoBehaviour
    {
        /// <summary>
        /// Holds why the patch is not active: Deferred is missing, Deferred already declares
        /// OnDestroy, or an exception message from a failed check. It stays null on success or when
        /// the option is off.
        /// </summary>
        internal static string UnavailableReason { get; private set; }
        /// <summary>
        /// Counts the SSR components freed by Release.
        /// </summary>
        public static long Released { get; private set; }
        const string PatchId = "StockOverEngineering.Deferred.SsrCleanup";
        /// <summary>
        /// These stay null until Bind runs, and Bind runs before Start is patched. Attach therefore
        /// never sees them unset, and Release only runs through owners that Attach created.
        /// </summary>
        static FieldInfo cameraField, registryField;
        static HistoryField[] histories;
        static HistoryField[] commandHistories;
        static FieldInfo[] assets;

        void Awake()
        {
            Harmony harmony = null;
            try {
                var type = AccessTools.TypeByName("Deferred.ScreenSpaceReflections");
                if (type == null) { UnavailableReason = "Requires Deferred."; return; }
                // A declared OnDestroy means Deferred already releases its own resources, so this
                // patch is skipped entirely.
                if (AccessTools.DeclaredMethod(type,"OnDestroy",Type.EmptyTypes) != null) {
                    UnavailableReason = "This Deferred build already implements SSR cleanup.";
                    return;
                }
                var destroying = AccessTools.DeclaredMethod(type,"OnDestory",Type.EmptyTypes);
                var start = AccessTools.DeclaredMethod(type,"Start",Type.EmptyTypes);
                // The methods are compared with MethodContract before the option is read, so
                // UnavailableReason reports the incompatibility even when the option is off. A
                // mismatch throws into the catch below.
                if (!MethodContract.Matches(destroying,"C8873F4CFD0DDEA40B2B1FB9F627F92FBB0C88EFEC778310F1A0CD21E8B2CFE8") ||
                    !MethodContract.Matches(start,"539141E24D6421150F75D32C2ABC52021025F264A0FE17B06F92E8B52C3706D3"))
                    throw new NotSupportedException("The Deferred SSR camera lifecycle has changed.");
                // Returning here leaves UnavailableReason null and patches nothing.
                if (!StartupOptions.Enabled("deferred-ssr-cleanup")) return;
                // Bind throws before harmony is assigned, so a failed Bind leaves nothing to
                // unpatch.
                Bind(type);
                harmony = new Harmony(PatchId);
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(DeferredSsrFix), "Attach"));
                Debug.Log("[QUAMEVIK Deferred SSR] Restored the SSR destruction callback.");
            } catch (Exception e) {
                // Removes a patch that was already applied, so a failure never leaves the postfix
                // in place.
                if (harmony != null) harmony.UnpatchAll(PatchId);
                UnavailableReason = e.Message;
                if (StartupOptions.Enabled("deferred-ssr-cleanup"))
                    Debug.LogWarning("[QUAMEVIK Deferred SSR] " + e.Message);
            } finally { StartupOptions.Disarm(this); }
        }

        /// <summary>
        /// Reads and checks every field that Attach and Release use, and throws
        /// NotSupportedException on the first mismatch.
        /// </summary>
        static void Bind(Type type) {
            cameraField = RequireField(type,"targetCamera",typeof(Camera));
            registryField = AccessTools.Field(type,"CameraToSSR");
            // The registry is read with a null instance and indexed by camera, so it must be a
            // static IDictionary.
            if (registryField == null || !registryField.IsStatic || !typeof(IDictionary).IsAssignableFrom(registryField.FieldType))
                throw new NotSupportedException("The Deferred camera registry has changed.");
            // Each of these fields holds an object whose "array" field is a three-dimensional
            // array. Release empties these fields with Take.
            histories = new[] {
                new HistoryField(type,"ssrColor",typeof(RenderTexture)),
                new HistoryField(type,"ssrHitDistance",typeof(RenderTexture)),
                new HistoryField(type,"screenColor",typeof(RenderTexture)),
                new HistoryField(type,"hiZTextures",typeof(RenderTexture))
            };
            // Order matters: Release removes index 0 from BeforeImageEffectsOpaque and index 1
            // from AfterForwardAlpha.
            commandHistories = new[] {
                new HistoryField(type,"ssrCommandBuffer",typeof(CommandBuffer)),
                new HistoryField(type,"screenCopyCommandBuffer",typeof(CommandBuffer))
            };
            // Single objects that Release nulls on the component and then destroys.
            assets = new[] {
                RequireField(type,"combinedGBufferAndOceanNormalsAndSmoothness",typeof(RenderTexture)),
                RequireField(type,"oceanMask",typeof(RenderTexture)),
                RequireField(type,"ssrMaterial",typeof(Material)),
                RequireField(type,"blurMaterial",typeof(Material)),
                RequireField(type,"generateHiZMaterial",typeof(Material)),
                RequireField(type,"quadMesh",typeof(Mesh))
            };
        }
        /// <summary>
        /// Requires an exact type match, so a field of any other or derived type fails.
        /// </summary>
        static FieldInfo RequireField(Type owner,string name,Type fieldType) {
            var field = AccessTools.Field(owner,name);
            if (field == null || field.FieldType != fieldType) throw new NotSupportedException("The Deferred SSR field " + name + " has changed.");
            return field;
        }

        /// <summary>
        /// Holds a validated field and its inner array field, so Take cannot fail on a changed
        /// shape once it is built.
        /// </summary>
        sealed class HistoryField
        {
            readonly FieldInfo field, contents;
            internal HistoryField(Type owner,string name,Type itemType){
                field = AccessTools.Field(owner,name);
                // A missing field leaves contents null and falls into the throw. For example,
                // ssrColor's field type must declare "array" as RenderTexture[,,].
                contents = field == null ? null : AccessTools.Field(field.FieldType,"array");
                if (contents == null || !contents.FieldType.IsArray || contents.FieldType.GetArrayRank() != 3 ||
                    contents.FieldType.GetElementType() != itemType)
                    throw new NotSupportedException("The Deferred SSR history " + name + " has changed.");
            }
            /// <summary>
            /// Clears the component's field before returning the inner array, so the component
            /// keeps no reference to what Release destroys. It returns null when the field was
            /// already empty.
            /// </summary>
            internal Array Take(object owner){
                var history = field.GetValue(owner);
                field.SetValue(owner,null);
                return history == null ? null : (Array)contents.GetValue(history);
            }
        }

        /// <summary>
        /// Postfix of Start, where __instance is the SSR component. It attaches an owner only when
        /// the static registry maps this component's camera to this exact instance.
        /// </summary>
        static void Attach(UnityEngine.Component __instance) {
            if (__instance == null) return;
            var camera = cameraField.GetValue(__instance) as Camera;
            var registry = (IDictionary)registryField.GetValue(null);
            // camera == null uses Unity's equality, so a destroyed camera also returns here.
            if (camera == null || !ReferenceEquals(registry[camera],__instance)) return;
            // Checks for an existing owner so that a second Start on the same component does not
            // add a second owner.
            foreach (var owner in __instance.GetComponents<DeferredSsrOwner>())
                if (ReferenceEquals(owner.Target,__instance)) return;
            var created = __instance.gameObject.AddComponent<DeferredSsrOwner>();
            created.Target = __instance;
        }

        /// <summary>
        /// Frees one SSR component in four steps: unregister its camera, remove and dispose its
        /// command buffers, collect textures and assets, then release and destroy them.
        /// </summary>
        internal static void Release(UnityEngine.Component owner) {
            var camera = cameraField.GetValue(owner) as Camera;
            var registry = (IDictionary)registryField.GetValue(null);
            // ReferenceEquals is a pure reference test, so a destroyed camera object is still
            // removed from the registry as long as it maps to this component.
            if (!ReferenceEquals(camera,null) && ReferenceEquals(registry[camera],owner)) registry.Remove(camera);
            // The set ensures a buffer that appears in several array slots is disposed only once.
            var commands = new HashSet<CommandBuffer>();
            for (var i = 0; i < commandHistories.Length; i++) {
                var history = commandHistories[i].Take(owner);
                if (history == null) continue;
                var at = i == 0 ? CameraEvent.BeforeImageEffectsOpaque : CameraEvent.AfterForwardAlpha;
                foreach (CommandBuffer command in history) {
                    if (command == null) continue;
                    // Here camera != null uses Unity's equality, so buffers are detached only from
                    // a live camera but are still disposed.
                    if (camera != null) camera.RemoveCommandBuffer(at,command);
                    commands.Add(command);
                }
            }
            foreach (var command in commands) command.Dispose();
            var resources = new HashSet<UnityEngine.Object>();
            foreach (var history in histories) {
                var arrays = history.Take(owner);
                if (arrays == null) continue;
                // foreach walks every element of the three-dimensional array, and nulls are
                // skipped.
                foreach (RenderTexture frame in arrays) if (frame != null) resources.Add(frame);
            }
            foreach (var field in assets) {
                var asset = field.GetValue(owner) as UnityEngine.Object;
                // The field is cleared even when it held null.
                field.SetValue(owner,null);
                if (asset != null) resources.Add(asset);
            }
            // Textures from the histories and from the assets share one set, so an object
            // referenced twice is destroyed once. Each RenderTexture's GPU memory is released
            // before Destroy.
            foreach (var resource in resources) {
                var texture = resource as RenderTexture;
                if (texture != null) texture.Release();
                UnityEngine.Object.Destroy(resource);
            }
            Released++;
            Debug.Log("[QUAMEVIK Deferred SSR] Released an SSR owner with " + commands.Count + " command buffers and " + resources.Count + " Unity resources.");
        }
    }

    /// <summary>
    /// Makes Deferred subscribe a given OnCameraChange handler at most once. Any missing piece
    /// makes Awake return silently, without setting a reason.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class DeferredCameraEventLifetime : MonoBehaviour
    {
        void Awake(){
            try {
                var deferred = AccessTools.TypeByName("Deferred.Deferred");
                if (deferred == null) return;
                var handleCameras = AccessTools.DeclaredMethod(deferred,"HandleCameras",Type.EmptyTypes);
                // These fields are stored before the checks because PatchSubscription runs during
                // Patch and SubscribeOnce runs later; both read them.
                cameraChanged = AccessTools.DeclaredMethod(deferred,"OnCameraChange",new[]{typeof(CameraManager.CameraMode)});
                subscriptions = AccessTools.Field(typeof(EventData<CameraManager.CameraMode>),"events");
                if (handleCameras == null || cameraChanged == null || subscriptions == null) return;
                var argument = subscriptions.FieldType.GetGenericArguments();
                // SubscribeOnce casts the events field to IList and reads "evt" from each entry,
                // so both shapes are checked here.
                if (argument.Length != 1 || !typeof(IList).IsAssignableFrom(subscriptions.FieldType)) return;
                handler = AccessTools.Field(argument[0],"evt");
                if (handler == null || handler.FieldType != typeof(EventData<CameraManager.CameraMode>.OnEvent)) return;
                new Harmony(PatchId).Patch(handleCameras,transpiler:new HarmonyMethod(typeof(DeferredCameraEventLifetime),"PatchSubscription"));
            } catch (Exception e) { Debug.LogWarning("[RALNOTRA Deferred Camera] " + e.Message); }
            finally { StartupOptions.Disarm(this); }
        }
        /// <summary>
        /// Finds the single Add call that takes a GameEvents.OnCameraChange event and a new
        /// delegate for OnCameraChange, and retargets that call. Zero or several matches return the
        /// code unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> PatchSubscription(IEnumerable<CodeInstruction> body){
            var code = new List<CodeInstruction>(body);
            var source = AccessTools.Field(typeof(GameEvents),"OnCameraChange");
            var add = AccessTools.DeclaredMethod(typeof(EventData<CameraManager.CameraMode>),"Add");
            var replaced = -1;
            // Starts at 4 so that code[i-4] is valid. The instruction at i-3 is not checked.
            for (var i = 4; i < code.Count; i++) {
                if (!code[i].Calls(add) || code[i-4].opcode != OpCodes.Ldsfld || !Equals(code[i-4].operand,source) ||
                    code[i-2].opcode != OpCodes.Ldftn || !Equals(code[i-2].operand,cameraChanged) || code[i-1].opcode != OpCodes.Newobj) continue;
                // Nothing has been modified yet, so returning here keeps the original body.
                if (replaced != -1) return code;
                replaced = i;
            }
            if (replaced == -1) return code;
            // The stack still holds the event and then the delegate, which are exactly
            // SubscribeOnce's two parameters. The instance Add call therefore becomes a static
            // call with no other changes.
            code[replaced].opcode = OpCodes.Call;
            code[replaced].operand = AccessTools.DeclaredMethod(typeof(DeferredCameraEventLifetime),"SubscribeOnce");
            Debug.Log("[RALNOTRA Deferred Camera] Deduplicates camera change subscriptions.");
            return code;
        }
        /// <summary>
        /// Scans the event's subscriber list for an equal delegate, meaning the same target and
        /// method. A match skips Add; a handler for another Deferred instance is still added.
        /// </summary>
        static void SubscribeOnce(EventData<CameraManager.CameraMode> gameEvent,EventData<CameraManager.CameraMode>.OnEvent callback){
            var subscribers = (IList)subscriptions.GetValue(gameEvent);
            foreach (var subscriber in subscribers)
                if (callback.Equals(handler.GetValue(subscriber))) return;
            gameEvent.Add(callback);
        }
        static FieldInfo subscriptions, handler;
        static MethodInfo cameraChanged;
        const string PatchId = "ralnotra.deferred.camera-event-lifetime";
    }

    /// <summary>
    /// Companion component added by Attach on the SSR component's GameObject. It triggers Release
    /// exactly once.
    /// </summary>
    public sealed class DeferredSsrOwner : MonoBehaviour
    {
        internal UnityEngine.Component Target;
        /// <summary>
        /// Clears Target before releasing, so a later call from OnDestroy finds nothing to do.
        /// </summary>
        void Release(){
            var owner = Target;
            Target = null;
            if (!ReferenceEquals(owner,null)) DeferredSsrFix.Release(owner);
        }
        void LateUpdate(){
            // The rest runs only when Target was set but the component is now destroyed.
            // ReferenceEquals excludes an unset Target, while Unity's != is false only for a
            // destroyed object. For example, the SSR component is removed while its GameObject
            // survives.
            if (ReferenceEquals(Target,null) || Target != null) return;
            Release();
            // Destroy(this) later triggers OnDestroy, which sees Target null.
            Destroy(this);
        }
        /// <summary>
        /// Covers destruction of the whole GameObject. Release reads only the component's managed
        /// fields by reflection, even if the component itself is already destroyed.
        /// </summary>
        void OnDestroy() { Release(); }
    }

    /// <summary>
    /// Read-only UnmanagedMemoryStream over a Windows view of the entire file. Its pointers remain
    /// valid until Dispose unmaps the view.
    /// </summary>
    internal sealed class CloudDdsMappedStream : UnmanagedMemoryStream
    {
        MappedView view;
        internal CloudDdsMappedStream(string path){
            // The mapping extends beyond this opening handle after Windows closes it.
            using (var file = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) Map(file);
        }
        /// <summary>
        /// The caller keeps ownership of file and must dispose it.
        /// </summary>
        internal CloudDdsMappedStream(FileStream file){ Map(file); }
        /// <summary>
        /// Sizes and offsets of zero map the whole file. The mapping handle is closed by using once
        /// the view exists.
        /// </summary>
        unsafe void Map(FileStream file) {
            var length = file.Length;
            using (var mapping = CreateFileMapping(file.SafeFileHandle,IntPtr.Zero,PageReadOnly,0,0,IntPtr.Zero)) {
                if (mapping.IsInvalid) throw MapError();
                // view is assigned before its validity check, so Dispose in the catch can free it.
                view = MapViewOfFile(mapping,FileMapRead,0,0,UIntPtr.Zero);
                try {
                    if (view.IsInvalid) throw MapError();
                    var bytes = (byte*)view.DangerousGetHandle();
                    // Length and capacity are both the file length, and FileAccess.Read makes the
                    // stream reject writes.
                    Initialize(bytes,length,length,FileAccess.Read);
                } catch { Dispose(); throw; }
            }
        }
        /// <summary>
        /// Returns a pointer at the current position and advances by count, clamped to the bytes
        /// left. For example, Length 1000, Position 900 and count 256 give available 100 and
        /// Position 1000.
        /// </summary>
        internal unsafe IntPtr Take(int count,out int available){
            if (count < 0) throw new ArgumentOutOfRangeException("count");
            var start = PositionPointer;
            available = (int)Math.Min((long)count,Math.Max(0L,Length-Position));
            Position += available;
            return (IntPtr)start;
        }
        /// <summary>
        /// The base stream is closed before the view is unmapped.
        /// </summary>
        protected override void Dispose(bool disposing){ base.Dispose(disposing); if (view != null){view.Dispose();view = null;} }
        /// <summary>
        /// Must run right after the failed call, because it reads the last Win32 error that
        /// SetLastError saved.
        /// </summary>
        static IOException MapError(){ return new IOException("Could not map DDS file",new Win32Exception(Marshal.GetLastWin32Error())); }
        /// <summary>
        /// A zero handle means failure, which SafeHandleZeroOrMinusOneIsInvalid reports through
        /// IsInvalid.
        /// </summary>
        sealed class MappingHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            MappingHandle():base(true){}
            protected override bool ReleaseHandle(){return CloseHandle(handle);}
        }
        sealed class MappedView : SafeHandleZeroOrMinusOneIsInvalid
        {
            MappedView():base(true){}
            protected override bool ReleaseHandle(){return UnmapViewOfFile(handle);}
        }
        [System.Runtime.InteropServices.DllImport("kernel32.dll",EntryPoint="CreateFileMappingW",SetLastError=true)]
        static extern MappingHandle CreateFileMapping(SafeFileHandle file,IntPtr security,uint protection,uint sizeHigh,uint sizeLow,IntPtr name);
        [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)]
        static extern MappedView MapViewOfFile(MappingHandle mapping,uint access,uint offsetHigh,uint offsetLow,UIntPtr size);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool UnmapViewOfFile(IntPtr address);
        /// <summary>
        /// The Windows PAGE_READONLY and FILE_MAP_READ values.
        /// </summary>
        const uint PageReadOnly = 0x02,FileMapRead = 0x4;
    }

    /// <summary>
    /// Patches EVE's DDSToTexture with a prefix, a transpiler and a finalizer, and logs its
    /// counters at quit.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class CloudDdsUpload : MonoBehaviour
    {
        internal static string UnavailableReason { get; private set; }
        const string PatchId = "StockOverEngineering.Eve.DdsUpload";
        /// <summary>
        /// The stream that Open made for the current DDSToTexture call on this thread. Enter saves
        /// and clears it, and Leave restores it, so nested calls each dispose only their own
        /// stream.
        /// </summary>
        [ThreadStatic] static Stream activeReader;
        /// <summary>
        /// Updated with Interlocked and read with Interlocked.Read, so the 64-bit totals stay whole
        /// across threads.
        /// </summary>
        static long filesMapped, payloadBytes, pinnedBytes;

        /// <summary>
        /// Takes the first loaded assembly named Utils whose path, with separators normalized to
        /// '/', contains the EVE folder. It returns null when the assembly, type or exact overload
        /// is missing.
        /// </summary>
        internal static MethodInfo FindLoader() {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(item =>
                item.GetName().Name == "Utils" &&
                item.Location.Replace('\\','/').Contains("/EnvironmentalVisualEnhancements/"));
            var signature = new[] {typeof(GameDatabase.TextureInfo),typeof(bool),typeof(Vector2),typeof(string),typeof(bool)};
            var converter = assembly == null ? null : assembly.GetType("Utils.TextureConverter",false);
            return converter == null ? null : AccessTools.DeclaredMethod(converter,"DDSToTexture",signature);
        }
        void Awake(){
            var started = false;
            try {
                var loader = FindLoader();
                // A missing method body leaves no IL to transpile.
                if (loader == null || loader.ReturnType != typeof(void) || loader.GetMethodBody() == null) {
                    UnavailableReason = "Requires a compatible EVE DDS loader.";
                    return;
                }
                if (!StartupOptions.Enabled("eve-mapped-dds")) return;
                var harmony = new Harmony(PatchId);
                try { harmony.Patch(loader,
                    prefix:new HarmonyMethod(typeof(CloudDdsUpload),"Enter"),
                    transpiler:new HarmonyMethod(typeof(CloudDdsUpload),"Rewrite"),
                    finalizer:new HarmonyMethod(typeof(CloudDdsUpload),"Leave")); }
                catch { harmony.UnpatchAll(PatchId); throw; }
                // Keeps this object alive so that OnApplicationQuit can report the counters.
                DontDestroyOnLoad(this);
                Debug.Log("[QUAMEVIK EVE DDS] Direct DDS upload enabled.");
                started = true;
            } catch (Exception exception) {
                UnavailableReason = exception.Message;
                if (StartupOptions.Enabled("eve-mapped-dds"))
                    Debug.LogWarning("[QUAMEVIK EVE DDS] " + exception.Message);
            } finally { if (!started) StartupOptions.Disarm(this); }
        }
        void OnApplicationQuit(){
            // UnavailableReason is null only after a successful start.
            if (!StartupOptions.Enabled("eve-mapped-dds") || UnavailableReason != null) return;
            Debug.Log("[QUAMEVIK EVE DDS] Mapped " + Interlocked.Read(ref filesMapped) + " files, uploaded " +
                      Interlocked.Read(ref payloadBytes) + " mapped bytes and " + Interlocked.Read(ref pinnedBytes) + " pinned bytes.");
        }
        static void Enter(out Stream __state){ __state = activeReader; activeReader = null; }
        /// <summary>
        /// As a finalizer, this runs whether or not the loader throws. The current stream is
        /// disposed after the previous one is restored.
        /// </summary>
        static void Leave(Stream __state){ var reader = activeReader; activeReader = __state; if (reader != null) reader.Dispose(); }
        /// <summary>
        /// Replaces File.ReadAllBytes plus the MemoryStream. Windows files of at least 262144 bytes
        /// are mapped; files where mapping throws one of the three caught exceptions, and all other
        /// files, are read into memory.
        /// </summary>
        static Stream Open(string path) {
            try {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && new FileInfo(path).Length >= 256 * 1024) {
                    activeReader = new CloudDdsMappedStream(path);
                    Interlocked.Increment(ref filesMapped);
                    return activeReader;
                }
            } catch (IOException) {} catch (UnauthorizedAccessException) {} catch (NotSupportedException) {}
            var bytes = File.ReadAllBytes(path);
            // publiclyVisible is true so that Upload can call GetBuffer; writable is false.
            activeReader = new MemoryStream(bytes,0,bytes.Length,false,true);
            return activeReader;
        }
        /// <summary>
        /// Takes the stack that ReadBytes and LoadRawTextureData consumed: texture, reader and
        /// count. The reader ends at the same position ReadBytes would leave.
        /// </summary>
        static void Upload(Texture2D texture,BinaryReader reader,int count) {
            var mapped = reader.BaseStream as CloudDdsMappedStream;
            // A non-positive count or an exhausted stream goes through the original byte-array
            // path.
            if (count <= 0 || reader.BaseStream.Position >= reader.BaseStream.Length) {
                texture.LoadRawTextureData(reader.ReadBytes(count));
                return;
            }
            int available;
            IntPtr data;
            if (mapped != null) {
                data = mapped.Take(count,out available);
                // available can be below count when the file ends early, and only that many bytes
                // are passed.
                texture.LoadRawTextureData(data,available);
                Interlocked.Add(ref payloadBytes,available);
                return;
            }
            var memory = reader.BaseStream as MemoryStream;
            // Smaller payloads, or streams that are not MemoryStreams, keep the copy.
            if (memory == null || count < 256 * 1024) {
                texture.LoadRawTextureData(reader.ReadBytes(count));
                return;
            }
            // checked throws OverflowException rather than wrapping at positions beyond int range.
            var position = checked((int)memory.Position);
            // For example, Length 300000, position 128 and count 400000 give available 299872.
            available = (int)Math.Min((long)count,memory.Length - position);
            // Pinning keeps the buffer from moving while Unity reads from the raw pointer.
            var pin = GCHandle.Alloc(memory.GetBuffer(),GCHandleType.Pinned);
            try {
                memory.Position += available;
                texture.LoadRawTextureData(IntPtr.Add(pin.AddrOfPinnedObject(),position),available);
                Interlocked.Add(ref pinnedBytes,available);
            } finally { pin.Free(); }
        }
        /// <summary>
        /// Validates the loader's reader setup, then retargets it and each payload upload. Any
        /// mismatch throws, which fails Patch so that Awake unpatches.
        /// </summary>
        static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source,MethodBase original) {
            var code = source.Select(instruction => new CodeInstruction(instruction)).ToList();
            var readFile = AccessTools.Method(typeof(File),"ReadAllBytes",new[]{typeof(string)});
            var memory = AccessTools.Constructor(typeof(MemoryStream),new[]{typeof(byte[])});
            var readerConstructor = AccessTools.Constructor(typeof(BinaryReader),new[]{typeof(Stream)});
            var read = AccessTools.Method(typeof(BinaryReader),"ReadBytes",new[]{typeof(int)});
            var upload = AccessTools.Method(typeof(Texture2D),"LoadRawTextureData",new[]{typeof(byte[])});
            var loaded = code.FindIndex(instruction => instruction.Calls(readFile));
            // Requires the setup ReadAllBytes, stloc.0, ldloc.0, new MemoryStream, new
            // BinaryReader, with local 0 as byte[] used only by that store and load, because the
            // store is removed.
            if (loaded < 0 || loaded + 4 >= code.Count || code.Count(c => c.Calls(readFile)) != 1 ||
                original.GetMethodBody().LocalVariables[0].LocalType != typeof(byte[]) ||
                code[loaded+1].opcode != OpCodes.Stloc_0 || code[loaded+2].opcode != OpCodes.Ldloc_0 ||
                code.Count(c => c.opcode == OpCodes.Stloc_0 || c.opcode == OpCodes.Ldloc_0 ||
                    c.operand is LocalBuilder && ((LocalBuilder)c.operand).LocalIndex == 0) != 2 ||
                code[loaded+3].opcode != OpCodes.Newobj || !Equals(code[loaded+3].operand,memory) ||
                code[loaded+4].opcode != OpCodes.Newobj || !Equals(code[loaded+4].operand,readerConstructor))
                throw new NotSupportedException("The EVE DDS file-reader sequence has changed.");
            // Nops keep indices and labels in place. Open's Stream result then flows straight into
            // the BinaryReader constructor.
            for (var i = loaded + 1; i <= loaded + 3; i++) Erase(code[i]);
            code[loaded].operand = AccessTools.Method(typeof(CloudDdsUpload),"Open");
            var replaced = 0;
            for (var i = 0; i < code.Count; i++) {
                if (!code[i].Calls(read)) continue;
                // A label or block on the upload call would let control enter between the two
                // calls, so the rewrite refuses.
                if (i + 1 >= code.Count || !code[i+1].Calls(upload) || code[i+1].labels.Count != 0 || code[i+1].blocks.Count != 0)
                    throw new NotSupportedException("The EVE DDS payload consumer has changed.");
                // Each ReadBytes is dropped and its paired upload becomes the static
                // Upload(texture, reader, count).
                Erase(code[i]);
                code[i+1].opcode = OpCodes.Call;
                code[i+1].operand = AccessTools.Method(typeof(CloudDdsUpload),"Upload");
                replaced++;
            }
            if (replaced == 0) throw new NotSupportedException("No EVE DDS payloads found.");
            return code;
        }
        /// <summary>
        /// Refuses to blank an instruction that is a jump target or an exception-block boundary.
        /// </summary>
        static void Erase(CodeInstruction instruction) {
            if (instruction.labels.Count != 0 || instruction.blocks.Count != 0)
                throw new NotSupportedException("The EVE DDS reader control flow has changed.");
            instruction.opcode = OpCodes.Nop;
            instruction.operand = null;
        }
    }
}

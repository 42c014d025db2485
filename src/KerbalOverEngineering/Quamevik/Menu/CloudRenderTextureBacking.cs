/*
 * Frees the CPU copy of selected cloud textures once they are on the GPU, and keeps a compressed
 * DDS file on disk so a readable texture can be rebuilt when something needs the pixels again.
 * Harmony patches start a release when cloud material properties are applied or a volume texture
 * is assigned. They start a restore on texture lookup, on wrapper reads and when the texture
 * quality limit is set, and an unload postfix drops the record. Residents and Names index the same
 * Resident records by loader entry and by texture name. BindAndPatch must finish before any patch
 * fires, because the handlers read the reflected members it fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Quamevik.Menu
{
    // Keeps a compressed D3D11 asset behind EVE's existing texture owner.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class CloudRenderTextureBacking : MonoBehaviour
    {
        /// <summary>
        /// Used both to install the patches and to remove them all with UnpatchAll when setup fails
        /// partway.
        /// </summary>
        const string PatchId = "StockOverEngineering.Eve.CompressedBacking";
        const string Root = "StockVolumetricClouds/Clouds/Textures/PluginData/";

        /// <summary>
        /// Texture names that may be released when cloud material properties are applied; the names
        /// are compared with ordinal case-sensitive matching.
        /// </summary>
        static readonly HashSet<string> RendererMaps = new HashSet<string>(StringComparer.Ordinal)
        {
            Root + "Kerbin/base/scaled", Root + "Kerbin/base/normals", Root + "Kerbin/top/scaled",
            Root + "Kerbin/top/normals", Root + "Jool/JoolNormals", Root + "Laythe/base/scaled",
            Root + "Laythe/base/normals", Root + "Laythe/pyro/scaled", Root + "Laythe/pyro/normals"
        };

        /// <summary>
        /// Texture names that may be released after a raymarched volume assigns them; SPVE entries
        /// sit outside Root, so they are spelled out in full.
        /// </summary>
        static readonly HashSet<string> VolumeMaps = new HashSet<string>(StringComparer.Ordinal)
        {
            Root + "Kerbin/top/type", Root + "Laythe/pyro/type", Root + "Laythe/pyro/coverage",
            Root + "Duna/DunaDuststormBigCloudType", Root + "Duna/DunaDuststormBigCoverage", "SPVE/PluginData/Supercell/Tornado-type",
            "SPVE/PluginData/Supercell/Tornado-type2", "SPVE/PluginData/Supercell/Tornado-flow",
            "SPVE/PluginData/Supercell/Supercell_Flank_Coverage",
            "SPVE/PluginData/Supercell/Supercell_Flank_Type",
            "SPVE/PluginData/Duna_dustDevil_Coverage", "SPVE/PluginData/ringcoverage1", "SPVE/PluginData/ringcoverage2"
        };

        /// <summary>
        /// Keyed by the loader's entry object so AfterUnload can find its record from __instance;
        /// Names holds the same records keyed by texture name.
        /// </summary>
        static readonly Dictionary<object, Resident> Residents = new Dictionary<object, Resident>();
        static readonly Dictionary<string, Resident> Names = new Dictionary<string, Resident>(StringComparer.Ordinal);
        /// <summary>
        /// Volume wrappers waiting to be released; LateUpdate takes one per frame.
        /// </summary>
        static readonly Queue<object> PendingVolumes = new Queue<object>();
        /// <summary>
        /// Last texture instance ID queued per name, so a repeated assignment of the same texture
        /// does not queue it again.
        /// </summary>
        static readonly Dictionary<string, int> ScannedVolumes = new Dictionary<string, int>(StringComparer.Ordinal);
        static FieldInfo database, entryTexture, leaseCount, wrapperName, wrapperTexture, cloudSettings, normalMap, scaledMap;
        static FieldInfo cloudVolume;
        static FieldInfo[] volumeWrappers;
        static MethodInfo listClouds;
        /// <summary>
        /// Byte counters for the shutdown log: releasedBytes only grows, activeBytes falls as
        /// backings close, and peakBytes is the highest activeBytes seen. For example, releasing 4
        /// then 2 bytes, then closing the first, leaves 6, 2 and 6.
        /// </summary>
        static long releasedBytes, activeBytes, peakBytes;
        bool installed;
        internal static string UnavailableReason { get; private set; }

        void Awake()
        {
            // When the option is off, nothing is patched and only a reason is recorded. The reason
            // stays null if the platform and loader checks both pass.
            var active = StartupOptions.Enabled("eve-render-texture-backing");
            if (!active)
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
                    UnavailableReason = "Requires Windows and Direct3D 11.";
                else if (CloudDdsUpload.FindLoader() == null)
                    UnavailableReason = "Requires the EVE DDS loader.";
                StartupOptions.Disarm(this);
                return;
            }
            try
            {
                // Checked again on the enabled path so an unsupported platform fails before any
                // patch is applied.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
                    throw new NotSupportedException("Compressed cloud texture backing requires Windows and D3D11.");
                BindAndPatch(new Harmony(PatchId));
                DontDestroyOnLoad(this);
                installed = true;
            }
            catch (Exception e)
            {
                // Binding can throw after some patches are in place, so every patch under this id
                // is removed and none stays half-installed.
                new Harmony(PatchId).UnpatchAll(PatchId);
                UnavailableReason = e.Message;
                Debug.LogWarning("[QUAMEVIK EVE Backing] " + e.Message);
                StartupOptions.Disarm(this);
            }
        }

        static void BindAndPatch(Harmony harmony)
        {
            var loader = CloudDdsUpload.FindLoader();
            if (loader == null)
                throw new NotSupportedException("EVE DDS loader missing.");
            var utils = loader.DeclaringType.Assembly;
            var eveDirectory = Path.GetDirectoryName(utils.Location);
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Any loaded assembly outside EVE's own folder that references EVE's utility assembly
            // aborts setup, because its texture references would not be among the owners that
            // OwnersMatch counts.
            var direct = assemblies.Any(item => !item.IsDynamic
                && item.GetReferencedAssemblies().Any(reference => reference.FullName == utils.FullName)
                && !string.Equals(Path.GetDirectoryName(item.Location), eveDirectory, StringComparison.OrdinalIgnoreCase));
            if (direct)
                throw new NotSupportedException("Another mod directly consumes EVE texture APIs.");
            var atmosphere = assemblies.Single(item => item.GetName().Name == "Atmosphere");
            var manager = assemblies.Single(item => item.GetName().Name == "EVEManager");
            var entryType = utils.GetType("Utils.TextureOnDemand", true);
            var loaderType = utils.GetType("Utils.TextureOnDemandLoader", true);
            var wrapperType = utils.GetType("Utils.TextureWrapper", true);
            var cloudType = atmosphere.GetType("Atmosphere.CloudsObject", true);
            var materialType = atmosphere.GetType("Atmosphere.CloudsMaterial", true);
            var managerType = manager.GetType("EVEManager.GenericEVEManager`1", true).MakeGenericType(cloudType);
            database = RequireField(loaderType, "textureOnDemandDictionary");
            entryTexture = RequireField(entryType, "texture");
            leaseCount = RequireField(entryType, "usageCount");
            wrapperName = RequireField(wrapperType, "value");
            wrapperTexture = RequireField(wrapperType, "textureValue");
            cloudSettings = RequireField(cloudType, "settings");
            scaledMap = RequireField(materialType, "_MainTex");
            normalMap = RequireField(materialType, "_BumpMap");
            listClouds = RequireMethod(managerType, "GetObjectList", Type.EmptyTypes);
            // These type checks keep the later casts to IDictionary, IList, int, string and
            // Texture2D from failing at runtime.
            if (!typeof(IDictionary).IsAssignableFrom(database.FieldType) || !typeof(IList).IsAssignableFrom(listClouds.ReturnType)
                || cloudSettings.FieldType != materialType || scaledMap.FieldType != wrapperType || normalMap.FieldType != wrapperType
                || entryTexture.FieldType != typeof(Texture2D) || wrapperTexture.FieldType != typeof(Texture2D)
                || leaseCount.FieldType != typeof(int) || wrapperName.FieldType != typeof(string))
                throw new NotSupportedException("EVE changed cloud texture ownership.");
            var material = RequireMethod(materialType, "ApplyMaterialProperties", new[] { typeof(Material), typeof(float) });
            var unload = RequireMethod(entryType, "UnloadIfNeeded", Type.EmptyTypes);
            var acquire = RequireMethod(loaderType, "GetTexture", new[] { typeof(string) });
            var texture = RequireMethod(wrapperType, "GetTexture", Type.EmptyTypes);
            var sample = RequireMethod(wrapperType, "Sample", new[] { typeof(Vector3) });
            var videoSettingsType = typeof(GameSettings).Assembly.GetType("VideoSettings", true);
            // Each of the three quality-apply methods gets its masterTextureLimit store rewritten,
            // so residents are restored before the limit changes.
            foreach (var qualityMethod in new[] { RequireMethod(typeof(GameSettings), "ApplySettings"), RequireMethod(typeof(GameSettings), "ApplyEngineSettings"), RequireMethod(videoSettingsType, "ApplySettings") })
                harmony.Patch(qualityMethod, transpiler: Patch("TrackQualityLimit"));
            harmony.Patch(material, postfix: Patch("AfterMaterial"));
            harmony.Patch(unload, postfix: Patch("AfterUnload"));
            harmony.Patch(acquire, prefix: Patch("BeforeAcquiring"));
            // Both GetTexture and Sample go through BeforeReading, so a released texture is
            // restored before its pixels are read.
            harmony.Patch(texture, prefix: Patch("BeforeReading"));
            harmony.Patch(sample, prefix: Patch("BeforeReading"));
            BindVolumeMaps(harmony, atmosphere, cloudType, wrapperType);
        }

        static void BindVolumeMaps(Harmony harmony, Assembly atmosphere, Type clouds, Type wrapper)
        {
            // Volume support is optional: if any expected member is missing, cloudVolume becomes
            // null, no volume patch is installed, and OwnersMatch skips volumes.
            var volume = atmosphere.GetType("Atmosphere.CloudsRaymarchedVolume", false);
            cloudVolume = AccessTools.DeclaredField(clouds, "layerRaymarchedVolumeV5");
            if (volume == null || cloudVolume == null || cloudVolume.FieldType != volume)
            {
                cloudVolume = null;
                return;
            }
            var apply = AccessTools.DeclaredMethod(volume, "ApplyCloudTexture", new[] { wrapper, typeof(string), typeof(Material), typeof(int) });
            var fields = new[] { "coverageMap", "detailTex", "cloudTypeMap", "cloudColorMap" }
                .Select(name => AccessTools.DeclaredField(volume, name)).ToArray();
            if (apply == null || fields.Any(field => field == null || field.FieldType != wrapper))
            {
                cloudVolume = null;
                return;
            }
            volumeWrappers = fields;
            harmony.Patch(apply, postfix: Patch("QueueVolumeBacking"));
        }

        static FieldInfo RequireField(Type type, string name)
        {
            var result = AccessTools.DeclaredField(type, name);
            if (result == null)
                throw new NotSupportedException(type.Name + "." + name);
            return result;
        }

        static MethodInfo RequireMethod(Type type, string name, Type[] arguments = null)
        {
            var result = AccessTools.DeclaredMethod(type, name, arguments);
            if (result == null)
                throw new NotSupportedException(type.Name + "." + name);
            return result;
        }

        /// <summary>
        /// Builds a HarmonyMethod for a static method of this class by name; a misspelt name fails
        /// only when the patch is applied.
        /// </summary>
        static HarmonyMethod Patch(string name)
        {
            return new HarmonyMethod(typeof(CloudRenderTextureBacking), name);
        }

        static void AfterMaterial(object __instance)
        {
            // Nothing is released in the main menu scene.
            if (HighLogic.LoadedScene == GameScenes.MAINMENU)
                return;
            TryRelease(scaledMap.GetValue(__instance), RendererMaps);
            TryRelease(normalMap.GetValue(__instance), RendererMaps);
        }

        /// <param name="__0">The newly assigned volumetric generator texture wrapper.</param>
        static void QueueVolumeBacking(object __0)
        {
            // Only queues the wrapper; the release itself runs later in LateUpdate, outside the
            // patched call.
            if (__0 == null || HighLogic.LoadedScene == GameScenes.MAINMENU)
                return;
            var name = wrapperName.GetValue(__0) as string;
            if (name == null || !VolumeMaps.Contains(name))
                return;
            var value = wrapperTexture.GetValue(__0) as Texture2D;
            if (value == null)
                return;
            var identifier = value.GetInstanceID();
            int scanned;
            // For example, if the same name is queued with instance ID 10 and then assigned ID 10
            // again, the second call returns; a new texture with ID 12 is queued.
            if (ScannedVolumes.TryGetValue(name, out scanned) && scanned == identifier)
                return;
            ScannedVolumes[name] = identifier;
            PendingVolumes.Enqueue(__0);
        }

        void LateUpdate()
        {
            if (PendingVolumes.Count != 0)
                TryRelease(PendingVolumes.Dequeue(), VolumeMaps);
        }

        /// <summary>
        /// Releases one wrapper's texture only if its name is eligible and not already tracked, the
        /// loader entry's texture is still readable, the wrapper holds that same texture, and
        /// OwnersMatch accounts for every lease.
        /// </summary>
        static void TryRelease(object wrapper, HashSet<string> eligible)
        {
            if (wrapper == null)
                return;
            var name = wrapperName.GetValue(wrapper) as string;
            if (name == null || !eligible.Contains(name) || Names.ContainsKey(name))
                return;
            // The loader dictionary is static, so the field is read with a null target.
            var entry = ((IDictionary)database.GetValue(null))[name];
            if (entry == null)
                return;
            var texture = (Texture2D)entryTexture.GetValue(entry);
            HashSet<object> wrappers;
            if (texture == null || !texture.isReadable || !object.ReferenceEquals(wrapperTexture.GetValue(wrapper), texture)
                || !OwnersMatch(entry, texture, out wrappers))
                return;
            // The backing file sits beside the texture name under GameData; TryOpen returning null
            // leaves the texture untouched.
            var path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", name + ".dds");
            try
            {
                var backing = CloudCompressedBacking.TryOpen(path, texture);
                if (backing == null)
                    return;
                // The record is registered before Apply so the finally block can either count it
                // or undo it through Forget.
                var item = new Resident(name, entry, texture, backing);
                Residents.Add(entry, item);
                Names.Add(name, item);
                try
                {
                    // Apply with makeNoLongerReadable true uploads nothing new but drops the CPU
                    // copy; if the texture is still readable afterwards, the release is treated as
                    // failed.
                    texture.Apply(false, true);
                }
                finally
                {
                    if (texture.isReadable)
                        Forget(item);
                    else
                    {
                        item.Accounted = true;
                        releasedBytes += backing.Bytes;
                        activeBytes += backing.Bytes;
                        peakBytes = Math.Max(peakBytes, activeBytes);
                        Debug.Log("[QUAMEVIK EVE Backing] Released " + backing.Bytes + " CPU bytes for " + name);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QUAMEVIK EVE Backing] " + name + " " + e.Message);
            }
        }

        /// <summary>
        /// Gathers every wrapper reachable from the cloud list, through material settings or volume
        /// fields, that holds this texture. The match holds only when the set is non-empty and its
        /// size equals the entry's usageCount. For example, two wrappers against a count of 2 pass,
        /// but two against 3 fail because an unknown holder exists.
        /// </summary>
        static bool OwnersMatch(object entry, Texture2D texture, out HashSet<object> wrappers)
        {
            wrappers = new HashSet<object>();
            var clouds = (IList)listClouds.Invoke(null, null);
            foreach (var cloud in clouds)
            {
                var settings = cloudSettings.GetValue(cloud);
                if (settings != null)
                {
                    Collect(scaledMap.GetValue(settings), texture, wrappers);
                    Collect(normalMap.GetValue(settings), texture, wrappers);
                }
                var volume = cloudVolume == null ? null : cloudVolume.GetValue(cloud);
                if (volume != null)
                    foreach (var field in volumeWrappers)
                        Collect(field.GetValue(volume), texture, wrappers);
            }
            return wrappers.Count > 0 && wrappers.Count == (int)leaseCount.GetValue(entry);
        }

        static void Collect(object wrapper, Texture2D texture, HashSet<object> owners)
        {
            if (wrapper != null && object.ReferenceEquals(wrapperTexture.GetValue(wrapper), texture))
                owners.Add(wrapper);
        }

        /// <summary>
        /// Runs before a lookup by name, so a caller asking the loader for a released texture gets
        /// a restored, readable one.
        /// </summary>
        static void BeforeAcquiring(string __0)
        {
            Resident item;
            if (__0 != null && Names.TryGetValue(__0, out item))
                Restore(item);
        }

        static void BeforeReading(object __instance)
        {
            // Skips the reflection read when nothing is resident.
            if (Names.Count != 0)
                BeforeAcquiring(wrapperName.GetValue(__instance) as string);
        }

        static void AfterUnload(object __instance, bool __result)
        {
            Resident item;
            // Only an unload that reported success drops the record and closes its backing.
            if (__result && Residents.TryGetValue(__instance, out item))
                Forget(item);
        }

        static void Forget(Resident item)
        {
            Residents.Remove(item.Entry);
            Names.Remove(item.Name);
            CloseBacking(item);
        }

        /// <summary>
        /// Safe to call more than once; bytes are subtracted only for records that were counted in
        /// activeBytes.
        /// </summary>
        static void CloseBacking(Resident item)
        {
            if (item.BackingClosed)
                return;
            item.Backing.Dispose();
            item.BackingClosed = true;
            if (item.Accounted)
                activeBytes -= item.Backing.Bytes;
        }

        /// <summary>
        /// Copies every instruction and points the single masterTextureLimit setter call at
        /// SetTextureLimit, which takes the same int argument, so the stack is unchanged. Zero or
        /// several matches abort the whole setup.
        /// </summary>
        static IEnumerable<CodeInstruction> TrackQualityLimit(IEnumerable<CodeInstruction> source)
        {
            var setter = typeof(QualitySettings).GetProperty("masterTextureLimit").GetSetMethod();
            var result = new List<CodeInstruction>(source.Select(instruction => new CodeInstruction(instruction)));
            var matches = result.Where(instruction => instruction.Calls(setter)).ToList();
            if (matches.Count != 1)
                throw new NotSupportedException("KSP changed the texture quality call site.");
            matches[0].opcode = OpCodes.Call;
            matches[0].operand = AccessTools.DeclaredMethod(typeof(CloudRenderTextureBacking), "SetTextureLimit");
            return result;
        }

        /// <param name="limit">The texture limit KSP is about to apply.</param>
        static void SetTextureLimit(int limit)
        {
            // A resident whose recorded limit differs is restored first; for example, one released
            // at limit 0 is restored when KSP applies 1.
            foreach (var item in Residents.Values)
                if (limit != item.Limit)
                    Restore(item);
            QualitySettings.masterTextureLimit = limit;
        }

        /// <summary>
        /// Rebuilds a readable texture and swaps it in for the entry, every owning wrapper and
        /// every material slot that held the old texture. The record stays in Residents and Names
        /// with Restored set, so it is neither restored nor released again until the unload removes
        /// it.
        /// </summary>
        static void Restore(Resident item)
        {
            if (item.Restored)
                return;
            HashSet<object> wrappers;
            // If the holders cannot all be found, the texture stays released and the error is only
            // logged.
            if (!OwnersMatch(item.Entry, item.Texture, out wrappers))
            {
                Debug.LogError("[QUAMEVIK EVE Backing] Could not recover every texture owner for " + item.Name);
                return;
            }
            var bindings = new List<KeyValuePair<Material, int>>();
            var names = new List<int>();
            // Material slots are collected before restoring, because once the swap is made they
            // could no longer be found by the old texture.
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (material == null || material.shader == null)
                    continue;
                names.Clear();
                material.GetTexturePropertyNameIDs(names);
                foreach (var identifier in names)
                    if (object.ReferenceEquals(material.GetTexture(identifier), item.Texture))
                        bindings.Add(new KeyValuePair<Material, int>(material, identifier));
            }
            var restored = item.Backing.Restore(item.Texture);
            try
            {
                Assign(item.Entry, wrappers, bindings, restored);
            }
            catch
            {
                // If the swap fails partway, the old texture is assigned back and the new one
                // destroyed before the exception is rethrown, leaving the record unrestored.
                try { Assign(item.Entry, wrappers, bindings, item.Texture); }
                finally { Destroy(restored); }
                throw;
            }
            item.Restored = true;
            CloseBacking(item);
            // The old GPU-only texture is destroyed only after every reference to it has been
            // replaced.
            Destroy(item.Texture);
            item.Texture = restored;
            Debug.Log("[QUAMEVIK EVE Backing] Restored readable mip data for " + item.Name);
        }

        static void Assign(object entry, HashSet<object> wrappers, List<KeyValuePair<Material, int>> bindings, Texture2D texture)
        {
            entryTexture.SetValue(entry, texture);
            foreach (var owner in wrappers)
                wrapperTexture.SetValue(owner, texture);
            foreach (var bind in bindings)
                bind.Key.SetTexture(bind.Value, texture);
        }

        void OnApplicationQuit()
        {
            if (!installed)
                return;
            // Closes all open backings so activeBytes in the log shows only what stayed open,
            // which is zero when every close succeeds.
            foreach (var item in Residents.Values)
                CloseBacking(item);
            Residents.Clear();
            Names.Clear();
            PendingVolumes.Clear();
            ScannedVolumes.Clear();
            Debug.Log("[QUAMEVIK EVE Backing] Total CPU payloads released " + releasedBytes
                + ", peak simultaneously released " + peakBytes + ", backing bytes after shutdown " + activeBytes);
        }

        /// <summary>
        /// One released texture: its loader entry, current texture, open backing, and the quality
        /// limit in force when it was released.
        /// </summary>
        sealed class Resident
        {
            internal readonly string Name;
            internal readonly object Entry;
            internal Texture2D Texture;
            internal readonly CloudCompressedBacking Backing;
            internal readonly int Limit;
            internal bool Restored, BackingClosed, Accounted;

            internal Resident(string name, object entry, Texture2D texture, CloudCompressedBacking backing)
            {
                Name = name;
                Entry = entry;
                Texture = texture;
                Backing = backing;
                Limit = QualitySettings.masterTextureLimit;
            }
        }
    }
}

/*
 * Defers loading of ShineFix mask images for integrations whose gate files are absent, and decodes
 * a mask from the KSPCommunityFixes texture cache only when something asks for it. At startup it
 * admits mask folders, indexes the matching cache rows, and patches the KSPCF fast loader so its
 * file enumeration hides those masks and parks them in Pending. Prefixes on the GameDatabase
 * texture lookups then load a pending mask on its first request and register it in both the
 * database and KSPCF's URL index. A prefix on the cache writer marks still-pending records as
 * loaded, and the number never requested is logged at quit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Quamevik.Menu;
using UnityEngine;

namespace Ralnotra.Loading
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class ShineFixDormantMasks : MonoBehaviour
    {
        const string Owner = "ralnotra.shinefix.dormant-masks";
        const string Log = "[RALNOTRA ShineFix Masks] ";
        const string Folder = "000_ShineFixDynamic";

        /// <summary>
        /// Maps each admitted Masks folder URL relative to GameData, such as
        /// 000_ShineFixDynamic/X/Masks, to the full paths of its PNGs; keys compare
        /// case-insensitively.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> Eligible =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filtered list per directory object, so both patched enumeration sites get the same list
        /// and deferral runs once per folder.
        /// </summary>
        static readonly Dictionary<UrlDir, List<UrlDir.UrlFile>> Filtered = new Dictionary<UrlDir, List<UrlDir.UrlFile>>();
        /// <summary>
        /// Deferred files keyed by database URL; an entry leaves when it is loaded or found already
        /// indexed, and whatever remains at quit is counted.
        /// </summary>
        static readonly Dictionary<string, UrlDir.UrlFile> Pending =
            new Dictionary<string, UrlDir.UrlFile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache rows keyed by row name, which is the texture URL; only rows for admitted folders
        /// that pass the size checks are kept.
        /// </summary>
        static readonly Dictionary<string, CachedAsset> Cached =
            new Dictionary<string, CachedAsset>(StringComparer.OrdinalIgnoreCase);
        static MethodInfo decode, cacheEnabled;
        static FieldInfo textureIndex, databaseTextures, textureCacheData, cacheRecordLoaded;
        static int gameThread;
        /// <summary>
        /// The GameDatabase root that VisibleFiles saw last; when the root changes, Filtered and
        /// Pending are cleared.
        /// </summary>
        static UrlDir databaseRoot;
        /// <summary>
        /// The root TextureReplacer last applied its defaults to; LoadMask copies its filter
        /// upgrade only when this equals databaseRoot.
        /// </summary>
        static UrlDir textureReplacerRoot;

        void Awake()
        {
            var harmony = new Harmony(Owner);
            try
            {
                // Every early return comes before anything is patched, so a missing option,
                // folder, ShineFix or KSPCF leaves the game untouched.
                if (!StartupOptions.Enabled("texture-route")) return;
                string data = Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"));
                Type probe = AccessTools.TypeByName("ShineFix.IntegrationFileProbe");
                if (!Directory.Exists(Path.Combine(data, Folder)) || probe == null) return;
                Type loader = AccessTools.TypeByName("KSPCommunityFixes.Performance.KSPCFFastLoader");
                if (loader == null) return;
                var assets = AccessTools.DeclaredMethod(loader, "FastAssetLoader");
                // The loading loop runs inside the iterator's MoveNext, so that is the method
                // transpiled later.
                var enumerator = assets == null ? null : AccessTools.EnumeratorMoveNext(assets);
                Type description = loader.GetNestedType("CachedTextureInfo", BindingFlags.Public | BindingFlags.NonPublic);
                var write = AccessTools.DeclaredMethod(loader, "WriteTextureCache", Type.EmptyTypes);
                cacheEnabled = AccessTools.PropertyGetter(loader, "TextureCacheEnabled");
                if (enumerator == null || description == null || write == null || cacheEnabled == null)
                    throw new NotSupportedException("The KSPCF asset loader contract changed.");
                // The second parameter is an out Texture2D, hence the by-ref type in the lookup.
                decode = AccessTools.DeclaredMethod(description, "TryCreateTexture",
                    new[] { typeof(byte[]), typeof(Texture2D).MakeByRefType() });
                if (decode == null || decode.ReturnType != typeof(bool))
                    throw new NotSupportedException("The KSPCF cached texture decoder changed.");
                // Each field must have exactly the expected type, so a renamed or retyped member
                // throws here instead of failing on a cast later.
                textureIndex = AssetField(loader, "texturesByUrl", typeof(Dictionary<string, GameDatabase.TextureInfo>));
                databaseTextures = AssetField(typeof(GameDatabase), "databaseTexture", typeof(List<GameDatabase.TextureInfo>));
                textureCacheData = AssetField(loader, "textureCacheData",
                    typeof(Dictionary<,>).MakeGenericType(typeof(string), description));
                cacheRecordLoaded = AssetField(description, "loaded", typeof(bool));
                BuildAdmission(data);
                // If there is nothing to defer or nothing cached, nothing is patched.
                if (Eligible.Count == 0) return;
                IndexCache(Path.Combine(data, "KSPCommunityFixes", "PluginData", "TextureCache"), description);
                if (Cached.Count == 0) return;
                // Captured before patching so LoadMask can tell lookups on this thread apart from
                // lookups on other threads.
                gameThread = Thread.CurrentThread.ManagedThreadId;
                // A missing TextureReplacer is fine, but if one is present with a changed method,
                // the exception unpatches everything.
                BindTextureReplacer(harmony);
                // Each prefix acts only on URLs under the ShineFix folder; all other lookups pass
                // through unchanged.
                PatchLookup(harmony, "GetTexture", "BeforeAbsoluteLookup", typeof(string), typeof(bool));
                PatchLookup(harmony, "GetTextureInfo", "BeforeAbsoluteLookup", typeof(string));
                PatchLookup(harmony, "GetTextureFile", "BeforeAbsoluteLookup", typeof(string));
                PatchLookup(harmony, "GetTextureIn", "BeforeRelativeLookup", typeof(string), typeof(string), typeof(bool));
                PatchLookup(harmony, "GetTextureInfoIn", "BeforeRelativeLookup", typeof(string), typeof(string));
                harmony.Patch(enumerator, transpiler: new HarmonyMethod(typeof(ShineFixDormantMasks), "ReplaceFileEnumeration"));
                harmony.Patch(write, prefix: new HarmonyMethod(typeof(ShineFixDormantMasks), "KeepDeferredCacheFiles"));
                Application.quitting += Report;
                Debug.Log(Log + "Armed " + Eligible.Values.Sum(paths => paths.Count)
                    + " images in " + Eligible.Count + " absent integrations.");
            }
            catch (Exception error)
            {
                // Unpatching by owner id rolls back whichever patches were applied before the
                // failure.
                harmony.UnpatchAll(Owner);
                Debug.LogWarning(Log + error);
            }
            finally
            {
                Destroy(this);
            }
        }

        static void PatchLookup(Harmony harmony, string name, string prefix, params Type[] signature)
        {
            var method = AccessTools.DeclaredMethod(typeof(GameDatabase), name, signature);
            if (method == null) throw new MissingMethodException(typeof(GameDatabase).FullName, name);
            // Priority.First runs this prefix ahead of other prefixes on the same method, so the
            // mask is registered before they or the original body search for it.
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(ShineFixDormantMasks), prefix) { priority = Priority.First });
        }

        static void BindTextureReplacer(Harmony harmony)
        {
            Type replacer = AccessTools.TypeByName("TextureReplacer.Replacer");
            if (replacer == null) return;
            var loader = AccessTools.DeclaredMethod(replacer, "LoadDefaultTextures", Type.EmptyTypes);
            if (loader == null) throw new MissingMethodException(replacer.FullName, "LoadDefaultTextures");
            // The transpiler only validates the method; the postfix records the database root the
            // defaults ran on.
            harmony.Patch(loader,
                postfix: new HarmonyMethod(typeof(ShineFixDormantMasks), "AfterTextureDefaults"),
                transpiler: new HarmonyMethod(typeof(ShineFixDormantMasks), "VerifyTextureDefaults"));
        }

        /// <summary>
        /// Returns the code unchanged after checking that LoadDefaultTextures still reads
        /// databaseTexture and has a constant 1 right after the filterMode read and a constant 2
        /// just before the setter five instructions on. In Unity's FilterMode these are Bilinear
        /// and Trilinear, the upgrade that LoadMask repeats for masks loaded after this ran.
        /// </summary>
        static IEnumerable<CodeInstruction> VerifyTextureDefaults(IEnumerable<CodeInstruction> source)
        {
            var instructions = source.ToList();
            var getFilter = AccessTools.PropertyGetter(typeof(Texture), "filterMode");
            var setFilter = AccessTools.PropertySetter(typeof(Texture), "filterMode");
            int read = instructions.FindIndex(instruction => instruction.Calls(getFilter));
            if (!instructions.Any(instruction => instruction.LoadsField(databaseTextures))
                || read < 0 || read + 5 >= instructions.Count
                || instructions[read + 1].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_1
                || instructions[read + 4].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_2
                || !instructions[read + 5].Calls(setFilter))
                throw new NotSupportedException("TextureReplacer changed its texture defaults.");
            return instructions;
        }

        static void AfterTextureDefaults()
        {
            textureReplacerRoot = GameDatabase.Instance.root;
        }

        static void IndexCache(string directory, Type descriptor)
        {
            string file = Path.Combine(directory, "textureData.json");
            // The whole cache is ignored while a progressMarker file sits beside it; after a V2
            // first line, each line is one JSON row.
            if (!File.Exists(file) || File.Exists(Path.Combine(directory, "progressMarker"))) return;
            using (var rows = File.OpenText(file))
            {
                if (rows.ReadLine() != "V2") return;
                string line;
                while ((line = rows.ReadLine()) != null)
                {
                    var row = JsonUtility.FromJson<CacheRow>(line);
                    // Normal maps and unreadable textures are never deferred.
                    if (row == null || string.IsNullOrEmpty(row.name) || row.normal || !row.readable) continue;
                    int split = row.name.LastIndexOf('/');
                    // The row name minus its last segment must be an admitted folder:
                    // 000_ShineFixDynamic/X/Masks/glow maps to 000_ShineFixDynamic/X/Masks.
                    if (split < 0 || !Eligible.ContainsKey(row.name.Substring(0, split))) continue;
                    string bytes = Path.Combine(directory, row.id.ToString(CultureInfo.InvariantCulture));
                    int expected = CacheBytes(row.width, row.height, row.mipCount);
                    // The byte file named after the row id must exist and have exactly the size
                    // computed from the row; otherwise the row is skipped.
                    if (expected == 0 || !File.Exists(bytes) || new FileInfo(bytes).Length != expected) continue;
                    // The same line is parsed again into KSPCF's own descriptor type so that its
                    // decoder can be invoked on it; a later row with the same name replaces an
                    // earlier one.
                    Cached[row.name] = new CachedAsset
                    {
                        Row = row,
                        Path = bytes,
                        Descriptor = JsonUtility.FromJson(line, descriptor),
                    };
                }
            }
        }

        /// <summary>
        /// Adds 16 bytes per 4x4 block for each mip, halving both sides but never below 1;
        /// out-of-range input returns 0, which callers treat as invalid. For 256x128 with 3 mips,
        /// 64*32*16 = 32768, then 8192, then 2048, for a total of 43008.
        /// </summary>
        static int CacheBytes(int width, int height, int mips)
        {
            // These caps keep the sum inside int: 8192x8192 over 14 mips stays below about 90
            // million.
            if (width < 1 || height < 1 || width > 8192 || height > 8192 || mips < 1 || mips > 14)
                return 0;
            int result = 0;
            for (int mip = 0; mip < mips; mip++)
            {
                result += ((width + 3) / 4) * ((height + 3) / 4) * 16;
                width = Math.Max(width / 2, 1);
                height = Math.Max(height / 2, 1);
            }
            return result;
        }

        /// <summary>
        /// This run never loaded the deferred masks, so their records are marked loaded before
        /// KSPCF writes the cache. The non-generic indexer yields null for a URL that has no
        /// record.
        /// </summary>
        static void KeepDeferredCacheFiles(object __instance)
        {
            var records = (System.Collections.IDictionary)textureCacheData.GetValue(__instance);
            if (records == null) return;
            foreach (UrlDir.UrlFile candidate in Pending.Values)
            {
                object record = records[candidate.url];
                if (record != null) cacheRecordLoaded.SetValue(record, true);
            }
        }

        static FieldInfo AssetField(Type asset, string name, Type fieldType)
        {
            var field = AccessTools.DeclaredField(asset, name);
            if (field == null || field.FieldType != fieldType)
                throw new MissingFieldException(asset.FullName, name);
            return field;
        }

        /// <summary>
        /// Admits a folder only if it has Integration.cfg, Optics.cfg and a Masks directory, and
        /// its manifest holds exactly one node, SHINEFIX_INTEGRATION, with an id and at least one
        /// file gate.
        /// </summary>
        static void BuildAdmission(string root)
        {
            foreach (string integration in Directory.GetDirectories(Path.Combine(root, Folder)))
            {
                string manifest = Path.Combine(integration, "Integration.cfg");
                string profiles = Path.Combine(integration, "Optics.cfg");
                string masks = Path.Combine(integration, "Masks");
                if (!File.Exists(manifest) || !File.Exists(profiles) || !Directory.Exists(masks)) continue;
                ConfigNode manifestConfig = ConfigNode.Load(manifest, true);
                if (manifestConfig == null || manifestConfig.nodes.Count != 1) continue;
                ConfigNode node = manifestConfig.GetNode("SHINEFIX_INTEGRATION");
                if (node == null) continue;
                string id = node.GetValue("id");
                var gates = node.GetValues("file");
                // Every gate file must be missing; one present file or one malformed gate path
                // means this folder's masks load normally.
                if (string.IsNullOrEmpty(id) || gates.Length == 0
                    || !gates.All(file => ProbeMissing(root, file))) continue;
                ConfigNode profileConfig = ConfigNode.Load(profiles, true);
                if (profileConfig == null || profileConfig.nodes.Count == 0) continue;
                bool enabled = true;
                foreach (ConfigNode profile in profileConfig.nodes)
                {
                    string required = profile.GetValue("needs");
                    // The needs value is split on commas, trimmed and compared ignoring case; a
                    // single profile that is not SHINEFIX_PROFILE or lacks the id disables the
                    // whole folder.
                    if (profile.name != "SHINEFIX_PROFILE" || required == null
                        || !required.Split(',').Any(part => string.Equals(part.Trim(), id, StringComparison.OrdinalIgnoreCase)))
                    {
                        enabled = false;
                        break;
                    }
                }
                if (!enabled) continue;
                var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Files are grouped by name without extension, and any group with more than one
                // member is dropped entirely: glow.png next to glow.dds defers neither.
                var uniqueFiles = from siblings in Directory.EnumerateFiles(masks)
                                .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
                            where siblings.Count() == 1
                            select siblings.First();
                foreach (string asset in uniqueFiles)
                {
                    string extension = Path.GetExtension(asset);
                    if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
                        urls.Add(Path.GetFullPath(asset));
                }
                if (urls.Count == 0) continue;
                // Keys are relative URLs, matched later against UrlDir.url and against the prefix
                // of cache row names.
                Eligible.Add(Url(root, masks), urls);
            }
        }

        /// <summary>
        /// True when the gate's directory is absent or holds no non-empty file matching the name,
        /// which may be a wildcard pattern. Empty, rooted or parent-escaping paths, and wildcards
        /// in the directory part, return false, so such gates never count as missing.
        /// </summary>
        static bool ProbeMissing(string root, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path)
                || path.Split('/', '\\').Any(part => part == "..")) return false;
            string name = Path.GetFileName(path);
            string parent = Path.Combine(root, Path.GetDirectoryName(path));
            if (name.Length == 0 || parent.IndexOfAny(new[] { '*', '?' }) >= 0) return false;
            return !Directory.Exists(parent)
                || !Directory.EnumerateFiles(parent, name).Any(file => new FileInfo(file).Length > 0);
        }

        /// <summary>
        /// Strips the root and one separator and turns backslashes into slashes, so
        /// root\000_ShineFixDynamic\X\Masks becomes 000_ShineFixDynamic/X/Masks; path must start
        /// with root.
        /// </summary>
        static string Url(string root, string path)
        {
            return path.Substring(root.Length + 1).Replace('\\', '/');
        }

        /// <summary>
        /// Swaps the loader's UrlDir.files getter calls for VisibleFiles, which takes the directory
        /// already on the stack; any count other than two aborts the whole install.
        /// </summary>
        static IEnumerable<CodeInstruction> ReplaceFileEnumeration(IEnumerable<CodeInstruction> instructions)
        {
            var directoryFiles = AccessTools.PropertyGetter(typeof(UrlDir), "files");
            var visibleFiles = AccessTools.DeclaredMethod(typeof(ShineFixDormantMasks), "VisibleFiles");
            var source = instructions.ToList();
            int replaced = 0;
            foreach (var instruction in source)
            {
                if (!instruction.Calls(directoryFiles)) continue;
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = visibleFiles;
                replaced++;
            }
            if (replaced != 2) throw new NotSupportedException("KSPCF changed its file enumeration.");
            return source;
        }

        static List<UrlDir.UrlFile> VisibleFiles(UrlDir directory)
        {
            // Every other directory, and an admitted one while KSPCF's texture cache is disabled,
            // gets its real list back.
            if (!string.Equals(directory.name, "Masks", StringComparison.OrdinalIgnoreCase)) return directory.files;
            HashSet<string> sources;
            if (!Eligible.TryGetValue(directory.url, out sources)) return directory.files;
            if (!(bool)cacheEnabled.Invoke(null, null)) return directory.files;
            UrlDir current = GameDatabase.Instance.root;
            // A new root brings a new tree of UrlDir objects, so lists and pending entries tied to
            // the old tree are discarded.
            if (!ReferenceEquals(databaseRoot, current))
            {
                Filtered.Clear();
                Pending.Clear();
                databaseRoot = current;
            }
            List<UrlDir.UrlFile> visible;
            // The second enumeration site receives the list the first one built, so each file is
            // deferred only once.
            if (Filtered.TryGetValue(directory, out visible)) return visible;
            visible = new List<UrlDir.UrlFile>(directory.files.Count);
            foreach (UrlDir.UrlFile file in directory.files)
            {
                CachedAsset cached;
                // Deferred only if it is an admitted PNG with a cache row whose size and time
                // still match; the Pending check also keeps Add from throwing on a repeated URL.
                if (sources.Contains(file.fullPath) && !Pending.ContainsKey(file.url)
                    && Cached.TryGetValue(file.url, out cached) && MatchesSource(cached.Row, file.fullPath))
                {
                    Pending.Add(file.url, file);
                    continue;
                }
                visible.Add(file);
            }
            Filtered.Add(directory, visible);
            return visible;
        }

        /// <summary>
        /// The size must equal the file length, and the time must equal the later of the creation
        /// and last-write times as a UTC file time, so any rewrite of the PNG breaks the match.
        /// </summary>
        static bool MatchesSource(CacheRow descriptor, string source)
        {
            var info = new FileInfo(source);
            return info.Exists && info.Length == descriptor.size
                && Math.Max(info.CreationTimeUtc.ToFileTimeUtc(), info.LastWriteTimeUtc.ToFileTimeUtc()) == descriptor.time;
        }

        static void BeforeAbsoluteLookup(string __0)
        {
            // __0 is the lookup's first argument, the texture URL.
            if (__0 != null && __0.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase)) LoadMask(__0);
        }

        static void BeforeRelativeLookup(string __0, string __1)
        {
            if (__0 == null || __1 == null) return;
            // With no slash in the first argument, the second is treated as an absolute URL;
            // otherwise, for example, 000_ShineFixDynamic/X/Masks/a with b becomes
            // 000_ShineFixDynamic/X/Masks/b.
            int slash = __0.LastIndexOf('/');
            if (slash < 0) BeforeAbsoluteLookup(__1);
            else if (__0.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase))
                LoadMask(__0.Substring(0, slash + 1) + __1);
        }

        static void LoadMask(string url)
        {
            // Texture creation and the static dictionaries are limited to the startup thread;
            // lookups on other threads fall through to the normal search.
            if (Thread.CurrentThread.ManagedThreadId != gameThread) return;
            UrlDir.UrlFile record;
            if (!Pending.TryGetValue(url, out record)) return;
            try
            {
                var index = (System.Collections.IDictionary)textureIndex.GetValue(null);
                // If KSPCF already indexed this URL, the entry is dropped without loading a second
                // copy.
                if (index != null && index.Contains(record.url))
                {
                    Pending.Remove(url);
                    return;
                }
                var cached = Cached[url];
                Texture2D texture = LoadTexture(record, cached);
                // Repeats TextureReplacer's Bilinear-to-Trilinear upgrade only when its defaults
                // ran on this same database root.
                if (ReferenceEquals(databaseRoot, textureReplacerRoot) && texture.filterMode == FilterMode.Bilinear)
                    texture.filterMode = FilterMode.Trilinear;
                var info = new GameDatabase.TextureInfo(record, texture, cached.Row.normal, cached.Row.readable, true) { name = record.url };
                info.texture.name = record.url;
                // Registering in both the list and KSPCF's URL index lets the triggering lookup
                // find the texture and lets later calls stop at the index check.
                GameDatabase.Instance.databaseTexture.Add(info);
                if (index != null) index[record.url] = info;
                // Removal comes last, so a load that throws leaves the URL pending and a later
                // lookup tries again.
                Pending.Remove(url);
                Debug.Log(Log + "Loaded on demand " + url);
            }
            catch (Exception error)
            {
                Debug.LogWarning(Log + url + ": " + error);
            }
        }

        static Texture2D LoadTexture(UrlDir.UrlFile file, CachedAsset cached)
        {
            // Checked again because the PNG may have changed since VisibleFiles deferred it.
            if (MatchesSource(cached.Row, file.fullPath))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(cached.Path);
                    if (bytes.Length == CacheBytes(cached.Row.width, cached.Row.height, cached.Row.mipCount))
                    {
                        // Reflection passes the out parameter through args, so args[1] holds the
                        // texture after the call.
                        object[] args = { bytes, null };
                        if ((bool)decode.Invoke(cached.Descriptor, args) && args[1] is Texture2D)
                            return (Texture2D)args[1];
                    }
                }
                catch (IOException)
                {
                }
                catch (TargetInvocationException)
                {
                }
            }
            // Fallback path: LoadImage may change the size and format to fit the PNG, and false
            // keeps the texture readable.
            var texture = new Texture2D(cached.Row.width, cached.Row.height,
                TextureFormat.DXT5, cached.Row.mipCount > 1);
            if (texture.LoadImage(File.ReadAllBytes(file.fullPath), false)) return texture;
            // The unused texture is destroyed before the exception reaches LoadMask's catch, which
            // logs it.
            Destroy(texture);
            throw new InvalidDataException("The source PNG could not be loaded.");
        }

        static void Report()
        {
            // A nonzero count means those masks were never requested and so never loaded.
            Debug.Log(Log + "Images never requested " + Pending.Count + ".");
        }

        /// <summary>
        /// JsonUtility fills these public fields by name and leaves absent ones at their defaults,
        /// which is why a row without a name is skipped.
        /// </summary>
        [Serializable]
        sealed class CacheRow
        {
            public string name;
            public uint id;
            public long size;
            public long time;
            public int width;
            public int height;
            public int mipCount;
            public bool readable;
            public bool normal;
        }

        /// <summary>
        /// Descriptor is KSPCF's own parsed row, the instance TryCreateTexture is invoked on; Path
        /// is the row's byte file.
        /// </summary>
        sealed class CachedAsset
        {
            internal CacheRow Row;
            internal object Descriptor;
            internal string Path;
        }
    }
}

/*
 * Loads the stock expansion asset bundles straight from their local files. It prefers a prepared
 * cache entry keyed by the source file's MD5, then the source file, and falls back to the loader's
 * own enumerator. Awake installs two Harmony postfixes. The first is on CacheStore.Resolve: after
 * a miss it can answer from a store built for another engine string named in the bundle's
 * manifest. The second is on BundleLoader.LoadAssetBundle and swaps the returned enumerator for
 * LoadLocalBundle. Awake fills expansionRoot, cacheRoot and enginePrefix before patching, so both
 * postfixes can read them. QuamevikCommunityOwnership decides whether a feature stands down
 * because KSPCommunityFixes supplies an equivalent.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Awake destroys this component in its finally block, so Awake is its only entry point. The
/// patches it installs stay in place after the component is gone.
/// </summary>
[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class StockDlcFileLoad : MonoBehaviour
{
    /// <summary>
    /// Harmony ID for both patches. The catch in Awake unpatches everything under this ID, so a
    /// failure after the first Patch leaves neither postfix in place.
    /// </summary>
    const string Owner = "stockoverengineering.dlc-file-load";
    const string LogPrefix = "[QUAMEVIK DLC File] ";
    /// <summary>
    /// Longest time LoadLocalBundle yields frames waiting for the cache builder. At a Stopwatch
    /// frequency of 10,000,000 ticks per second, that is a 12,500,000-tick deadline.
    /// </summary>
    const double CacheWaitSeconds = 1.25;
    /// <summary>
    /// The module holding BundleLoader must have this exact version ID, or Awake throws before
    /// anything is patched.
    /// </summary>
    static readonly Guid ReviewedBuild = new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba");
    /// <summary>
    /// The only keys for which ReuseExactCache will look in a store with a different engine string.
    /// Matching is ordinal, so a key differing only in case does not qualify.
    /// </summary>
    static readonly HashSet<string> ReviewedStockBundles = new HashSet<string>(StringComparer.Ordinal)
    {
        "3ff5fe590f6bc5c0baef26e251cedcd5",
        "641943d8d20d73e7f3690311bf3a2fd0",
        "1d11b347256d4635a9cb2e4a8c12fe3a",
    };
    /// <summary>
    /// One CacheStore per engine string read from a manifest. Each is created on first need and
    /// reused afterwards, and every access happens under a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<string, DlcCacheFix.CacheStore> CompatibleStores =
        new Dictionary<string, DlcCacheFix.CacheStore>(StringComparer.Ordinal);
    /// <summary>
    /// Per-thread re-entry guard. Any nested run of ReuseExactCache on the same thread, such as one
    /// reached through store.TryResolve, returns without doing work.
    /// </summary>
    [ThreadStatic] static bool checkingCompatibleCache;
    static string expansionRoot, cacheRoot, enginePrefix;

    void Awake()
    {
        if (!Quamevik.Menu.StartupOptions.Enabled("loading"))
        {
            Quamevik.Menu.StartupOptions.Disarm(this);
            return;
        }
        var harmony = new Harmony(Owner);
        try
        {
            // Setting QUAMEVIK_DLC_FILE_LOAD to exactly "0" skips patching; any other value leaves the
            // feature on.
            if (Environment.GetEnvironmentVariable("QUAMEVIK_DLC_FILE_LOAD") == "0") return;
            if (!QuamevikCommunityOwnership.Available("Stock.DlcFileLoad")) return;
            if (typeof(Expansions.BundleLoader).Module.ModuleVersionId != ReviewedBuild)
                throw new NotSupportedException("Unreviewed DLC loader build");
            var enumerator = AccessTools.DeclaredMethod(
                typeof(Expansions.BundleLoader),
                "LoadAssetBundle",
                new Type[] { typeof(String), typeof(String) });
            // Rejects the method if it is missing, returns the wrong type, or already carries
            // patches from any owner, so this postfix is never stacked onto someone else's.
            if (enumerator == null ||
                enumerator.ReturnType != typeof(IEnumerator) ||
                Harmony.GetPatchInfo(enumerator) != null)
                throw new NotSupportedException("DLC enumerator is unavailable or already patched");
            var resolve = AccessTools.DeclaredMethod(
                typeof(DlcCacheFix.CacheStore),
                "Resolve",
                new Type[] { typeof(String), typeof(String).MakeByRefType() });
            if (resolve == null ||
                resolve.ReturnType != typeof(bool) ||
                Harmony.GetPatchInfo(resolve) != null)
                throw new NotSupportedException("DLC cache lookup is unavailable or already patched");
            // Both roots are normalised with GetFullPath, so FindSource and ReuseExactCache can
            // compare them as plain case-insensitive strings.
            expansionRoot = Path.GetFullPath(Path.Combine(
                KSPUtil.ApplicationRootPath,
                "GameData/SquadExpansion"));
            cacheRoot = Path.GetFullPath(Path.Combine(
                KSPUtil.ApplicationRootPath,
                "KerbalOverEngineering-cache/DLC-LZ4-v2"));
            // A manifest's engine string must start with this prefix and have exactly 64
            // characters after it.
            enginePrefix = Application.unityVersion + "|mods=";
            harmony.Patch(resolve, postfix: new HarmonyMethod(
                typeof(StockDlcFileLoad), nameof(ReuseExactCache)));
            harmony.Patch(enumerator, postfix: new HarmonyMethod(
                typeof(StockDlcFileLoad), nameof(WrapLocalBundle)));
            Debug.Log("[QUAMEVIK DLC File] installed");
        }
        catch (Exception e)
        {
            // Undoes a partial install, e.g. Resolve patched but the enumerator patch throwing.
            // The exception message is then logged as a warning.
            harmony.UnpatchAll(Owner);
            Debug.LogWarning(LogPrefix + e.Message);
        }
        finally
        {
            Destroy(this);
        }
    }

    /// <summary>
    /// Postfix on Resolve, where __0 is the key, __1 the resolved path and __result the hit flag.
    /// It acts only on a miss for a listed key, in a store rooted at cacheRoot, when not already
    /// nested. It then reads the key's .manifest and looks the key up in a store for the engine
    /// string recorded there. On success it turns the miss into a hit with that store's path.
    /// </summary>
    static void ReuseExactCache(
        DlcCacheFix.CacheStore __instance,
        String __0,
        ref String __1,
        ref Boolean __result)
    {
        if (__result || checkingCompatibleCache ||
            !ReviewedStockBundles.Contains(__0) ||
            !String.Equals(__instance.Root, cacheRoot, StringComparison.OrdinalIgnoreCase)) return;
        checkingCompatibleCache = true;
        try
        {
            var info = new FileInfo(__instance.BundlePath(__0) + ".manifest");
            // A missing manifest, or one over 4096 bytes, is never read, and the miss stands.
            if (!info.Exists || info.Length > 4096) return;
            var lines = File.ReadAllLines(info.FullName);
            if (lines.Length != 5 || lines[1] == __instance.Engine ||
                lines[2] != __0 || !lines[1].StartsWith(enginePrefix, StringComparison.Ordinal) ||
                lines[1].Length != enginePrefix.Length + 64)
                return;
            DlcCacheFix.CacheStore store;
            // The check and the Add happen under one lock, so two threads cannot both create and
            // add a store for the same engine string.
            lock (CompatibleStores)
            {
                if (!CompatibleStores.TryGetValue(lines[1], out store))
                {
                    store = new DlcCacheFix.CacheStore(cacheRoot, lines[1]);
                    CompatibleStores.Add(lines[1], store);
                }
            }
            String path;
            // On a miss, __result stays false and __1 is left as Resolve set it.
            if (store.TryResolve(__0, out path))
            {
                __1 = path;
                __result = true;
            }
        }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
        finally { checkingCompatibleCache = false; }
    }

    /// <summary>
    /// Postfix on LoadAssetBundle, where __0 is the bundle name and __1 the folder URL prefix.
    /// Unrecognised names and bundles already loaded keep the original enumerator. Otherwise
    /// LoadLocalBundle replaces it and holds the original as a fallback, with folder plus name as
    /// the URL it records.
    /// </summary>
    internal static void WrapLocalBundle(String __0, String __1, ref IEnumerator __result)
    {
        var source = FindSource(__0, __1);
        if (source == null || Expansions.BundleLoader.IsBundleLoaded(__0)) return;
        __result = LoadLocalBundle(__result, __0, __1 + __0, source);
    }

    /// <summary>
    /// Only three names map to a folder; any other name returns null. For "serenity_assets" the
    /// expected path is expansionRoot/Serenity/AssetBundles/serenity_assets. That path is returned
    /// only if folder plus name parses as an absolute, non-UNC file URI with no query or fragment,
    /// its local path normalises to the expected path, and the file exists.
    /// </summary>
    static String FindSource(String bundleName, String folder)
    {
        String directory;
        switch (bundleName)
        {
        case "makinghistory_assets":
        case "makinghistory_scene":
            directory = "MakingHistory"; break;
        case "serenity_assets":
            directory = "Serenity"; break;
        default:
            return null;
        }
        var expected = Path.Combine(
            expansionRoot, directory, "AssetBundles", bundleName);
        Uri uri;
        return Uri.TryCreate(folder + bundleName, UriKind.Absolute, out uri) &&
            uri.IsFile && !uri.IsUnc && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
            String.Equals(Path.GetFullPath(uri.LocalPath), expected, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(expected) ? expected : null;
    }

    static IEnumerator LoadLocalBundle(
        IEnumerator original, String name, String originalUrl, String source)
    {
        // Checked again because frames may pass between the postfix and the first MoveNext, and
        // another loader may have loaded the bundle in between.
        if (Expansions.BundleLoader.IsBundleLoaded(name))
        {
            Debug.Log(name + " already loaded - skipping...");
            yield break;
        }
        var begin = Stopwatch.GetTimestamp();
        // The hash is both the cache key and the value stored in ABInfo. The stream stays open,
        // shared for reading, until the using block ends.
        FileStream source_file = VerifySource(source, out var hash);
        AssetBundle bundle = null;
        long size = 0;
        Boolean compressed = false;
        using (source_file)
            if (source_file != null)
            {
                size = source_file.Length;
                var cache_file = OpenPreparedCache(hash);
                var now = Stopwatch.GetTimestamp();
                var deadline = now +
                    (long)(CacheWaitSeconds * Stopwatch.Frequency);
                // Polls once per frame. It stops when a cache file opens, when the builder stops
                // running, or when the deadline passes, whichever comes first.
                while (cache_file == null && DlcCacheFix.CacheBuilder.Running &&
                    Stopwatch.GetTimestamp() < deadline)
                {
                    yield return null;
                    cache_file = OpenPreparedCache(hash);
                }
                using (var prepared = cache_file)
                    if (prepared != null)
                    {
                        // The prepared stream stays open while Unity loads from its path.
                        // compressed becomes true only if that load produced a bundle.
                        var request = OpenBundle(prepared.Name);
                        if (request != null)
                        {
                            yield return request;
                            bundle = request.assetBundle;
                            compressed = bundle != null;
                        }
                    }
                if (!compressed)
                {
                    Debug.Log(LogPrefix + name + " opening source after " +
                        ((Stopwatch.GetTimestamp() - now) * 1000.0 / Stopwatch.Frequency)
                            .ToString("F1") + " ms, builder_running=" + DlcCacheFix.CacheBuilder.Running);
                    // Runs when there was no cache entry, no usable request, or a null bundle. The
                    // log line gives the milliseconds since the wait began.
                    var request = OpenBundle(source);
                    if (request != null)
                    {
                        yield return request;
                        bundle = request.assetBundle;
                    }
                }
            }
        // Also reached when the source could not be hashed. Only then does the original enumerator
        // run, nested as a yielded coroutine; in every other case it is never started.
        if (bundle == null)
        {
            Debug.LogWarning(LogPrefix + name + " falling back to the original loader");
            yield return original;
            yield break;
        }
        var assets = bundle.GetAllAssetNames();
        var scenes = bundle.GetAllScenePaths();
        Register(assets, name, false);
        Register(scenes, name, true);
        Expansions.BundleLoader.loadedBundles.Add(
            bundle.name, new Expansions.BundleLoader.ABInfo(bundle, originalUrl, hash));
        Debug.Log(LogPrefix + name + " bytes=" + size + " assets=" + assets.Length +
            " scenes=" + scenes.Length + " mode=" + (compressed ? "lz4" : "source") +
            " md5=" + DlcCacheFix.CacheStore.Hex(hash) +
            " ms=" + ((Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency)
                .ToString("F1"));
    }

    /// <summary>
    /// Hashes the whole file, leaving the stream at its end. It returns the open stream for the
    /// caller to dispose, or null with hash null after logging an IO, access or crypto error. Any
    /// other exception is rethrown after the stream is disposed.
    /// </summary>
    static FileStream VerifySource(String path, out Byte[] hash)
    {
        hash = null;
        FileStream stream = null;
        try
        {
            stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                256 * 1024, FileOptions.SequentialScan);
            using (var md5 = MD5.Create()) hash = md5.ComputeHash(stream);
            return stream;
        }
        catch (Exception e)
        {
            if (stream != null) stream.Dispose();
            if (!(e is IOException || e is UnauthorizedAccessException ||
                e is CryptographicException)) throw;
            Debug.LogWarning(LogPrefix + Path.GetFileName(path) + " source unavailable. " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// A UnityException becomes a logged null, so the caller moves on to the next option instead of
    /// failing the coroutine.
    /// </summary>
    static AssetBundleCreateRequest OpenBundle(String file)
    {
        try { return AssetBundle.LoadFromFileAsync(file); }
        catch (UnityException e)
        {
            Debug.LogWarning(LogPrefix + Path.GetFileName(file) + " file open failed. " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Nothing is returned until DlcCacheFix's preparation has completed without a fault and a
    /// store exists. After opening the resolved file it resolves the key again. The stream is
    /// returned only if the same path, compared case-insensitively, comes back; otherwise it is
    /// disposed and the result is null.
    /// </summary>
    static FileStream OpenPreparedCache(Byte[] hash)
    {
        var preparation = DlcCacheFix.Patch.Preparation;
        if (preparation == null || !preparation.IsCompleted || preparation.IsFaulted)
            return null;
        var store = DlcCacheFix.Patch.Store;
        if (store == null) return null;
        var key = DlcCacheFix.CacheStore.Hex(hash);
        String path;
        if (!store.TryResolve(key, out path)) return null;
        FileStream result;
        try { result = File.OpenRead(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        String second;
        try
        {
            if (store.TryResolve(key, out second) &&
                String.Equals(path, second, StringComparison.OrdinalIgnoreCase))
                return result;
        }
        catch (Exception) { result.Dispose(); throw; }
        result.Dispose();
        return null;
    }

    /// <summary>
    /// Logs a heading only when there are entries. Each entry is then added to loadedAssets under
    /// its full path, tagged with the bundle name and the scene flag.
    /// </summary>
    static void Register(String[] entries, String name, Boolean scenes)
    {
        if (entries.Length > 0) Debug.Log(scenes ? "Scenes:" : "Assets:");
        foreach (var item in entries)
        {
            Debug.Log(Path.GetFileName(item));
            Expansions.BundleLoader.loadedAssets.Add(
                item, new Expansions.BundleLoader.ABAssetInfo(item, name, scenes));
        }
    }
}

/// <summary>
/// Returns true when KSPCommunityFixes is not loaded, or when the feature has no mapping. Returns
/// false when that assembly defines the mapped type in its Performance or BugFixes namespace. The
/// skip is logged once per feature name.
/// </summary>
internal static class QuamevikCommunityOwnership
{
    static readonly HashSet<string> reported = new HashSet<string>();
    /// <summary>
    /// Scans every loaded assembly each time it is read; there is no caching.
    /// </summary>
    internal static System.Reflection.Assembly Installed =>
        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly =>
            assembly.GetName().Name == "KSPCommunityFixes");

    internal static bool Available(string feature)
    {
        var loaded = Installed;
        if (loaded == null) return true;
        string canonical;
        switch (feature)
        {
        case "Stock.DdsDirectUpload":
        case "Stock.DdsPrefetch":
        case "Stock.PngPipeline":
        case "Stock.DatabaseChildWaitDrain":
        case "Stock.DatabaseReadyAsyncDrain":
        case "Stock.DatabaseFrameBudget":
            canonical = "KSPCFFastLoader"; break;
        case "Stock.DlcLz4Cache":
        case "Stock.DlcEarlyPreparation":
        case "Stock.DlcFileLoad":
            canonical = "ExpansionBundlePreload"; break;
        case "Stock.ExhaustSync":
            canonical = "OptimizedModuleRaycasts"; break;
        case "Stock.PqsNoisePreparation":
            canonical = "ScatterDistribution"; break;
        default:
            return true;
        }
        if (loaded.GetType("KSPCommunityFixes.Performance." + canonical) == null &&
            loaded.GetType("KSPCommunityFixes.BugFixes." + canonical) == null) return true;
        if (reported.Add(feature))
            UnityEngine.Debug.Log("[QUAMEVIK KSPCF] " + feature + " skipped because the upstream package provides " + canonical);
        return false;
    }
}

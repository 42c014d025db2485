/*
 * At game start this recompresses every expansion asset bundle to LZ4 in a cache directory, and
 * redirects the KSPCommunityFixes expansion loader to the cached copies. Awake checks the target
 * loader, scans the bundles and adds a Harmony postfix. Prepare then builds the cache with a
 * bounded number of parallel coroutines, running hashing and cache lookups as background tasks
 * polled once per frame. Each patched load waits until its entry's preparation ends, re-verifies
 * the source file and fills the loader's hash and bundle fields. If any step fails, the loader's
 * own enumerator runs instead. The static entries map, store and running flag are shared by both
 * paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using Expansions;

namespace GarvoTec {
[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class Bootstrap : MonoBehaviour {
	const string Id = "StockOverEngineering.KSPCF.EarlyDlcCache";
	/// <summary>
	/// Keys are full paths. Matching ignores case only where the separator is a backslash, so
	/// Load's lookup agrees with the scan on each platform.
	/// </summary>
	static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
	static FieldInfo hash, bundle;
	static DlcCacheFix.CacheStore store;
	static GenerationCache generation;
	/// <summary>
	/// These counters are used only for the summary logged at quit.
	/// </summary>
	static int hits, fallbacks, prepared, rejected;
	/// <summary>
	/// This is true from a successful patch until Prepare's finally block. While it is true,
	/// LoadCached waits for entries that are not yet complete.
	/// </summary>
	static bool running;
	/// <summary>
	/// Counts BuildGuarded coroutines still running; Prepare uses it both to throttle and to wait
	/// for all of them.
	/// </summary>
	int building;

	/// <summary>
	/// Length and Stamp are captured at scan time for Unchanged. Key is set during Build, and
	/// Cached is set only once a cache file exists. Complete means preparation for this entry has
	/// ended, whether it succeeded or failed.
	/// </summary>
	sealed class Entry {
		internal string Source;
		internal string Cached;
		internal string Key;
		internal long Length;
		internal long Stamp;
		internal bool Complete;
	}

	public void Awake() {
		if (!Quamevik.Menu.StartupOptions.Enabled("community-loading")) {
			Quamevik.Menu.StartupOptions.Disarm(this);
			return;
		}
		if (QuamevikCommunityOwnership.Installed == null) {
			UnityEngine.Object.Destroy(this); return;
		}
		var harmony = new Harmony(Id);
		try {
			var loader = AccessTools.TypeByName("KSPCommunityFixes.Performance.ExpansionBundlePreload");
			// A loader module with any other identity throws here. The catch then removes the
			// patch and destroys this component, so stock loading is left untouched.
			if (loader == null || loader.Module.ModuleVersionId != new Guid("62bb7f54-2099-4f40-9a34-377c091e8538")) throw new NotSupportedException("The installed KSPCF DLC loader has not been reviewed.");
			var preload = loader.GetNestedType("AssetBundlePreloadInfo", BindingFlags.NonPublic);
			hash = AccessTools.Field(preload, "hash"); bundle = AccessTools.Field(preload, "bundle");
			if (hash == null || hash.FieldType != typeof(byte[]) || bundle == null || bundle.FieldType != typeof(AssetBundle)) throw new MissingFieldException("KSPCF DLC result fields changed.");
			var original = AccessTools.DeclaredMethod(loader, "LoadExpansionBundleAsyncV2");
			if (original == null || original.ReturnType != typeof(IEnumerator)) throw new MissingMethodException("KSPCF DLC load method changed.");
			// Setup is refused if any Harmony owner already patches the method.
			var patches = Harmony.GetPatchInfo(original); if (patches != null && patches.Owners.Count > 0) throw new NotSupportedException("Another mod patches KSPCF DLC bundle loading.");
			string gameData = KSPExpansionsUtils.ExpansionsGameDataPath;
			if (Directory.Exists(gameData)) foreach (string expansion in Directory.GetDirectories(gameData)) {
				string dir = Path.Combine(expansion, "AssetBundles");
				if (Directory.Exists(dir)) foreach (string file in Directory.GetFiles(dir)) { FileInfo fileInfo = new FileInfo(file);
					// A duplicate full path makes Add throw, which abandons the whole setup
					// through the catch.
					entries.Add(Path.GetFullPath(file), new Entry{ Source=file, Length=fileInfo.Length, Stamp=fileInfo.LastWriteTimeUtc.Ticks }); }
			}
			harmony.Patch(original, postfix:new HarmonyMethod(typeof(Bootstrap), nameof(Load)));
			// running is set before Prepare starts, so loads that arrive during preparation wait
			// rather than fall back at once.
			DontDestroyOnLoad(gameObject); running = true;
			StartCoroutine(Prepare());
		} catch (Exception e) { harmony.UnpatchAll(Id); Debug.LogWarning("[QUAMEVIK EarlyDlcCache] Original loader retained: "+e.Message); UnityEngine.Object.Destroy(this); }
	}

	IEnumerator Prepare() {
		try {
			string root = KSPUtil.ApplicationRootPath, unity = Application.unityVersion;
			Task<string> fingerprint = Task.Factory.StartNew(() => DlcCacheFix.ModFingerprint.Compute(Path.Combine(root, "GameData"), true));
			while (!fingerprint.IsCompleted) yield return null;
			// A yield break inside the try still runs the finally block. Every entry becomes
			// Complete, running is cleared, and waiting loads fall back.
			if (fingerprint.IsFaulted) { Debug.LogWarning("[QUAMEVIK EarlyDlcCache] Mod fingerprint unavailable: "+fingerprint.Exception.GetBaseException().Message); yield break; }
			Task<GenerationCache> open = Task.Factory.StartNew(() => GenerationCache.Open(Path.Combine(root, "StockOverEngineering-cache/CF-DLC-LZ4-v1"), fingerprint.Result));
			while (!open.IsCompleted) yield return null;
			if (open.IsFaulted) { Debug.LogWarning("[QUAMEVIK EarlyDlcCache] Cache ownership unavailable; original loader retained: "+open.Exception.GetBaseException().Message); yield break; }
			generation = open.Result;
			if (generation.RemovedGenerations != 0) Debug.Log("[QUAMEVIK EarlyDlcCache] Removed "+generation.RemovedGenerations+" obsolete generations, "+generation.RemovedBytes+" bytes");
			// The cache identity joins the Unity version and the GameData fingerprint, so a change
			// in either selects different cache contents.
			store = new DlcCacheFix.CacheStore(generation.CurrentDirectory, unity+"|mods="+fingerprint.Result);
			Debug.Log("[QUAMEVIK EarlyDlcCache] Preparing "+entries.Count+" bundles; GameData="+fingerprint.Result);
			// For example, 8 processors and 3 bundles give a limit of 3. With no bundles the limit
			// is 1.
			int limit = Math.Max(1, Math.Min(Environment.ProcessorCount, entries.Count));
			foreach (Entry entry in entries.Values) {
				while (building >= limit) yield return null;
				building++; StartCoroutine(BuildGuarded(entry));
			}
			while (building > 0) yield return null;
		} finally {
			// This runs on every exit path, so LoadCached can never wait forever on an entry.
			foreach (Entry entry in entries.Values) entry.Complete = true;
			running = false;
			Debug.Log("[QUAMEVIK EarlyDlcCache] Ready; newlyCompressed="+prepared);
		}
	}

	IEnumerator BuildGuarded(Entry entry) {
		IEnumerator work = Build(entry);
		try {
			while (true) {
				// An exception in Build ends only this entry and counts it as rejected; the other
				// builds continue.
				bool more; try { more = work.MoveNext(); } catch (Exception e) { rejected++; Debug.LogWarning("[QUAMEVIK EarlyDlcCache] Preparation skipped for "+Path.GetFileName(entry.Source)+": "+e.Message); break; }
				if (!more) break;
				yield return work.Current;
			}
		} finally { (work as IDisposable)?.Dispose(); entry.Complete = true; building--; }
	}

	static IEnumerator Build(Entry entry) {
		Task<string> source = Task.Factory.StartNew(() => DlcCacheFix.CacheStore.SourceKey(entry.Source));
		while (!source.IsCompleted) yield return null;
		if (source.IsFaulted) throw source.Exception.GetBaseException();
		entry.Key = source.Result;
		// This confirms the hashed file is still the one measured at scan time, so Key describes
		// the scanned source.
		if (!Unchanged(entry)) throw new IOException("DLC source changed before preparation.");
		var find = Task.Factory.StartNew(() => { string cached; return store.TryResolve(entry.Key, out cached) ? cached : null; });
		while (!find.IsCompleted) yield return null;
		if (find.IsFaulted) throw find.Exception.GetBaseException();
		// Cache hit: no recompression is needed.
		if (find.Result != null) { entry.Cached = find.Result; yield break; }
		Directory.CreateDirectory(store.Root);
		long working = 67108864L;
		// Builds run in parallel, so the estimate reserves 64 MiB plus three times every bundle's
		// size. Two 100 MB bundles need 64 MiB + 600 MB. An overflow throws rather than wrapping.
		foreach (Entry value in entries.Values) working = checked(working + value.Length*3);
		if (new DriveInfo(Path.GetPathRoot(store.Root)).AvailableFreeSpace < working) throw new IOException("Insufficient free space for parallel DLC cache preparation.");
		// A random suffix keeps temporary outputs from colliding between attempts.
		string output = store.BundlePath(entry.Key)+".tmp-"+Guid.NewGuid().ToString("N");
		try {
			var request = AssetBundle.RecompressAssetBundleAsync(entry.Source, output, BuildCompression.LZ4Runtime, 0, ThreadPriority.High);
			while (!request.isDone) yield return null;
			if (!request.success) throw new IOException(request.humanReadableResult);
			Task commit = Task.Factory.StartNew(() => {
				// Size, timestamp and key are checked again after recompression, so a source
				// edited mid-build is never committed.
				if (!Unchanged(entry) || DlcCacheFix.CacheStore.SourceKey(entry.Source) != entry.Key) throw new IOException("DLC source changed during recompression.");
				store.Commit(entry.Key, output);
			});
			while (!commit.IsCompleted) yield return null;
			if (commit.IsFaulted) throw commit.Exception.GetBaseException();
			entry.Cached = store.BundlePath(entry.Key);
			prepared++;
		} finally { if (output != null) { try { if (File.Exists(output)) File.Delete(output); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
	}

	static bool Unchanged(Entry entry) { FileInfo f = new FileInfo(entry.Source); return f.Exists && f.Length == entry.Length && f.LastWriteTimeUtc.Ticks == entry.Stamp; }
	/// <summary>
	/// Hashes the whole file with MD5. Its hex form is compared with Key in LoadCached.
	/// </summary>
	static byte[] Digest(string source) { using (var md5 = MD5.Create()) using (var s = File.OpenRead(source)) return md5.ComputeHash(s); }

	/// <summary>
	/// Harmony postfix: only paths found by the scan get the wrapped enumerator; any other path
	/// keeps the loader's own.
	/// </summary>
	static void Load(object info, string path, ref IEnumerator __result) {
		Entry entry; if (!entries.TryGetValue(Path.GetFullPath(path), out entry)) return;
		__result = LoadGuarded(info, entry, __result);
	}

	static IEnumerator LoadGuarded(object info, Entry entry, IEnumerator original) {
		bool loaded = false;
		// The callback runs only after both loader fields have been set.
		IEnumerator primary = LoadCached(info, entry, () => { loaded = true; });
		try {
			for (;;) {
				bool more; try { more = primary.MoveNext(); } catch (Exception e) { Debug.LogWarning("[QUAMEVIK EarlyDlcCache] Original bundle fallback: "+e.Message); break; }
				if (!more) break;
				yield return primary.Current;
			}
		} finally { (primary as IDisposable)?.Dispose(); }
		// On fallback, the original enumerator is yielded so Unity runs it as a nested coroutine.
		// Otherwise it is disposed unused.
		if (!loaded) { fallbacks++; yield return original; }
		else (original as IDisposable)?.Dispose();
	}

	static IEnumerator LoadCached(object info, Entry entry, Action success) {
		Task<byte[]> digest = Task.Factory.StartNew(() => Digest(entry.Source));
		while (running && !entry.Complete || !digest.IsCompleted) yield return null;
		if (digest.IsFaulted) throw digest.Exception.GetBaseException();
		// The cached file is used only if it exists, the source is unchanged and the current MD5
		// still matches the preparation key.
		if (entry.Cached != null && Unchanged(entry) && DlcCacheFix.CacheStore.Hex(digest.Result) == entry.Key) {
			Task<string> find = Task.Factory.StartNew(() => { string cached; return store.TryResolve(entry.Key, out cached) ? cached : null; });
			while (!find.IsCompleted) yield return null;
			if (find.IsFaulted) throw find.Exception.GetBaseException();
			if (find.Result != null) {
				var request = AssetBundle.LoadFromFileAsync(find.Result);
				yield return request;
				AssetBundle loaded = request.assetBundle;
				if (loaded != null) {
					// If either field cannot be set, the bundle is unloaded before rethrowing, and
					// LoadGuarded then falls back.
					try { hash.SetValue(info, digest.Result); bundle.SetValue(info, loaded); }
					catch { loaded.Unload(true); throw; }
					hits++; Debug.Log("[QUAMEVIK EarlyDlcCache] Loaded verified LZ4: "+Path.GetFileName(entry.Source)); success();
				}
			}
		}
	}

	/// <summary>
	/// Releases the generation cache once, and clears it so a second call does nothing.
	/// </summary>
	public void OnDestroy() { if (generation != null) { generation.Dispose(); generation = null; } }
	public void OnApplicationQuit() { Debug.Log("[QUAMEVIK EarlyDlcCache] hits="+hits+"; prepared="+prepared+"; rejected="+rejected+"; originalFallback="+fallbacks); }
}
}

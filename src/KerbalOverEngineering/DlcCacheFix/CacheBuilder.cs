/*
 * Builds LZ4-recompressed copies of the DLC asset bundles into Patch.Store ahead of time, so
 * Patch.LoadBundle can load them from file instead of from the original buffer. A builder starts
 * either from the startup addon or from BuildNow, and the static active field lets only one run at
 * a time. Build waits for Patch.Preparation. For each bundle it hashes the source, skips keys the
 * store already resolves, recompresses to a staging file, rechecks the source key and commits.
 * File work runs on pool tasks that are polled once per frame. GuardedBuild turns an escaped
 * exception into one failure and clears state when the build ends or throws.
 */
using System.Collections;
using System.IO;
using KerbalOverEngineering.Options;
using Quamevik.Menu;
using UnityEngine;

namespace DlcCacheFix
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class CacheBuilder : MonoBehaviour
    {
        /// <summary>
        /// The one builder allowed to run; set in Start and cleared when it finishes or is
        /// destroyed.
        /// </summary>
        static CacheBuilder active;
        /// <summary>
        /// Static and never reset here, so the counts add up over every run in the process.
        /// </summary>
        public static long Built, Skipped, Failed;
        public static bool Running;

        public static void BuildNow()
        {
            // Configure is idempotent; calling it here starts fingerprinting and cache validation
            // before the new component's Start runs.
            if (!Settings.Enabled("Stock.DlcEarlyPreparation") || active != null) return;
            Patch.Configure();
            GameObject host = new GameObject("RALNOTRA DLC cache builder");
            host.AddComponent<CacheBuilder>();
            DontDestroyOnLoad(host);
        }

        public void Start()
        {
            if (!StartupOptions.Enabled("loading"))
            {
                StartupOptions.Disarm(this);
                return;
            }
            if (!Settings.Enabled("Stock.DlcEarlyPreparation"))
            {
                Destroy(gameObject);
                return;
            }
            // active is only set in Start, so a BuildNow host and the startup addon can coexist
            // briefly; whichever starts second removes itself.
            if (active != null && active != this)
            {
                Destroy(gameObject);
                return;
            }
            active = this;
            Running = true;
            DontDestroyOnLoad(gameObject);
            StartCoroutine(GuardedBuild());
        }

        IEnumerator GuardedBuild()
        {
            IEnumerator build = Build();
            try
            {
                while (true)
                {
                    bool more;
                    // C# forbids yield return inside a try that has a catch, so only the MoveNext
                    // step is guarded; an exception ends the whole run as a single failure.
                    try { more = build.MoveNext(); }
                    catch (System.Exception e)
                    {
                        Failed++;
                        Debug.LogWarning("[DlcCacheFix] Cache preparation aborted: " + e);
                        break;
                    }
                    if (!more) break;
                    yield return build.Current;
                }
            }
            finally
            {
                Running = false;
                active = null;
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Covers the object being destroyed before GuardedBuild's finally runs, so a stale active
        /// does not block a later BuildNow.
        /// </summary>
        public void OnDestroy()
        {
            if (active == this)
            {
                active = null;
                Running = false;
            }
        }

        IEnumerator Build()
        {
            Patch.Configure();
            while (!Patch.Preparation.IsCompleted) yield return null;
            // A faulted preparation means Store may never have been created, so nothing is built.
            if (Patch.Preparation.IsFaulted)
            {
                Failed++;
                Debug.LogWarning("[DlcCacheFix] Cache preparation unavailable: " +
                    Patch.Preparation.Exception.GetBaseException().Message);
                yield break;
            }
            Debug.Log("[DlcCacheFix] GameData fingerprint: " + Patch.ModsFingerprint +
                "; verified existing=" + Patch.WarmedCaches);

            string extracted = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/SquadExpansion");
            var bundles = new System.Collections.Generic.List<string>();
            if (Directory.Exists(extracted))
            {
                foreach (string mod in Directory.GetDirectories(extracted))
                {
                    string folder = Path.Combine(mod, "AssetBundles");
                    if (Directory.Exists(folder)) bundles.AddRange(Directory.GetFiles(folder));
                }
            }
            // Skips the per-bundle work when this session already served every bundle from cache:
            // with 3 bundles, CacheHits 3 and RawLoads 0, Skipped grows by 3 and Build ends.
            if (bundles.Count > 0 && Patch.RawLoads == 0 &&
                Patch.CacheHits >= bundles.Count)
            {
                Skipped += bundles.Count;
                Debug.Log("[DlcCacheFix] All DLC bundles already came from verified cache.");
                yield break;
            }
            foreach (string source in bundles)
            {
                if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(source)), "AssetBundles",
                    System.StringComparison.OrdinalIgnoreCase)) continue;
                // Hashing runs on the thread pool and is polled each frame, so the main thread
                // does not read the whole file; the 32-character MD5 key is the only shape
                // BundlePath accepts.
                var keyTask = System.Threading.Tasks.Task.Factory.StartNew(
                    () => CacheStore.SourceKey(source));
                while (!keyTask.IsCompleted) yield return null;
                if (keyTask.IsFaulted)
                {
                    Failed++;
                    Debug.LogWarning("[DlcCacheFix] Source hash failed: " +
                        keyTask.Exception.GetBaseException().Message);
                    continue;
                }

                string key = keyTask.Result;
                var existing = System.Threading.Tasks.Task.Factory.StartNew(
                    () => Patch.Store.TryResolve(key, out _));
                while (!existing.IsCompleted) yield return null;
                // A faulted lookup counts as not cached, and the bundle is rebuilt.
                if (!existing.IsFaulted && existing.Result)
                {
                    Skipped++;
                    continue;
                }

                string temporary = null;
                AssetBundleRecompressOperation operation;
                try
                {
                    Directory.CreateDirectory(Patch.Store.Root);
                    var drive = new DriveInfo(Path.GetPathRoot(Patch.Store.Root));
                    // Requires twice the source size plus 64 MiB free: a 100 MiB bundle needs 264
                    // MiB.
                    if (drive.AvailableFreeSpace < 2L * new FileInfo(source).Length + 64L * 1024 * 1024)
                        throw new IOException("Insufficient space for DLC cache staging.");
                    // Staging sits in Root next to the final file, which Commit requires, and the
                    // GUID suffix keeps the names unique.
                    temporary = Patch.Store.BundlePath(key) + ".tmp-" + System.Guid.NewGuid().ToString("N");
                    operation = AssetBundle.RecompressAssetBundleAsync(source, temporary,
                        BuildCompression.LZ4Runtime, 0, ThreadPriority.Low);
                }
                catch (System.Exception e)
                {
                    Failed++;
                    Debug.LogWarning("[DlcCacheFix] Cache build unavailable: " + e.Message);
                    if (temporary != null && File.Exists(temporary)) File.Delete(temporary);
                    continue;
                }
                while (!operation.isDone) yield return null;
                if (!operation.success)
                {
                    Failed++;
                    Debug.LogWarning("[DlcCacheFix] Recompression failed: " + operation.humanReadableResult);
                    if (File.Exists(temporary)) File.Delete(temporary);
                    continue;
                }
                string output = temporary;
                var commit = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // The source is rehashed after recompression; if its bytes changed, the result
                    // would be stored under a key that no longer describes it, so the commit is
                    // refused.
                    if (CacheStore.SourceKey(source) != key)
                        throw new IOException("DLC source changed during recompression.");
                    Patch.Store.Commit(key, output);
                });
                while (!commit.IsCompleted) yield return null;
                if (commit.IsFaulted)
                {
                    Failed++;
                    Debug.LogWarning("[DlcCacheFix] Cache commit failed: " +
                        commit.Exception.GetBaseException().Message);
                    if (File.Exists(temporary)) File.Delete(temporary);
                    continue;
                }
                Built++;
                Debug.Log("[DlcCacheFix] LZ4 cache ready: " + Path.GetFileName(source) + "; key=" + key);
            }
            Debug.Log("[DlcCacheFix] Cache preparation finished: built=" + Built + "; existing=" +
                Skipped + "; failed=" + Failed);
        }
    }
}

/*
 * Sets up Parallax texture handling at startup. Bundles listed in an index are checked against
 * verified copies, and the first matching alternate profile is used when the main one fails; mip
 * range indexes for distant textures are loaded as well. When any bundle verifies, a Harmony
 * transpiler redirects the texture loader's single bundle-load call to prepared cache files, which
 * background tasks build ahead of time. A second patch holds Parallax's toolbar start until the
 * game UI exists. A persistent component waits for worker-thread Jool and galaxy preparation to
 * finish, publishes the results once the main menu is reached, and then adds scatter residency.
 */
using HarmonyLib;
using KSPTextureLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using static HarmonyLib.AccessTools;
using Object = UnityEngine.Object;

/// <summary>Routes Parallax bundles through verified render-only copies and prepares distant textures.</summary>
public sealed class QuamevikParallaxRelease : MonoBehaviour
{
	/// <summary>
	/// Harmony id of the bundle route patch; the failure path in InstallBundleRoute unpatches
	/// everything under this id.
	/// </summary>
	const string Owner = "quamevik.parallax.texture-residency";
	/// <summary>
	/// Set only when both mip indexes were read and have equal line counts; otherwise it stays
	/// null.
	/// </summary>
	internal static string DistantProfileDirectory { get; private set; }
	/// <summary>
	/// Maps a bundle's full path, ignoring case, to a task that yields the path of its prepared
	/// copy; LoadBundle looks paths up here.
	/// </summary>
	static Dictionary<string, Task<string>> bundleFiles;
	/// <summary>
	/// Indexed like the lines of bundles.tsv and the source column of mip-ranges.tsv; entries that
	/// failed verification are null.
	/// </summary>
	static ParallaxBundleSource[] ordered;
	static string[] mipRanges;
	/// <summary>
	/// Background results that WaitForMainMenu publishes and then sets to null.
	/// </summary>
	Task<string> jool;
	Task<string> stockGalaxy;

	public static void CheckCompatibility()
	{
		// Throws when the Parallax scaled-load check fails or UpdateVisibility is missing, so an
		// incompatible Parallax release is caught before Start.
		ParallaxScaledLoadState.Check();
		if (DeclaredMethod(typeof(Parallax.Scaled_System.ScaledOnDemandComponent), "UpdateVisibility", Type.EmptyTypes) == null)
			throw new MissingMethodException("Parallax ScaledOnDemandComponent.UpdateVisibility");
	}

	public static void Start(string directory)
	{
		// Full path with no trailing separator, so the containment test in ReadBundles can append
		// one.
		var gameData = Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"));
		var warnings = new List<string>();
		var profileDirectory = directory;
		var selected = ReadBundles(profileDirectory, gameData, warnings);
		var profiles = Path.Combine(directory, "Profiles");
		// Alternate profiles are tried only when some bundle failed. A missing bundles.tsv is
		// logged by ReadIndex but adds no warning, so it does not start this search. The first
		// subdirectory in ordinal order that has the same bundle count, no failures and both mip
		// indexes replaces the main result.
		if (warnings.Count != 0 && Directory.Exists(profiles))
			foreach (var path in Directory.GetDirectories(profiles).OrderBy(path => path, StringComparer.Ordinal))
			{
				var candidateWarnings = new List<string>();
				var bundles = ReadBundles(path, gameData, candidateWarnings);
				if (bundles.Length == selected.Length && candidateWarnings.Count == 0
					&& File.Exists(Path.Combine(path, "mip-ranges.tsv")) && File.Exists(Path.Combine(path, "distant-mips.tsv")))
				{
					selected = bundles;
					profileDirectory = path;
					warnings.Clear();
					Debug.Log("[RALNOTRA Parallax] Matched an alternate stock texture profile.");
					break;
				}
			}
		// These warnings are logged only when no alternate profile matched.
		foreach (var warning in warnings) Debug.LogWarning(warning);
		ordered = selected;
		var ranges = ReadIndex(profileDirectory, "mip-ranges.tsv");
		var distant = ReadIndex(profileDirectory, "distant-mips.tsv");
		if (ranges != null && distant != null && ranges.Length == distant.Length)
		{
			mipRanges = ranges;
			DistantProfileDirectory = profileDirectory;
		}
		else Debug.LogWarning("[QUAMEVIK Parallax] Distant mip indexes incomplete; using original distant textures");
		bundleFiles = new Dictionary<string, Task<string>>(StringComparer.OrdinalIgnoreCase);
		// The Cache folder stays under the base directory even when an alternate profile supplied
		// the bundles.
		if (selected.Any(source => source != null)) InstallBundleRoute(directory, selected);
		var toolbar = new Harmony("quamevik.parallax.texture-residency.toolbar");
		try
		{
			// Kept in a static field so StartToolbarWhenReady can invoke the patched Start later;
			// the prefix is not added when any patch already exists on that method.
			toolbarStart = DeclaredMethod(typeof(Parallax.ToolbarMenu), "Start", Type.EmptyTypes);
			if (toolbarStart != null && Harmony.GetPatchInfo(toolbarStart) == null)
				toolbar.Patch(toolbarStart, prefix: new HarmonyMethod(typeof(QuamevikParallaxRelease), nameof(WaitForToolbar)));
		}
		catch (Exception exception)
		{
			toolbar.UnpatchAll(toolbar.Id);
			Debug.LogWarning("[QUAMEVIK Parallax] Toolbar integration unavailable: " + exception.Message);
		}
		ParallaxSettings.Directory = directory;
		// Read here, on the main thread, because Unity's API is main-thread only and the worker
		// tasks below need this value.
		var dataPath = Application.dataPath;
		var root = new GameObject("QUAMEVIK Parallax");
		// Keeps the component and its coroutine alive across scene loads.
		DontDestroyOnLoad(root);
		var distanceLoader = root.AddComponent<QuamevikParallaxRelease>();
		// This task runs even without jool.tsv; the resulting fault is logged by WaitForMainMenu.
		distanceLoader.jool = Task.Run(() => PrepareJool(directory, dataPath));
		string galaxyManifest = Path.Combine(directory, "stock-galaxy.tsv");
		if (File.Exists(galaxyManifest))
			distanceLoader.stockGalaxy = Task.Run(() => StockGalaxyCubemap.PrepareStockPack(dataPath, directory, galaxyManifest));
		root.AddComponent<QuamevikSharedScatterMeshesBootstrap>();
		root.AddComponent<QuamevikStockGasGiantMaterialSlots>();
		distanceLoader.StartCoroutine(distanceLoader.WaitForMainMenu());
		try
		{
			// Integration points are owned by RALNOTRA.StockTextureResidency.  Keep a continued
			// Parallax release isolated instead of failing all texture-memory coverage.
			ParallaxStockTextureIntegration.Register();
		}
		catch (Exception exception) { Debug.LogError("[RALNOTRA Parallax Stock Adapter] " + exception); }
		Debug.Log("[QUAMEVIK Parallax] Texture and scatter memory enabled");
	}

	static ParallaxBundleSource[] ReadBundles(string directory, string gameData, List<string> warnings)
	{
		// Returns one slot per line of bundles.tsv. A slot is null when its path escapes GameData
		// or verification fails with an I/O, data, access or argument error, and each such failure
		// adds a warning. Appending the separator rejects both parent-directory escapes and
		// sibling folders such as GameDataOld.
		var paths = ReadIndex(directory, "bundles.tsv") ?? new string[0];
		var result = new ParallaxBundleSource[paths.Length];
		for (int i = 0; i < paths.Length; i++)
		{
			try
			{
				var path = Path.GetFullPath(Path.Combine(gameData, paths[i]));
				if (!path.StartsWith(gameData + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("Bundle is outside GameData");
				// Pairs the original bundle with bundle-<i>.bin in the profile directory, where i
				// is the line's position.
				var source = new ParallaxBundleSource(path, Path.Combine(directory, "bundle-" + i + ".bin"));
				source.Verify();
				result[i] = source;
			}
			catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException || exception is ArgumentException)
			{ warnings.Add("[QUAMEVIK Parallax] Original bundle: " + paths[i] + " (" + exception.Message + ")"); }
		}
		return result;
	}

	static string[] ReadIndex(string directory, string name)
	{
		// Returns null after logging when the file cannot be read; callers treat null as absent.
		try { return File.ReadAllLines(Path.Combine(directory, name)); }
		catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
		{ Debug.LogWarning("[QUAMEVIK Parallax] " + name + " unavailable: " + exception.Message); return null; }
	}

	static void InstallBundleRoute(string directory, ParallaxBundleSource[] input)
	{
		var harmony = new Harmony(Owner);
		try
		{
			// The patch targets the iterator state machine's MoveNext, because that body holds the
			// load call. An existing transpiler makes the route refuse to install.
			var move = EnumeratorMoveNext(DeclaredMethod(typeof(TextureLoader), "DoLoadAssetBundleInner"));
			if (move == null) throw new MissingMethodException("TextureLoader.DoLoadAssetBundleInner");
			var patches = Harmony.GetPatchInfo(move);
			if (patches != null && patches.Transpilers.Count != 0)
				throw new InvalidOperationException("Another mod changes the texture-loader route");
			var cache = Path.Combine(directory, "Cache");
			Directory.CreateDirectory(cache);
			// Preparation tasks start before patching, one per distinct path, and duplicate paths
			// share the first task.
			foreach (var source in input)
				if (source != null && !bundleFiles.ContainsKey(source.Path))
					bundleFiles.Add(source.Path, Task.Run(() => source.PrepareFile(cache)));
			harmony.Patch(move, transpiler: new HarmonyMethod(typeof(QuamevikParallaxRelease), nameof(RouteBundle)));
		}
		catch (Exception exception)
		{
			// Any failure, including RouteBundle throwing during Patch, removes this id's patches
			// and empties the map.
			harmony.UnpatchAll(Owner);
			bundleFiles.Clear();
			Debug.LogWarning("[QUAMEVIK Parallax] Render-only route unavailable: " + exception.Message);
		}
	}

	static bool ToolbarReady() => HighLogic.Skin != null && GameDatabase.Instance != null &&
		KSP.UI.Screens.ApplicationLauncher.Instance != null;
	static MethodInfo toolbarStart;

	/// <summary>
	/// Harmony prefix: returning false skips the original Start. When the coroutine later invokes
	/// toolbarStart, this prefix runs again and now returns true, so Start runs once the skin, game
	/// database and application launcher exist.
	/// </summary>
	static bool WaitForToolbar(Parallax.ToolbarMenu __instance)
	{
		if (ToolbarReady()) return true;
		__instance.StartCoroutine(StartToolbarWhenReady(__instance));
		return false;
	}

	static IEnumerator StartToolbarWhenReady(Parallax.ToolbarMenu toolbar)
	{
		while (toolbar != null && !ToolbarReady()) yield return null;
		if (toolbar != null) toolbarStart.Invoke(toolbar, null);
	}

	IEnumerator WaitForMainMenu()
	{
		while (HighLogic.LoadedScene < GameScenes.MAINMENU || !jool.IsCompleted) yield return null;
		if (jool.IsFaulted) Debug.LogException(jool.Exception);
		else ParallaxSettings.JoolRgba = jool.Result;
		jool = null;
		if (stockGalaxy != null)
		{
			while (!stockGalaxy.IsCompleted) yield return null;
			if (stockGalaxy.IsFaulted) Debug.LogException(stockGalaxy.Exception);
			else StockGalaxyCubemap.PreparedPack = stockGalaxy.Result;
			stockGalaxy = null;
		}
		gameObject.AddComponent<QuamevikScatterResidency>();
	}

	static IEnumerable<CodeInstruction> RouteBundle(IEnumerable<CodeInstruction> instructions)
	{
		// Exactly one call to AssetBundle.LoadFromFileAsync(string) must appear; zero or several
		// throw, which fails the patch. Swapping only the operand works because LoadBundle is also
		// static and takes a string to a request, so the stack is unchanged.
		var originalLoad = DeclaredMethod(typeof(AssetBundle), "LoadFromFileAsync", new[] { typeof(string) });
		var load = DeclaredMethod(typeof(QuamevikParallaxRelease), "LoadBundle");
		var instructionList = instructions.ToList();
		int index = instructionList.FindIndex(item => item.Calls(originalLoad));
		if (index < 0 || instructionList.Count(item => item.Calls(originalLoad)) != 1) throw new InvalidOperationException("Unexpected texture loader bundle call");
		instructionList[index].operand = load;
		return instructionList;
	}

	static AssetBundleCreateRequest LoadBundle(string path)
	{
		// The path is normalised before lookup; a bundle not in the map loads from its own path.
		if (!bundleFiles.TryGetValue(Path.GetFullPath(path), out var prepared))
			return AssetBundle.LoadFromFileAsync(path);
		string verified;
		AssetBundleCreateRequest request;
		try
		{
			// Blocks the loader until the copy is ready. GetResult rethrows the task's own
			// exception rather than an AggregateException, and any failure falls back to the
			// original file.
			verified = prepared.GetAwaiter().GetResult();
			Debug.Log("[QUAMEVIK Parallax] Render-only bundle from file: " + Path.GetFileName(path));
			request = AssetBundle.LoadFromFileAsync(verified);
		}
		catch (Exception exception)
		{
			// Fall back to the original bundle file.
			Debug.LogWarning("[QUAMEVIK Parallax] Original bundle: " + Path.GetFileName(path) + " (" + exception.Message + ")");
			request = AssetBundle.LoadFromFileAsync(path);
		}
		return request;
	}

	/// <summary>Return verified bytes without decoding or sending them to Unity's main thread.</summary>
	internal static byte[][] ReadMips(int start, int count)
	{
		// Reads count lines of mip-ranges.tsv starting at start, each holding a source, an offset
		// and a length separated by tabs. For example, 2, 4096, 65536 copies 65536 bytes at offset
		// 4096 from ordered[2]. An out-of-range value, or a length above 32 << 20 (33,554,432
		// bytes), throws for the whole call. A null source or a failed read leaves only that slot
		// null.
		var result = new byte[count][];
		var streams = new FileStream[ordered.Length];
		var buffers = new ParallaxBundleSource.BlockBuffers();
		try
		{
			for (int i = 0; i < count; i++)
			{
				var range = mipRanges[start + i].Split('\t');
				var source = int.Parse(range[0], CultureInfo.InvariantCulture);
				var offset = long.Parse(range[1], CultureInfo.InvariantCulture);
				var length = int.Parse(range[2], CultureInfo.InvariantCulture);
				if (source < 0 || source >= ordered.Length || offset < 0 || length < 1 || length > 32 << 20)
					throw new InvalidDataException("Invalid Parallax mip source range");
				var bundle = ordered[source];
				if (bundle == null) continue;
				try
				{
					// One stream per source is opened on first use and reused for later ranges.
					if (streams[source] == null) streams[source] = File.OpenRead(bundle.Path);
					var bytes = new byte[length];
					bundle.CopyRange(streams[source], offset, bytes, buffers);
					result[i] = bytes;
				}
				catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException)
				{
					Debug.LogWarning("[QUAMEVIK Parallax] Original mip in " + Path.GetFileName(bundle.Path) + " at " + offset + ": " + exception.Message);
				}
			}
		}
		finally { foreach (var stream in streams) if (stream != null) stream.Dispose(); }
		return result;
	}

	static string PrepareJool(string directory, string stockData)
	{
		// jool.tsv holds one line: a file name under the data path, an offset, an RGB byte length,
		// and the lowercase hex SHA-256 of the source range and of the RGBA result.
		var fields = File.ReadAllText(Path.Combine(directory, "jool.tsv")).TrimEnd('\r', '\n').Split('\t');
		var cache = Path.Combine(directory, "Cache");
		Directory.CreateDirectory(cache);
		var path = Path.Combine(cache, "jool-" + fields[4] + ".rgba");
		// Do not reuse a predictable in-flight file.
		var partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		var offset = long.Parse(fields[1], CultureInfo.InvariantCulture);
		var length = int.Parse(fields[2], CultureInfo.InvariantCulture);
		// The length must be whole RGB triples, and the name must have no directory part so the
		// read stays in the data folder.
		if (length <= 0 || length % 3 != 0 || offset < 0 || Path.GetFileName(fields[0]) != fields[0])
			throw new InvalidDataException("Invalid Jool texture range");
		// A cached file is reused when its size is length / 3 * 4; for example, 12,582,912 RGB
		// bytes give 16,777,216.
		if (File.Exists(path) && new FileInfo(path).Length == length / 3L * 4)
			return path;
		try
		{
			// 196,608 bytes is a multiple of 3, so every block holds whole pixels when the length
			// is one too; each block converts to 262,144 bytes.
			const int blockBytes = 192 << 10;
			var source = new byte[blockBytes];
			var converted = new byte[blockBytes / 3 * 4];
			using (var input = File.OpenRead(Path.Combine(stockData, fields[0])))
			using (var output = File.Open(partial, FileMode.CreateNew, FileAccess.Write))
			using (var sourceHash = SHA256.Create()) using (var targetHash = SHA256.Create())
			{
				for (int remaining = length; remaining != 0; )
				{
					int count = Math.Min(remaining, source.Length);
					ParallaxBundleSource.ReadAt(input, offset, source, count);
					sourceHash.TransformBlock(source, 0, count, source, 0);
					int sourceOffset = 0, targetOffset = 0;
					for (; sourceOffset < count; sourceOffset += 3)
					{
						converted[targetOffset++] = source[sourceOffset];
						converted[targetOffset++] = source[sourceOffset + 1];
						converted[targetOffset++] = source[sourceOffset + 2];
						// Each pixel gets an opaque alpha byte.
						converted[targetOffset++] = 255;
					}
					int convertedLength = count / 3 * 4;
					targetHash.TransformBlock(converted, 0, convertedLength, converted, 0);
					output.Write(converted, 0, convertedLength);
					offset += count; remaining -= count;
				}
				// Finalising with empty input makes each Hash cover every block passed through
				// TransformBlock.
				sourceHash.TransformFinalBlock(source, 0, 0);
				targetHash.TransformFinalBlock(converted, 0, 0);
				if (Hex(sourceHash.Hash) != fields[3] || Hex(targetHash.Hash) != fields[4])
					throw new InvalidDataException("Jool texture differs from the verified source");
			}
			// Replace handles a cached file of the wrong size. After either call the temporary
			// file is gone, so the finally block deletes only leftovers from a failed run.
			if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path);
			return path;
		}
		finally { if (File.Exists(partial)) File.Delete(partial); }
	}

	/// <summary>
	/// BitConverter gives uppercase pairs joined by dashes, such as AB-CD; this turns that into
	/// abcd to match the index.
	/// </summary>
	static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
}

internal static class ParallaxStockTextureIntegration
{
	internal static void Register()
	{
		// Throws unless Parallax still has a bool hasTerrainShader field. The selector reads it by
		// reflection to pick the first child Parallax mod bound to the sphere that is enabled as a
		// mod and as a component and uses the terrain shader.
		var modType = typeof(Parallax.PQSMod_Parallax);
		var terrainField = DeclaredField(modType, "hasTerrainShader");
		if (terrainField == null || terrainField.FieldType != typeof(bool))
			throw new MissingFieldException(modType.FullName, "hasTerrainShader");
		new RalnotraTextureReplacement(
			DeclaredMethod(modType, "OnQuadBuilt"),
			pqs => pqs.GetComponentsInChildren<Parallax.PQSMod_Parallax>(true).FirstOrDefault(item => item.sphere == pqs &&
				item.modEnabled && item.enabled && (bool)terrainField.GetValue(item)),
			ReplacesScaledSlot, ProtectedMaterials, () => ParallaxSettings.JoolRgba,
			() => StockGalaxyCubemap.PreparedPack != null, RequestGas, QuamevikScatterResidency.CueFromStock).Register();
	}
	// Replace only a stock item already wired to the Parallax scaled material.
	static bool ReplacesScaledSlot(string binding)
	{
		// The body is everything before the last dot, so Kerbin.MainTex gives Kerbin and a dotted
		// body name keeps its inner dots. No dot, or only a leading dot, returns false.
		int splitter = binding.LastIndexOf('.');
		if (splitter <= 0) return false;
		string body = binding.Substring(0, splitter);
		Parallax.ParallaxScaledBody configured;
		var bodies = Parallax.ConfigLoader.parallaxScaledBodies;
		if (bodies == null || !bodies.TryGetValue(body, out configured) ||
			configured.scaledMaterial == null) return false;
		var match = FlightGlobals.GetBodyByName(body);
		var renderer = match == null || match.scaledBody == null ? null :
			match.scaledBody.GetComponent<MeshRenderer>();
		// True only when the body's scaled renderer currently uses the configured Parallax scaled
		// material.
		return renderer != null && renderer.sharedMaterials.Contains(configured.scaledMaterial);
	}

	static HashSet<Material> ProtectedMaterials()
	{
		// Gathers every body's scaled and shadow-caster materials plus its six terrain materials;
		// the set drops materials shared between bodies.
		var result = new HashSet<Material>();
		var scaled = Parallax.ConfigLoader.parallaxScaledBodies;
		if (scaled != null) foreach (var item in scaled.Values) { result.Add(item.scaledMaterial); result.Add(item.shadowCasterMaterial); }
		var terrain = Parallax.ConfigLoader.parallaxTerrainBodies;
		if (terrain != null) foreach (var item in terrain.Values)
		{
			var materials = item.parallaxMaterials;
			result.Add(materials.parallaxLow); result.Add(materials.parallaxMid); result.Add(materials.parallaxHigh);
			result.Add(materials.parallaxLowMid); result.Add(materials.parallaxMidHigh); result.Add(materials.parallaxFull);
		}
		return result;
	}

	static RalnotraTextureUpload RequestGas(string source, int width, int height, int mips, int formatCode,
		long offset, int length, GraphicsFormat format, string packedRgba)
	{
		GraphicsFormat destination;
		// The request fills destination, which is passed into the upload along with its completion
		// poll and texture getter.
		var upload = StockScaledTextureDefinition.RequestGpuOnly(source, width, height, mips, formatCode,
			offset, length, format, packedRgba, out destination);
		return new RalnotraTextureUpload(() => upload.IsComplete, upload.GetTexture, destination);
	}
}

/// <summary>
/// Three scatter texture stages, with underlying values 0 to 2 in declared order.
/// </summary>
internal enum ScatterTextureStage { Dormant, Warming, Resident }

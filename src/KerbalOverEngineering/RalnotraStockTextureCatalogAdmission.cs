/*
 * Filters a tab-separated texture catalog by exact SHA-256 identities. On the first call it loads
 * an exclusion list of sha256: digests from the catalog's directory, widens it through a mip
 * lineage file to every linked digest, and keeps the set for later calls. A catalog with no
 * matching lines is returned by its own path. Otherwise the kept lines are written to a new,
 * uniquely named file in a cache folder under the application root, and that path is returned.
 * Cleanup deletes the written files and forgets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class RalnotraStockTextureCatalogAdmission
{
    private const string Prefix = "[RALNOTRA Texture Admission] ";
    /// <summary>
    /// Filter uses this prefix to build the one line it writes when every catalog line is rejected.
    /// </summary>
    private const string EmptyCatalogShape = "16385\t1\t1\t71\t";
    /// <summary>
    /// Lists the admission files written by CatalogPath so Cleanup can delete them.
    /// </summary>
    private static readonly List<string> generated = new List<string>();
    private static string folder;
    /// <summary>
    /// A null value means the exclusions are not loaded yet. A missing list leaves the set empty,
    /// so later calls do not try to load it again.
    /// </summary>
    private static HashSet<string> excluded;

    public static string CatalogPath(string directory, string name)
    {
        string catalog = Path.Combine(directory, name);
        string blacklist = Path.Combine(directory,
            "texture-cache-blacklist.txt");
        // Only the first call's directory supplies exclusions; later calls reuse the set.
        if (excluded == null) {
            excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(blacklist)) {
            try {
                int ignored;
                excluded = Parse(File.ReadLines(blacklist),
                    out ignored);
                string mipPath = Path.Combine(directory,
                    "stock-mip-lineage.tsv");
                // The lineage file is read only when there are exclusions to widen.
                if (excluded.Count != 0 && File.Exists(mipPath))
                    AddMipRelatives(excluded,
                        File.ReadLines(mipPath));
                if (ignored != 0)
                    Debug.LogWarning(Prefix +
                        "Ignored " + ignored +
                        " entries without an exact sha256: identity.");
            } catch (Exception error) {
                // Only file-access errors become a warning; any other exception propagates.
                if (!(error is IOException ||
                        error is UnauthorizedAccessException))
                    throw;
                Debug.LogWarning(Prefix + "Unable to read exclusions: " +
                    error.Message);
            }
            }
        }
        if (excluded.Count == 0) return catalog;
        int rejected;
        List<string> lines = Filter(File.ReadLines(catalog),
            excluded, out rejected);
        // When nothing matched, no file is written and the caller keeps the original catalog.
        if (rejected == 0) return catalog;
        if (folder == null) {
            folder = Path.Combine(
                Path.GetFullPath(KSPUtil.ApplicationRootPath),
                "KerbalOverEngineering-cache");
            Directory.CreateDirectory(folder);
        }
        // The "N" GUID format gives 32 hex digits, so repeated calls for the same name never
        // overwrite each other.
        string admitted = Path.Combine(folder, "texture-admission-" +
            Guid.NewGuid().ToString("N") + ".tsv");
        generated.Add(admitted);
        File.WriteAllLines(admitted, lines);
        Debug.Log(Prefix + name + ": rejected " + rejected +
            " exact identities");
        return admitted;
    }

    public static void Cleanup()
    {
        // A file that fails to delete is logged, yet Clear still drops it from the list.
        foreach (string tempPath in generated) try {
            File.Delete(tempPath);
        } catch (IOException error) {
            Debug.LogWarning(Prefix + error.Message);
        } catch (UnauthorizedAccessException error) {
            Debug.LogWarning(Prefix + error.Message);
        }
        generated.Clear();
    }

    /// <summary>
    /// The sha256: prefix matches in any case and must be followed by 64 hex digits. For example, a
    /// bare 64-hex line gets an empty digest and is counted in legacy.
    /// </summary>
    internal static HashSet<string> Parse(IEnumerable<string> lines,
        out int legacy)
    {
        HashSet<string> result = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        legacy = 0;
        foreach (string line in lines) {
            string entry = line.Trim();
            if (entry.Length == 0 || entry.StartsWith("#",
                    StringComparison.Ordinal)) continue;
            string digest = entry.StartsWith("sha256:",
                    StringComparison.OrdinalIgnoreCase) ?
                entry.Substring(7).Trim() : "";
            if (IsDigest(digest)) result.Add(digest);
            else legacy++;
        }
        return result;
    }

    /// <summary>
    /// The identity is the text after the last tab, so "a\tb\tH" is tested on H. Lines without a
    /// tab are always kept, and matching follows the set's comparer.
    /// </summary>
    internal static List<string> Filter(IEnumerable<string> lines,
        HashSet<string> excludes, out int rejected)
    {
        List<string> result = new List<string>();
        rejected = 0;
        foreach (string line in lines) {
            int identity = line.LastIndexOf('\t');
            if (identity >= 0 &&
                    excludes.Contains(line.Substring(identity + 1))) {
                rejected++;
                continue;
            }
            result.Add(line);
        }
        if (result.Count == 0) result.Add(EmptyCatalogShape +
            new string('0', 64));
        return result;
    }

    /// <summary>
    /// Links each pair both ways, then walks breadth-first from every current exclusion. For
    /// example, with A excluded and lines A-B and C-B, B is added and then C. A malformed line,
    /// including a blank one, throws.
    /// </summary>
    internal static void AddMipRelatives(HashSet<string> excludes,
        IEnumerable<string> lines)
    {
        Dictionary<string, List<string>> edges =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines) {
            string[] fields = line.Split('\t');
            if (fields.Length != 2 || !IsDigest(fields[0]) ||
                    !IsDigest(fields[1]))
                throw new InvalidDataException(
                    "Expected two exact SHA-256 identities in " +
                    "stock-mip-lineage.tsv");
            Join(edges, fields[0], fields[1]);
            Join(edges, fields[1], fields[0]);
        }
        Queue<string> pending = new Queue<string>(excludes);
        while (pending.Count != 0) {
            List<string> related;
            if (!edges.TryGetValue(pending.Dequeue(), out related)) continue;
            // Add returns false for digests already seen, so cycles end the walk.
            foreach (string digest in related)
                if (excludes.Add(digest)) pending.Enqueue(digest);
        }
    }

    private static void Join(Dictionary<string, List<string>> edges,
        string from, string to)
    {
        List<string> related;
        if (!edges.TryGetValue(from, out related)) {
            related = new List<string>();
            edges.Add(from, related);
        }
        related.Add(to);
    }

    /// <summary>
    /// Accepts exactly 64 ASCII hex characters, in either case.
    /// </summary>
    private static bool IsDigest(string digest)
    {
        if (digest.Length != 64) return false;
        foreach (char value in digest)
            if (!((value >= '0' && value <= '9') ||
                    (value >= 'a' && value <= 'f') ||
                    (value >= 'A' && value <= 'F'))) return false;
        return true;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Quamevik.FarTextureCache
{
  public static class AssetAdmission
  {
    public static IEnumerable<string> EnumerateDirectories(string gameData)
    {
      var paths = Directory.EnumerateDirectories(gameData);
      // Both checks run once per call, before the lazy filter, not once per folder.
      bool firefly = HasReviewedFirefly(gameData);
      bool far = Quamevik.Menu.StartupOptions.Enabled("far-textures") && IsSupported(gameData);
      return paths.Where(path =>
        {
          string name = Path.GetFileName(path);
          return (!far || !IsFarDirectory(name)) &&
            (!firefly || (!SameName(name, "Firefly") && !SameName(name, "FireflyAPI")));
        });
    }

    public static IEnumerable<string> EnumerateFiles(string gameData, string pattern)
    {
      var paths = Directory.EnumerateFiles(gameData, pattern);
      if (!HasReviewedFirefly(gameData))
      {
        return paths;
      }
      // The patch loader is hidden only when Firefly also passes verification.
      return paths.Where(path => !SameName(Path.GetFileName(path), "ModuleManager.4.2.3.dll"));
    }

    static bool SameName(string actual, string expected) =>
      string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);

    static bool IsFarDirectory(string name) =>
      SameName(name, "FerramAerospaceResearch") ||
      SameName(name, "000_KSPBurst") ||
      SameName(name, "ModularFlightIntegrator");

    /// <summary>
    /// All four checksums must match, and the folders must hold exactly two and one DLLs, so any
    /// extra or altered DLL keeps the mod visible. The digest checks come first and short-circuit,
    /// so a missing Firefly folder returns false before it is enumerated.
    /// </summary>
    internal static bool HasReviewedFirefly(string gameData) =>
      MatchesDigest(gameData, "Firefly/Plugins/Firefly.dll", "91e11e3fbc41c3e56cf40745e1af7360811cf1892cf18d3bda8e4db3b9eb35ba") &&
      MatchesDigest(gameData, "Firefly/Plugins/FireflyInstallChecker.dll", "9e5f6965c5c9f965a017e978e332cb2da77ae5e19d241611c8eb218dd9055208") &&
      MatchesDigest(gameData, "FireflyAPI/Plugins/FireflyAPI.dll", "b9fd1f72f3dd3fce34caf1ff424172af881be5e2262117fdec88268d7ebe637d") &&
      MatchesDigest(gameData, "ModuleManager.4.2.3.dll", "95847827ab293b9e82a19b7efb97ffea3e98cc03b181862536ac8eb572e30d7d") &&
      Directory.EnumerateFiles(Path.Combine(gameData, "Firefly"), "*.dll", SearchOption.AllDirectories).Count() == 2 &&
      Directory.EnumerateFiles(Path.Combine(gameData, "FireflyAPI"), "*.dll", SearchOption.AllDirectories).Count() == 1;

    public static bool IsSupported(string gameData)
    {
      string plugins = Path.Combine(gameData, "FerramAerospaceResearch/Plugins");
      return AssemblyIdentityMatches(plugins, "FerramAerospaceResearch") &&
        MatchesDigest(gameData, "KSPCommunityFixes/Plugins/KSPCommunityFixes.dll",
          "e08ebbec7ab34f4f7ff56d6e900051bb0d259a4bc092881d7db3ca2f9f2e9a11");
    }

    static bool AssemblyIdentityMatches(string plugins, string name)
    {
      string path = Path.Combine(plugins, name + ".dll");
      if (!File.Exists(path))
      {
        return false;
      }
      try
      {
        AssemblyName actual = AssemblyName.GetAssemblyName(path);
        // Only the assembly name is checked, case-sensitively; its version is not.
        return string.Equals(actual.Name, name, StringComparison.Ordinal);
      }
      catch (BadImageFormatException)
      {
        return false;
      }
    }

    static bool MatchesDigest(string directory, string relativePath, string digest)
    {
      string path = Path.Combine(directory, relativePath);
      if (!File.Exists(path))
      {
        return false;
      }
      using (FileStream stream = File.OpenRead(path))
      using (SHA256 sha = SHA256.Create())
      {
        // BitConverter writes uppercase pairs joined by dashes, e.g. "AB-CD" becomes "ABCD", so
        // case is ignored when comparing with the lowercase constants.
        return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""),
          digest, StringComparison.OrdinalIgnoreCase);
      }
    }
  }
}

/*
 * Rewrites the game's per-part force integration so that the accumulated force and torque each
 * pass through a static wrapper, which can skip the Rigidbody call when the vector is exactly
 * zero. Install checks the target method and the hash of the Unity player file, then applies a
 * Harmony transpiler whose Replace step retargets one AddForce and one AddTorque call site. Each
 * wrapper call goes through Begin and End, which can record the vector to a capture file and which
 * time every 64th call into shared static counters. SetEnabled toggles skipping, and StartCapture
 * must come before StopCapture.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;

internal static class ZeroForceMath
{
    /// <summary>
    /// Reads the raw bits of the three floats and masks off the sign bit, so +0 and -0 count as
    /// zero but any denormal or NaN component does not; e.g. (-0, 0, 0) gives 0x80000000 &amp;
    /// 0x7FFFFFFF = 0, which returns true.
    /// </summary>
    internal static unsafe bool Zero(Vector3 value)
    {
        float* fields = &value.x;
        int* bits = (int*)fields;
        return ((bits[0] | bits[1] | bits[2]) & int.MaxValue) == 0;
    }
}

public static class ZeroForceFeature
{
    private const string Owner = "ralnotra.research.zero-accumulated-force";
    private const string UnityHash = "E661981F033E2F1D32DB6E44D43C0E0C1783B4CB3115CAF393E7722673473317";
    private static bool enabled;
    private static uint calls;
    private static long sampled;
    private static long elapsed;
    private static long skipped;
    private static BinaryWriter writer;
    private static int captured;

    public static string Install()
    {
        MethodInfo target = AccessTools.DeclaredMethod(typeof(FlightIntegrator), "Integrate", new[] { typeof(Part) });
        // Any existing patch info means another Harmony patch is already on the method, so
        // installation is declined instead of stacked.
        if (target == null || Harmony.GetPatchInfo(target) != null)
        {
            return "Stock FlightIntegrator.Integrate is unavailable or owned by a plugin";
        }
        string unity = Path.Combine(Path.GetDirectoryName(Application.dataPath), "UnityPlayer.dll");
        if (!File.Exists(unity))
        {
            return "Unity player binary is unavailable";
        }
        using (FileStream input = File.OpenRead(unity))
        using (SHA256 hash = SHA256.Create())
        {
            // Compares the uppercase hex SHA-256 of the player binary with the stored constant,
            // and any mismatch refuses to patch.
            if (BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "") != UnityHash)
            {
                return "Unity player binary differs from the verified zero-vector implementation";
            }
        }
        new Harmony(Owner).Patch(target, transpiler: new HarmonyMethod(typeof(ZeroForceFeature), "Rewrite"));
        return "Installed";
    }

    public static string Backend()
    {
        return "Exact zero force/torque bypass in FlightIntegrator.Integrate";
    }

    public static void SetEnabled(bool value)
    {
        enabled = value;
    }

    public static long Applications()
    {
        return skipped;
    }

    public static long[] ReadCounters()
    {
        // The slots hold the sample count and the summed Stopwatch ticks, and the last two are
        // always zero.
        return new[] { sampled, elapsed, 0L, 0L };
    }

    public static void StartCapture(string path)
    {
        // CreateNew throws if the file already exists, so each capture needs a fresh path.
        writer = new BinaryWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536));
        writer.Write(826689114);
        captured = 0;
    }

    public static void StopCapture()
    {
        writer.Close();
        writer = null;
    }

    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> input)
    {
        List<CodeInstruction> body = new List<CodeInstruction>(input);
        Replace(body, "AddForce", "force", "ApplyForce");
        Replace(body, "AddTorque", "torque", "ApplyTorque");
        return body;
    }

    private static void Replace(List<CodeInstruction> body, string methodName, string fieldName, string replacementName)
    {
        MethodInfo method = AccessTools.DeclaredMethod(typeof(Rigidbody), methodName, new[] { typeof(Vector3) });
        FieldInfo field = AccessTools.DeclaredField(typeof(Part), fieldName);
        MethodInfo implicitCast = AccessTools.DeclaredMethod(typeof(Vector3d), "op_Implicit", new[] { typeof(Vector3d) });
        // If no call is found the index is -1, so loadStart becomes -2 and the check below throws.
        int call = body.FindIndex(code => code.Calls(method));
        int loadStart = call - 1;
        if (loadStart >= 1 && body[loadStart].opcode == OpCodes.Pop && body[loadStart - 1].opcode == OpCodes.Dup)
        {
            loadStart -= 2;
        }
        // The argument must come from the Part field converted from Vector3d, and the matched call
        // must be the only one, so exactly one site is rewritten.
        if (loadStart < 1 || !body[loadStart].Calls(implicitCast) || !body[loadStart - 1].LoadsField(field) ||
            body.FindLastIndex(code => code.Calls(method)) != call)
        {
            throw new InvalidOperationException("Unexpected stock callsite for accumulated " + fieldName);
        }
        // The stack already holds the Rigidbody and then the Vector3, which matches the wrapper's
        // (Rigidbody, Vector3) parameters, so only the opcode and the target change.
        body[call].opcode = OpCodes.Call;
        body[call].operand = AccessTools.DeclaredMethod(typeof(ZeroForceFeature), replacementName);
    }

    private static long Begin(Vector3 value, Rigidbody body, bool torque)
    {
        if (writer != null && captured < 65536)
        {
            // Each record is 13 bytes: a flag byte (bit 0 for torque, bit 1 when the body is
            // present) followed by three floats, with at most 65536 records.
            writer.Write((byte)((torque ? 1 : 0) | (body != null ? 2 : 0)));
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
            captured++;
        }
        // Only every 64th call is timed: calls 1 to 63 return 0 and call 64 returns a timestamp.
        if ((++calls & 63u) != 0)
        {
            return 0;
        }
        return Stopwatch.GetTimestamp();
    }

    private static void End(long start)
    {
        if (start == 0)
        {
            return;
        }
        elapsed += Stopwatch.GetTimestamp() - start;
        sampled++;
    }

    private static void ApplyForce(Rigidbody body, Vector3 value)
    {
        long start = Begin(value, body, false);
        // Skips only when skipping is enabled, the vector is exactly zero and the body is
        // non-null; otherwise the stock call runs.
        if (enabled && ZeroForceMath.Zero(value) && body != null)
        {
            skipped++;
        }
        else
        {
            body.AddForce(value);
        }
        End(start);
    }

    private static void ApplyTorque(Rigidbody body, Vector3 value)
    {
        long start = Begin(value, body, true);
        if (enabled && ZeroForceMath.Zero(value) && body != null)
        {
            skipped++;
        }
        else
        {
            body.AddTorque(value);
        }
        End(start);
    }
}

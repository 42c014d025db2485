/*
 * Replaces the per-particle origin shift in a FloatingOrigin method with a direct subtraction over
 * the particle array, by rewriting that method's IL. TryInsert finds the buffer read, the stock
 * shift loop and the SetParticles call. It then inserts a TrySubtract call before the loop and a
 * branch past the loop when that call returns true. In fused mode the buffer read goes through
 * ReadAndShift, which can flag the array as already shifted in a thread-static field that the next
 * TrySubtract consumes. Optional verification checks shifted particles against Vector3d results
 * and writes counts on quit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using UnityEngine;

using Debug = UnityEngine.Debug;

using HarmonyLib;

internal static class RegisteredParticleShift
{
    private const string NativeIo = "QuamevikParticleCopyTrace.dll";
    /// <summary>
    /// Output path for the counts. Null means counting and verification are off, and a non-null
    /// value blocks later EnableVerification calls.
    /// </summary>
    private static string results;
    /// <summary>
    /// Positions computed with Vector3d arithmetic before the in-place shift. Set to null once
    /// verification ends or fails.
    /// </summary>
    private static Vector3[] expected;
    private static long batches;
    private static long shifted;
    private static int checkedParticles;
    /// <summary>
    /// Once set, TrySubtract returns false for every later batch, so the stock loop runs.
    /// </summary>
    private static bool failed;
    /// <summary>
    /// Array that ReadAndShift reports as already shifted. It is per thread, so a read pairs with a
    /// TrySubtract on the same thread, and it is cleared on each read and each check.
    /// </summary>
    [ThreadStatic] private static ParticleSystem.Particle[] shiftedOnRead;

    [DllImport(NativeIo, CallingConvention = CallingConvention.Cdecl)]
    private static extern void
        begin_registered_shift(int count, double x, double y, double z);

    [DllImport(NativeIo, CallingConvention = CallingConvention.Cdecl)]
    private static extern int
        end_registered_shift();

    private static ParticleSystem.Particle[] ReadAndShift(ParticleSystem system,
        int count, Vector3d offset)
    {
        shiftedOnRead = null;
        // Only batches of 16 to 512 particles go through the native calls. Other batches are read
        // plainly and left to TrySubtract.
        if (count < 16 || count > 512)
            return system.GetParticleBuffer();
        begin_registered_shift(count, offset.x, offset.y, offset.z);
        ParticleSystem.Particle[] particles = null;
        try
        {
            particles = system.GetParticleBuffer();
            return particles;
        }
        finally
        {
            // Runs even if the read throws, in which case particles is null and nothing is marked.
            // A nonzero result marks this array so that the following TrySubtract skips it.
            if (end_registered_shift() != 0)
                shiftedOnRead = particles;
        }
    }

    internal static void EnableVerification(string output)
    {
        // Only the first call with a non-empty path takes effect.
        if (results != null || string.IsNullOrEmpty(output))
            return;
        results = output;
        expected = new Vector3[4096];
        Application.quitting += Save;
    }

    private static void Save()
    {
        // Writes a header and one row; the last column is 1 if any mismatch occurred.
        File.WriteAllText(results,
            "batches,particles,verified,mismatches\n" +
            string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}\n",
                batches, shifted, checkedParticles, failed ? 1 : 0));
    }

    /// <summary>
    /// Confirms that position occupies the first three floats of the particle struct, which the
    /// pointer loop in TrySubtract assumes.
    /// </summary>
    private static bool CheckLayout()
    {
        ParticleSystem.Particle particle = new ParticleSystem.Particle();
        particle.position = new Vector3(17f, 29f, 43f);
        unsafe
        {
            float* values = (float*)&particle;
            return values[0] == 17f && values[1] == 29f && values[2] == 43f;
        }
    }

    internal static bool TrySubtract(ParticleSystem.Particle[] particles,
        int count, Vector3d offset)
    {
        // A matching array was already shifted during the read, so it must not be shifted again. A
        // different array only clears the flag and falls through.
        if (shiftedOnRead != null)
        {
            bool returned = ReferenceEquals(particles, shiftedOnRead);
            shiftedOnRead = null;
            if (returned)
                return true;
        }
        // Returning false leaves the stock loop to run.
        if (!Supported || failed || particles == null ||
            count <= 0 || count > particles.Length)
            return false;
        // Batches larger than the 4096-slot buffer are shifted but not verified.
        bool verify = expected != null && count <= expected.Length;
        if (verify)
        {
            for (int index = count - 1; index >= 0; --index)
                expected[index] =
                    (Vector3)(((Vector3d)particles[index].position) - offset);
        }
        double x = offset.x;
        double y = offset.y;
        double z = offset.z;
        unsafe
        {
            fixed (ParticleSystem.Particle* pinned = particles)
            {
                // Walks from the end down to index 0. For count 3 the pointer visits pinned+2, +1
                // and +0, then stops at pinned. The do loop runs before its test, which is why
                // count must be above zero.
                ParticleSystem.Particle* particle = pinned + count;
                do
                {
                    float* position = (float*)--particle;
                    // Each float widens to double, has the double offset subtracted and rounds
                    // back to float.
                    position[0] = (float)(position[0] - x);
                    position[1] = (float)(position[1] - y);
                    position[2] = (float)(position[2] - z);
                } while (particle != pinned);
            }
        }
        if (results != null)
        {
            ++batches;
            shifted += count;
        }
        if (verify)
            CheckResult(particles, count);
        return true;
    }

    private static void CheckResult(ParticleSystem.Particle[] particles,
        int count)
    {
        for (int index = count - 1; index >= 0; --index)
        {
            Vector3 actual = particles[index].position;
            Vector3 wanted = expected[index];
            unsafe
            {
                float* actualValue = (float*)&actual;
                float* wantedValue = (float*)&wanted;
                // Compares raw bits, so +0 and -0 count as different, while identical NaN patterns
                // count as equal.
                if (*(int*)actualValue != *(int*)wantedValue ||
                    *(int*)(actualValue + 1) != *(int*)(wantedValue + 1) ||
                    *(int*)(actualValue + 2) != *(int*)(wantedValue + 2))
                {
                    // Writes the Vector3d results over the whole batch, then turns off both
                    // verification and the fast path.
                    for (int restore = count - 1; restore >= 0; --restore)
                        particles[restore].position = expected[restore];
                    expected = null;
                    failed = true;
                    Debug.LogError(
                        "[QUAMEVIK RegisteredParticleShift] Coordinates differ. " +
                        "Stock results restored.");
                    return;
                }
            }
        }
        checkedParticles += count;
        // Verification stops after 4096 matched particles; counting continues while an output path
        // is set.
        if (checkedParticles >= 4096)
        {
            expected = null;
            Debug.Log("[QUAMEVIK RegisteredParticleShift] Matched stock XYZ for " +
                checkedParticles + " particles");
        }
    }

    /// <summary>
    /// Every check that can fail runs before body is changed, so a false result leaves body
    /// untouched.
    /// </summary>
    internal static bool TryInsert(List<CodeInstruction> body,
        ILGenerator il, bool? enableFused = null)
    {
        FieldInfo particleSystems = AccessTools.DeclaredField(
            typeof(FloatingOrigin), "particleSystems");
        FieldInfo offset = AccessTools.DeclaredField(
            typeof(FloatingOrigin), "offsetNonKrakensbane");
        MethodInfo buffer = AccessTools.DeclaredMethod(
            typeof(ParticleSystemExt), "GetParticleBuffer");
        MethodInfo write = AccessTools.DeclaredMethod(
            typeof(ParticleSystem), "SetParticles",
            new[] { typeof(ParticleSystem.Particle[]), typeof(int) });
        if (particleSystems == null || offset == null ||
            buffer == null || write == null)
            return false;
        int systems = body.FindIndex(instruction =>
            instruction.LoadsField(particleSystems, false));
        if (systems < 0)
            return false;
        int read = body.FindIndex(systems,
            instruction => instruction.Calls(buffer));
        int setParticles = body.FindIndex(systems,
            instruction => instruction.Calls(write));
        // loadCount loads the SetParticles receiver, and the next two instructions load the array
        // and count locals. Jumping there skips the stock loop but still writes the particles
        // back.
        int loadCount = setParticles - 3;
        // read+3 stores the array local, read+6 branches past the loop, loadIndex loads the count
        // into the loop index, loadIndex+2 jumps to the loop test and loadIndex+3 begins the loop
        // body.
        int loadIndex = read + 9;
        if (read < systems || loadCount <= loadIndex + 12 ||
            body[read + 6].opcode != OpCodes.Ble_S ||
            !body[read + 3].IsStloc() ||
            !body[loadIndex].IsLdloc() ||
            !body[loadIndex + 1].IsStloc() ||
            body[loadIndex + 2].opcode != OpCodes.Br_S ||
            !body[loadIndex + 3].IsLdloc() ||
            !body[loadCount + 1].IsLdloc() ||
            !body[loadCount + 2].IsLdloc() ||
            !object.Equals(body[loadIndex].operand,
                body[loadCount + 2].operand) ||
            !object.Equals(body[loadIndex + 3].operand, body[read + 3].operand) ||
            !object.Equals(body[loadIndex + 3].operand,
                body[loadCount + 1].operand))
            return false;
        int origin = body.FindIndex(loadIndex + 4,
            instruction => instruction.LoadsField(offset, false));
        // The offset load must follow ldarg.0 inside the loop. loadIndex and loadCount must carry
        // no labels or exception blocks, so the inserted code is reached only by falling through.
        if (origin < loadIndex + 4 || origin >= loadCount ||
            body[origin - 1].opcode != OpCodes.Ldarg_0 ||
            body[loadIndex].labels.Count != 0 ||
            body[loadCount].labels.Count != 0 ||
            body[loadIndex].blocks.Count != 0 ||
            body[loadCount].blocks.Count != 0)
            return false;
        bool fused = enableFused ?? OriginPhaseTrace.RegisteredFusedActive;
        // A jump landing on the read would bypass the arguments inserted before it.
        if (fused && (body[read].labels.Count != 0 || body[read].blocks.Count != 0))
            return false;
        Label skipStockShift = il.DefineLabel();
        body[loadCount].labels.Add(skipStockShift);
        // The inserted instructions can push the branch target out of short-branch range.
        body[read + 6].opcode = OpCodes.Ble;
        // Copied here because the insertion below puts other instructions at loadIndex.
        CodeInstruction countLoad = new CodeInstruction(
            body[loadIndex].opcode, body[loadIndex].operand);
        // Pushes the array, the count and the offset for TrySubtract. A true result branches to
        // the SetParticles argument loads.
        body.InsertRange(loadIndex, new[] {
            new CodeInstruction(body[loadCount + 1].opcode,
                body[loadCount + 1].operand),
            new CodeInstruction(body[loadIndex].opcode, body[loadIndex].operand),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, offset),
            new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(
                typeof(RegisteredParticleShift), nameof(TrySubtract))),
            new CodeInstruction(OpCodes.Brtrue, skipStockShift) });
        // Inserting at read after the later insertion keeps the index read valid.
        if (fused)
        {
            body[read].operand = AccessTools.DeclaredMethod(
                typeof(RegisteredParticleShift), nameof(ReadAndShift));
            // The system argument is already on the stack, so adding the count and the offset
            // matches ReadAndShift's parameters.
            body.InsertRange(read, new[] {
                countLoad,
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, offset) });
        }
        return true;
    }

    /// <summary>
    /// The other static fields have no initializers, so declaring this one last leaves their values
    /// unaffected.
    /// </summary>
    private static readonly bool Supported = CheckLayout();
}

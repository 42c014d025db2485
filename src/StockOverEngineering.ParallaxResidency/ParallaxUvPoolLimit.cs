/*
 * Caps Parallax's shared queue of UV arrays at 750 idle entries by patching PQSMod_Parallax with
 * Harmony. In DetermineRequirements the single 750 constant becomes a call to MissingIdle, so the
 * value used there is the shortfall below 750. In OnQuadDestroy the single Enqueue call becomes
 * Return, which drops arrays once the queue is full. Install also trims the current queue, and if
 * any step throws it removes every patch under its owner id and logs the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Parallax;
using UnityEngine;

internal static class ParallaxUvPoolLimit
{
    private const string Owner = "quamevik.experimental.parallax-uv-pool";
    private const int IdleCapacity = 750;

    internal static void Install()
    {
        var harmony = new Harmony(Owner);

        try
        {
            var type = typeof(PQSMod_Parallax);
            harmony.Patch(AccessTools.DeclaredMethod(type, "DetermineRequirements"),
                transpiler: Hook("TopUp"),
                postfix: Hook("Report"));
            harmony.Patch(AccessTools.DeclaredMethod(type, "OnQuadDestroy"),
                transpiler: Hook("LimitReturns"));

            // Trimming after patching brings an already large queue down to the cap at once,
            // dropping the oldest entries first.
            int discarded = 0;
            while (PQSMod_Parallax.uvPool.Count > IdleCapacity)
            {
                PQSMod_Parallax.uvPool.Dequeue();
                discarded++;
            }

            Debug.Log("[QUAMEVIK Parallax UV Pool] idle capacity=" + IdleCapacity + " discarded=" + discarded);
        }
        catch (Exception ex)
        {
            harmony.UnpatchAll(Owner);
            Debug.LogException(ex);
        }
    }

    private static HarmonyMethod Hook(string method)
    {
        return new HarmonyMethod(typeof(ParallaxUvPoolLimit), method);
    }

    private static IEnumerable<CodeInstruction> TopUp(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var matches = code.Where(item => item.opcode == System.Reflection.Emit.OpCodes.Ldc_I4 &&
            Equals(item.operand, IdleCapacity)).ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("Unexpected Parallax UV reservation count");
        }

        // The existing instruction object is changed instead of replaced, so labels attached to it
        // stay valid.
        matches[0].opcode = System.Reflection.Emit.OpCodes.Call;
        matches[0].operand = AccessTools.DeclaredMethod(typeof(ParallaxUvPoolLimit), "MissingIdle");
        return code;
    }

    private static IEnumerable<CodeInstruction> LimitReturns(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var enqueue = AccessTools.DeclaredMethod(typeof(Queue<Vector3[]>), "Enqueue");
        var matches = code.Where(item => item.Calls(enqueue)).ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("Unexpected Parallax UV return count");
        }

        // A static call taking (queue, array) consumes the same two stack values as the instance
        // Enqueue call it replaces.
        matches[0].opcode = System.Reflection.Emit.OpCodes.Call;
        matches[0].operand = AccessTools.DeclaredMethod(typeof(ParallaxUvPoolLimit), "Return");
        return code;
    }

    private static int MissingIdle()
    {
        // Example: 600 idle arrays give 150, and 800 give 0.
        return Math.Max(0, IdleCapacity - PQSMod_Parallax.uvPool.Count);
    }

    private static void Return(Queue<Vector3[]> pool, Vector3[] data)
    {
        if (pool.Count < IdleCapacity)
        {
            pool.Enqueue(data);
        }
    }

    private static void Report(PQSMod_Parallax __instance)
    {
        Debug.Log("[QUAMEVIK Parallax UV Pool] body=" + __instance.sphere.name +
            " idle=" + PQSMod_Parallax.uvPool.Count +
            " assigned=" + PQSMod_Parallax.quadPlanetUVs.Count);
    }
}

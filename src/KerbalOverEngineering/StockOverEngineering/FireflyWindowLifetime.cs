/*
 * Awake runs once at the main menu, and when the startup option is on and an assembly with the
 * given name is loaded, Install checks three of its methods against stored body digests, caches
 * the fields it needs and attaches Harmony hooks. Any failure removes every patch under this owner
 * id and logs a warning. The manager's Awake prefix snapshots the shared static window list, and
 * the postfix records the windows added during that call, keyed to the manager in a weak table, so
 * that the OnDestroy postfix removes only those windows. That postfix and a prefix on the picker's
 * Open destroy the picker's textures. Counters are logged on quit.
 */
using HarmonyLib;
using Quamevik.Menu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StockOverEngineering;

// Releases the GUI windows and color-picker textures that Firefly's window
// manager leaves behind.
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class FireflyWindowLifetime : MonoBehaviour
{
    /// <summary>
    /// Harmony id for the patches; UnpatchAll with this id removes only this class's patches.
    /// </summary>
    private const string Owner = "StockOverEngineering.FireflyWindowLifetime";
    private const string Option = "firefly-effects";
    /// <summary>
    /// These fields are all filled in Install before any patch is applied, so the hooks never run
    /// with them unset.
    /// </summary>
    private static FieldInfo allWindows;
    private static FieldInfo editor;
    private static FieldInfo picker;
    private static FieldInfo sliders;
    private static FieldInfo[] textures;
    private static int windowsReleased;
    private static int texturesReleased;

    /// <summary>
    /// The component only installs patches; it destroys itself either way, and only the first
    /// matching assembly is used.
    /// </summary>
    void Awake()
    {
        if (StartupOptions.Enabled(Option))
        {
            foreach (var loaded in AssemblyLoader.loadedAssemblies)
            {
                if (loaded.assembly.GetName().Name == "Firefly")
                {
                    Install(loaded.assembly);
                    break;
                }
            }
        }
        Destroy(this);
    }

    private static void Install(Assembly assembly)
    {
        var harmony = new Harmony(Owner);
        try
        {
            // Passing true makes a missing type throw, which the catch turns into a warning.
            var manager = assembly.GetType("Firefly.GUI.WindowManager", true);
            var window = assembly.GetType("Firefly.GUI.Window", true);
            var colorPicker = assembly.GetType("Firefly.GUI.ColorPickerWindow", true);
            var awake = AccessTools.DeclaredMethod(manager, "Awake", Type.EmptyTypes);
            var destroy = AccessTools.DeclaredMethod(manager, "OnDestroy", Type.EmptyTypes);
            var open = AccessTools.DeclaredMethod(colorPicker, "Open");
            // Patching stops unless all three bodies hash to the stored digests, so the hooks are
            // only attached to the method bodies they were written against.
            if (!MethodContract.Matches(awake, "EECCF357CD6063881043E366A62E4E1AFA0D5DA6E914F3D5F9531F86FD19F08E")
                || !MethodContract.Matches(destroy, "584DC36A40AA35D4C54C9493076D62D1B7E2599B0A6BED6DAAE5D2721C6C127F")
                || !MethodContract.Matches(open, "8150A032AF64624E2E24F1A4B3786347727A315AF484F6EA5316B0335C7AE6C2"))
            {
                throw new NotSupportedException("Firefly GUI window ownership callbacks changed.");
            }
            allWindows = AccessTools.DeclaredField(window, "AllWindows");
            editor = AccessTools.DeclaredField(manager, "effectEditor");
            // The picker field is looked up on the declared type of the editor field rather than
            // on a named type.
            picker = AccessTools.DeclaredField(editor.FieldType, "colorPicker");
            sliders = AccessTools.DeclaredField(colorPicker, "sliderTex");
            var names = new[] { "hueTex", "pickerTex", "colorTex", "hueSelectorTex", "pickerSelectorTex" };
            textures = Array.ConvertAll(names, name => AccessTools.DeclaredField(colorPicker, name));
            // Awake gets both a prefix and a postfix so that Harmony can pass the prefix's
            // snapshot to the postfix through __state.
            harmony.Patch(awake, Hook("BeforeAwake"), Hook("AfterAwake"));
            harmony.Patch(destroy, null, Hook("AfterDestroy"));
            harmony.Patch(open, Hook("BeforeOpen"));
            Application.quitting += Report;
            Debug.Log("[QUAMEVIK Firefly Windows] Installed.");
        }
        catch (Exception error)
        {
            // Undoes any patch already applied before the failure.
            harmony.UnpatchAll(Owner);
            Debug.LogWarning("[QUAMEVIK Firefly Windows] " + error.Message);
        }
    }

    private static HarmonyMethod Hook(string method)
    {
        return new HarmonyMethod(typeof(FireflyWindowLifetime), method);
    }

    /// <summary>
    /// Reads the static window list on each access.
    /// </summary>
    private static IList Windows
    {
        get { return (IList)allWindows.GetValue(null); }
    }

    /// <summary>
    /// If the list held A and B before the manager's Awake and A, B, C and D after it, AfterAwake
    /// credits C and D to that manager.
    /// </summary>
    private static void BeforeAwake(out HashSet<object> __state)
    {
        __state = new HashSet<object>();
        foreach (var window in Windows)
        {
            __state.Add(window);
        }
    }

    private static void AfterAwake(object __instance, HashSet<object> __state)
    {
        // The list is created on first use of a manager and gathers the windows added by each of
        // its Awake calls.
        var owned = WindowsByManager.GetOrCreateValue(__instance);
        foreach (var window in Windows)
        {
            if (!__state.Contains(window))
            {
                owned.Add(window);
            }
        }
    }

    /// <summary>
    /// The picker textures are released even for a manager with no recorded windows, and such a
    /// manager then returns early.
    /// </summary>
    private static void AfterDestroy(object __instance)
    {
        var effectEditor = editor.GetValue(__instance);
        var colorPicker = effectEditor == null ? null : picker.GetValue(effectEditor);
        if (colorPicker != null)
        {
            ReleaseTextures(colorPicker);
        }
        List<object> owned;
        if (!WindowsByManager.TryGetValue(__instance, out owned))
        {
            return;
        }
        foreach (var window in owned)
        {
            // The Contains check keeps windows already removed elsewhere out of the count.
            if (Windows.Contains(window))
            {
                Windows.Remove(window);
                windowsReleased++;
            }
        }
        // The entry is dropped so the same windows are not processed again.
        WindowsByManager.Remove(__instance);
    }

    /// <summary>
    /// Releases whatever textures the picker still holds before Open runs.
    /// </summary>
    private static void BeforeOpen(object __instance)
    {
        ReleaseTextures(__instance);
    }

    /// <summary>
    /// The five texture fields are nulled after their textures are destroyed; the slider array is
    /// kept but its entries are cleared, and a null array ends the call.
    /// </summary>
    private static void ReleaseTextures(object colorPicker)
    {
        foreach (var field in textures)
        {
            Release(field.GetValue(colorPicker) as Texture2D);
            field.SetValue(colorPicker, null);
        }
        var colors = (Texture2D[])sliders.GetValue(colorPicker);
        if (colors == null)
        {
            return;
        }
        foreach (var texture in colors)
        {
            Release(texture);
        }
        Array.Clear(colors, 0, colors.Length);
    }

    /// <summary>
    /// Texture2D uses Unity's overloaded null check, so textures that are missing or already
    /// destroyed are skipped and not counted.
    /// </summary>
    private static void Release(Texture2D owned)
    {
        if (owned == null)
        {
            return;
        }
        Destroy(owned);
        texturesReleased++;
    }

    private static void Report()
    {
        Debug.Log("[QUAMEVIK Firefly Windows] windows=" + windowsReleased
            + " textures=" + texturesReleased);
    }

    /// <summary>
    /// Keys are held weakly, so a manager that is never destroyed is not kept alive by this table.
    /// </summary>
    private static readonly ConditionalWeakTable<object, List<object>> WindowsByManager =
        new ConditionalWeakTable<object, List<object>>();
}

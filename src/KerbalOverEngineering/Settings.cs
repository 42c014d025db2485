/*
 * Exposes one shared static map from string keys to integers.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

class SettingsValues
{
    internal static Dictionary<string, int> Values;
}

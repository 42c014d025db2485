/*
 * Holds one static string-to-integer map, null until assigned.
 */
using System.Collections.Generic;

internal class RALNOTRAControllerState
{
    internal static Dictionary<string, int> Counters;
}

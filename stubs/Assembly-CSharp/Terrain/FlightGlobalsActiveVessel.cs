// Stand-in for the game's FlightGlobals.ActiveVessel, the one member 058's gallery refresh reads
// (the flight area's FlightGlobals stand-in may hold the same member; keep one).
using UnityEngine;

public partial class FlightGlobals : MonoBehaviour
{
    public static Vessel ActiveVessel { get; set; }
}

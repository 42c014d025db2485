// Stand-in for the game's music player (MusicLogic, kept across scenes): entering flight starts
// the flight playlist coroutine from PlayFlight(); leaving it resets the flight values (the
// playlist routine is left running, as in the game).
using System.Collections;
using UnityEngine;

public partial class MusicLogic : MonoBehaviour
{
    public static MusicLogic fetch;
    public int flightTracksPlayed;
    public bool flightMusicActive;

    private void Awake()
    {
        fetch = this;
        GameEvents.onLevelWasLoaded.Add(SceneLoaded);
    }

    private void SceneLoaded(GameScenes scene)
    {
        if (scene == GameScenes.FLIGHT) FlightSpaceMusic();
        else if (flightMusicActive) ResetFlightValues();
    }

    public void FlightSpaceMusic()
    {
        flightMusicActive = true;
        StartCoroutine(PlayFlight());
    }

    /// <summary>Plays one flight track a frame.</summary>
    public IEnumerator PlayFlight()
    {
        while (true) {
            flightTracksPlayed++;
            yield return null;
        }
    }

    public void ResetFlightValues()
    {
        flightMusicActive = false;
    }

    private void OnDestroy()
    {
        if (fetch == this) fetch = null;
        GameEvents.onLevelWasLoaded.Remove(SceneLoaded);
    }
}

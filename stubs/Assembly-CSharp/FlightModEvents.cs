// Stand-in for the game's camera-change event and flight globals that the visual and FAR add-ons
// reach (GameEvents.OnCameraChange, FlightGlobals.ActiveVessel and ready).
public static partial class GameEvents
{
    public static EventData<CameraManager.CameraMode> OnCameraChange = new EventData<CameraManager.CameraMode>("OnCameraChange");
}

public partial class FlightGlobals : UnityEngine.MonoBehaviour
{
    public static Vessel ActiveVessel { get; set; }
    public static bool ready { get; set; }
}

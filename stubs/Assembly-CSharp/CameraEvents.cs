// Stand-in for the game's camera-change event that Deferred subscribes to (GameEvents.OnCameraChange).
public static partial class GameEvents
{
    public static EventData<CameraManager.CameraMode> OnCameraChange = new EventData<CameraManager.CameraMode>("OnCameraChange");
}

// Stand-in for the game's camera manager and internal (IVA) modules.
using UnityEngine;

public partial class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight = 0, Map = 1, External = 2, IVA = 3, Internal = 4 }
    public static CameraManager Instance { get; private set; }
    public CameraMode currentCameraMode = CameraMode.Flight;
    private void Awake() { Instance = this; }
}

public partial class InternalModel : MonoBehaviour { }

public partial class InternalModule : MonoBehaviour
{
    public InternalModel internalModel;
}

// Stand-in for the game's flight UI objects the flight add-ons patch: the UI master controller
// (persistent; on a scene change it destroys the current tooltip and the scene's dialog canvas),
// tooltips, the map view and its orbit-line material, the crew hatch controller and its tooltip,
// vessel overlays and their camera, and the autopilot, navball and runway handlers, which like the
// game's subscribe to events and never unsubscribe.
using UnityEngine;
using KSP.UI.TooltipTypes;

namespace KSP.UI
{
    public partial class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; private set; }
        public Tooltip currentTooltip;
        public Canvas dialogCanvas;

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneChange);
        }

        private void OnSceneChange(GameScenes scene)
        {
            if (currentTooltip != null) Destroy(currentTooltip.gameObject);
            if (dialogCanvas != null) Destroy(dialogCanvas.gameObject);
            currentTooltip = null;
            dialogCanvas = null;
        }

        public void ShowTooltip(Tooltip tooltip)
        {
            tooltip.transform.SetParent(transform);
            currentTooltip = tooltip;
        }
    }
}

namespace KSP.UI.TooltipTypes
{
    public partial class Tooltip : MonoBehaviour { }

    public partial class Tooltip_Text : Tooltip
    {
        public string text;
    }
}

public partial class MapView : MonoBehaviour
{
    private static Material orbitLinesStatic;
    public static MapView fetch;
    public Material orbitLinesMaterial;
    public static Material OrbitLinesMaterialStatic =>
        orbitLinesStatic ?? (orbitLinesStatic = new Material(Shader.Find("Particles/Additive")) { name = "OrbitLines" });

    private void Awake()
    {
        fetch = this;
        orbitLinesMaterial = new Material(OrbitLinesMaterialStatic);
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(fetch, this)) fetch = null;
    }
}

/// <summary>The hatch tooltip is made on first use under the persistent UI controller.</summary>
public partial class CrewHatchController : MonoBehaviour
{
    private Tooltip_Text crewHatchTooltip;

    public Tooltip_Text CrewHatchTooltip {
        get {
            if (crewHatchTooltip == null) {
                var tooltip = new GameObject("Tooltip_Text").AddComponent<Tooltip_Text>();
                tooltip.text = "Hatch";
                if (KSP.UI.UIMasterController.Instance != null) tooltip.transform.SetParent(KSP.UI.UIMasterController.Instance.transform);
                crewHatchTooltip = tooltip;
            }
            return crewHatchTooltip;
        }
    }

    private void OnDestroy() { }
}

/// <summary>The overlay camera is kept across scenes; OnDestroy only drops the reference.</summary>
public partial class FlightVesselOverlays : MonoBehaviour
{
    public Camera overlayCamera;

    private void Awake()
    {
        overlayCamera = new GameObject("VesselOverlayCamera").AddComponent<Camera>();
        DontDestroyOnLoad(overlayCamera.gameObject);
    }

    private void OnDestroy() { overlayCamera = null; }
}

public partial class VesselAutopilotUI : MonoBehaviour
{
    public int settingsApplied;
    private void Start() => GameEvents.OnGameSettingsApplied.Add(onGameParametersChanged);
    private void onGameParametersChanged() => settingsApplied++;
    private void OnDestroy() { }
}

namespace KSP.UI.Screens.Flight
{
    public partial class NavBallToggle : MonoBehaviour
    {
        public int mapExits;
        private void Start() => GameEvents.OnMapExited.Add(OnMapExited);
        private void OnMapExited() => mapExits++;
        private void OnDestroy() { }
    }
}

public partial class DestructibleBuilding : MonoBehaviour
{
    public static EventData<DestructibleBuilding> OnLoaded = new EventData<DestructibleBuilding>("DestructibleBuilding.OnLoaded");
    private void Start() => OnLoaded.Fire(this);
}

public partial class RunwayCollisionHandler : MonoBehaviour
{
    public readonly System.Collections.Generic.List<DestructibleBuilding> sections = new System.Collections.Generic.List<DestructibleBuilding>();
    private void Awake() => DestructibleBuilding.OnLoaded.Add(OnSectionLoaded);
    private void OnSectionLoaded(DestructibleBuilding building) { if (building.name.StartsWith("Runway")) sections.Add(building); }
    private void OnDestroy() { }
}

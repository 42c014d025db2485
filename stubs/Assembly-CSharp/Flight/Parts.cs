// Stand-in for the game's flight part state around Part and PartModule: part info and prefab,
// variants with attach nodes and materials, proto snapshots, and the modules the flight add-ons
// reach (command, inventory, variants, cargo, EVA kerbal). PartModule.Awake/Start call
// OnAwake/OnStart as the game does.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Part
{
    public AvailablePart partInfo;
    public PartVariant baseVariant;
    public ProtoPartSnapshot protoPartSnapshot;
    public KSP.UI.Screens.ProtoStageIcon stackIcon;
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode srfAttachNode;

    private void OnDestroy()
    {
        // The part leaves its vessel; the vessel's list still names it until the vessel goes.
        if (vessel != null && ReferenceEquals(vessel.rootPart, this)) vessel.rootPart = null;
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule module in Modules) if (module is T found) return found;
        return null;
    }
}

public partial class AvailablePart
{
    public string name;
    public Part partPrefab;
}

public partial class PartVariant
{
    private List<AttachNode> attachNodes = new List<AttachNode>();
    private AttachNode srfAttachNode;
    public string Name;
    public List<Material> Materials = new List<Material>();
    public PartVariant(string name) { Name = name; }
    public List<AttachNode> AttachNodes => attachNodes;
    public AttachNode SrfAttachNode { get => srfAttachNode; set => srfAttachNode = value; }
}

public partial class AttachNode
{
    public string id;
    public Part owner;
    public Part attachedPart;
    public AttachNode(string id, Part owner) { this.id = id; this.owner = owner; }
}

public partial class ProtoPartSnapshot
{
    public Part partRef;
    public string partName;
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
}

public partial class ProtoPartModuleSnapshot
{
    public PartModule moduleRef;
    public string moduleName;
}

public partial class PartModule
{
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }
    public ProtoPartModuleSnapshot snapshot;
    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }

    private void Awake()
    {
        if ((object)part == null) part = GetComponent<Part>();
        moduleName = GetType().Name;
        OnAwake();
    }

    private void Start() => OnStart(HighLogic.LoadedSceneIsFlight ? StartState.Flying : StartState.None);
}

public partial class ModuleCommand : PartModule { }

public partial class KerbalEVA : PartModule { }

/// <summary>A kerbal's or a part's inventory; it follows inventory changes while it lives.</summary>
public partial class ModuleInventoryPart : PartModule
{
    public KerbalEVA kerbalReference;
    public int changes;

    public override void OnStart(StartState state)
    {
        kerbalReference = part.FindModuleImplementing<KerbalEVA>();
        GameEvents.onModuleInventoryChanged.Add(InventoryChanged);
    }

    private void InventoryChanged(ModuleInventoryPart inventory) { if (inventory == this) changes++; }

    public void OnDestroy() => GameEvents.onModuleInventoryChanged.Remove(InventoryChanged);
}

/// <summary>Applies the part's base variant to its renderers' own materials on awake.</summary>
public partial class ModulePartVariants : PartModule
{
    public override void OnAwake()
    {
        PartVariant variant = part.baseVariant;
        if (variant == null || variant.Materials.Count == 0) return;
        Material source = variant.Materials[0];
        foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true)) {
            if (renderer.material == null) continue;
            if (renderer.material.shader != source.shader) renderer.material.shader = source.shader;
            renderer.material.CopyPropertiesFromMaterial(source);
            renderer.material.name = source.name + " (" + part.partName + ")";
        }
    }
}

/// <summary>A part that can be carried in inventories; it follows EVA construction mode from start,
/// and like the game's never unsubscribes.</summary>
public partial class ModuleCargoPart : PartModule
{
    public bool constructionMode;
    public override void OnStart(StartState state) => GameEvents.OnEVAConstructionMode.Add(OnEVAConstructionMode);
    private void OnEVAConstructionMode(bool open) => constructionMode = open;
}

namespace Expansions.Serenity
{
    public partial class BaseServo : PartModule { }
}

public static partial class GameEvents
{
    public static EventData<bool> OnEVAConstructionMode = new EventData<bool>("OnEVAConstructionMode");
    public static EventData<ModuleInventoryPart> onModuleInventoryChanged = new EventData<ModuleInventoryPart>("onModuleInventoryChanged");
    public static EventVoid OnMapExited = new EventVoid("OnMapExited");
    public static EventData<Vessel, PatchedConicSolver> onManeuverAdded = new EventData<Vessel, PatchedConicSolver>("onManeuverAdded");
    public static EventData<Vessel, PatchedConicSolver> onManeuverRemoved = new EventData<Vessel, PatchedConicSolver>("onManeuverRemoved");
}

// Stand-in for the game's delta-v simulation records: the stage, its engines and parts, and the
// fuel groups (DeltaVEngineResourcePartInfo) that GetEngineResourceParts collects for its engines.
using System.Collections.Generic;

public partial class Propellant
{
    public int id;
    public Propellant(int id) { this.id = id; }
}

public partial class DeltaVPropellantInfo
{
    public Propellant propellant;
    public DeltaVPropellantInfo(Propellant propellant) { this.propellant = propellant; }
}

public partial class DeltaVPartInfo
{
    public Part part;
    public DeltaVPartInfo(Part part) { this.part = part; }
}

public partial class DeltaVEngineInfo
{
    public DeltaVPartInfo partInfo;
    public List<DeltaVPropellantInfo> propellantInfo = new List<DeltaVPropellantInfo>();
    public DeltaVEngineInfo(DeltaVPartInfo partInfo) { this.partInfo = partInfo; }
}

/// <summary>One fuel group: a part that feeds engines, with the propellant ids drawn from it.</summary>
public partial class DeltaVEngineResourcePartInfo
{
    public DeltaVPartInfo resourcePart;
    public List<int> resourceIdsUsed = new List<int>();
    public DeltaVEngineResourcePartInfo(DeltaVPartInfo resourcePart) { this.resourcePart = resourcePart; }
}

public static partial class DeltaVEngineResourcePartExtensions
{
    /// <summary>The group of that part (matched by persistent id), or null.</summary>
    public static DeltaVEngineResourcePartInfo Get(this List<DeltaVEngineResourcePartInfo> list, DeltaVPartInfo part)
    {
        if (part.part == null) return null;
        for (int i = 0; i < list.Count; i++)
        {
            Part owner = list[i].resourcePart.part;
            if (owner != null && owner.persistentId == part.part.persistentId) return list[i];
        }
        return null;
    }
}

public partial class DeltaVStageInfo
{
    protected Dictionary<uint, DeltaVPartInfo> partInfoDictionary = new Dictionary<uint, DeltaVPartInfo>();

    public DeltaVStageInfo(IEnumerable<Part> parts)
    {
        foreach (Part part in parts) partInfoDictionary[part.persistentId] = new DeltaVPartInfo(part);
    }

    public DeltaVPartInfo GetPartInfo(Part part) => partInfoDictionary[part.persistentId];

    /// <summary>
    /// The fuel groups of the engines: every part of an engine's crossfeed set that holds one of
    /// its propellants, in engine and set order, each with the propellant ids it gives.
    /// </summary>
    private List<DeltaVEngineResourcePartInfo> GetEngineResourceParts(List<DeltaVEngineInfo> engines)
    {
        List<DeltaVEngineResourcePartInfo> groups = new List<DeltaVEngineResourcePartInfo>();
        for (int e = 0; e < engines.Count; e++)
        {
            DeltaVEngineInfo engine = engines[e];
            foreach (Part part in engine.partInfo.part.simulationCrossfeedPartSet.GetParts())
            {
                DeltaVPartInfo info;
                if (!partInfoDictionary.TryGetValue(part.persistentId, out info)) continue;
                for (int j = 0; j < engine.propellantInfo.Count; j++)
                {
                    int id = engine.propellantInfo[j].propellant.id;
                    if (!part.SimulationResources.Contains(id)) continue;
                    DeltaVEngineResourcePartInfo group = groups.Get(info);
                    if (group == null)
                    {
                        group = new DeltaVEngineResourcePartInfo(info);
                        groups.Add(group);
                    }
                    if (!group.resourceIdsUsed.Contains(id)) group.resourceIdsUsed.Add(id);
                }
            }
        }
        return groups;
    }
}

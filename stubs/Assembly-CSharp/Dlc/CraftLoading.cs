// Stand-in for the game's craft loading: ShipConstruct.LoadShip builds parts from PART nodes
// (`part = name_<craftID>`, `parent = <craftID>`, `attach = <node>,<craftID>`), each a clone of
// the part's prefab (`ldfld partPrefab; call Instantiate<Part>`), links them by craftID
// (KSPUtil.GetPartByCraftID) and initializes their modules.
using System.Collections.Generic;
using UnityEngine;

public static partial class KSPUtil
{
    public static Part GetPartByCraftID(List<Part> parts, uint id)
    {
        for (int i = 0; i < parts.Count; i++)
            if (parts[i] != null && parts[i].craftID == id) return parts[i];
        return null;
    }
}

public partial class Part
{
    public uint craftID;
    public bool modulesInitialized;
    public void InitializeModules()
    {
        foreach (PartModule module in Modules) module.part = this;
        modulesInitialized = true;
    }
}

public partial class AttachNode
{
    public uint attachedPartId;

    public void FindAttachedPart(List<Part> parts)
    {
        attachedPart = KSPUtil.GetPartByCraftID(parts, attachedPartId);
    }
}

public partial class ShipConstruct
{
    public List<Part> parts = new List<Part>();
    public string shipName = "";

    /// <summary>
    /// This stub never reads launchID or verifyFacility, always returns true and leaves
    /// errorMessage empty, while the game's LoadShip can return false and give the reason in
    /// errorMessage.
    /// </summary>
    public bool LoadShip(ConfigNode root, uint launchID, bool verifyFacility, out string errorMessage)
    {
        errorMessage = "";
        shipName = root.GetValue("ship") ?? "";
        var parents = new List<uint>();
        foreach (ConfigNode node in root.GetNodes("PART")) {
            string tag = node.GetValue("part");
            int split = tag.LastIndexOf('_');
            string name = tag.Substring(0, split);
            AvailablePart available = PartLoader.getPartInfoByName(name);
            Part part = available != null ? UnityEngine.Object.Instantiate<Part>(available.partPrefab)
                : new GameObject(name).AddComponent<Part>();
            part.partName = name;
            part.craftID = uint.Parse(tag.Substring(split + 1));
            parents.Add(uint.Parse(node.GetValue("parent") ?? "0"));
            foreach (ConfigNode.Value value in node.values) {
                if (value.name != "attach") continue;
                string[] fields = value.value.Split(',');
                part.attachNodes.Add(new AttachNode(fields[0], part) { attachedPartId = uint.Parse(fields[1]) });
            }
            parts.Add(part);
        }
        for (int i = 0; i < parts.Count; i++) {
            Part part = parts[i];
            part.parent = KSPUtil.GetPartByCraftID(parts, parents[i]);
            if (part.parent != null) {
                part.parent.children.Add(part);
                part.transform.SetParent(part.parent.transform, false);
            }
            foreach (AttachNode attach in part.attachNodes)
                attach.attachedPart = KSPUtil.GetPartByCraftID(parts, attach.attachedPartId);
        }
        for (int i = 0; i < parts.Count; i++)
            parts[i].InitializeModules();
        return true;
    }
}

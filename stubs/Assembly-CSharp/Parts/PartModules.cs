// Stand-in for the game's per-frame module dispatch: PartModuleList and Part.ModulesOnUpdate,
// which calls OnUpdate of each enabled module.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PartModuleList
{
    private readonly List<PartModule> modules = new List<PartModule>();
    public int Count => modules.Count;
    public PartModule this[int index] => modules[index];
    public void Add(PartModule module) { modules.Add(module); }
}

public partial class PartModule
{
    public bool isEnabled = true;
    public virtual void OnUpdate() { }
}

public partial class Part
{
    public PartModuleList modules = new PartModuleList();

    [StandIn.StandInShape("dup-pop:get_Item:1")]
    [StandIn.StandInShape("dup-pop:get_Item:2")]
    public void ModulesOnUpdate()
    {
        int count = modules.Count;
        for (int i = 0; i < count; i++)
        {
            if (!modules[i].isEnabled) continue;
            try
            {
                modules[i].OnUpdate();
            }
            catch (Exception error)
            {
                Debug.LogError("[" + modules[i].moduleName + "] OnUpdate: " + error);
            }
        }
    }
}

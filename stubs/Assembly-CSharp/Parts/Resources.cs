// Stand-in for the game's part resources: PartResourceDefinition, PartResource, PartResourceList
// (ordered over DictionaryValueList), and the Part members that read or move them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PartResourceDefinition
{
    public string name;
    public int id;
    public float density;
    public double specificHeatCapacity;
    public PartResourceDefinition(string name, int id, float density, double specificHeatCapacity)
    { this.name = name; this.id = id; this.density = density; this.specificHeatCapacity = specificHeatCapacity; }
}

public partial class PartResource
{
    public enum FlowMode { None = 0, Out = 1, In = 2, Both = 3 }
    public Part part;
    public PartResourceDefinition info;
    public double amount;
    public double maxAmount;
    public FlowMode flowMode = FlowMode.Both;
    public PartResource(Part part, PartResourceDefinition info, double amount, double maxAmount)
    { this.part = part; this.info = info; this.amount = amount; this.maxAmount = maxAmount; }
}

/// <summary>A dictionary that also keeps its values in insertion order.</summary>
public partial class DictionaryValueList<TKey, TValue>
{
    public List<TValue> ValuesList => list;
}

public partial class PartResourceList
{
    protected DictionaryValueList<int, PartResource> dict = new DictionaryValueList<int, PartResource>();
    public int Count => dict.Count;
    public PartResource this[int index] => dict.ValuesList[index];
    public bool Contains(int id) => dict.Contains(id);
    public PartResource Add(PartResource resource) { dict.Add(resource.info.id, resource); return resource; }
}

public partial class Part
{
    public uint persistentId;
    public double resourceRequestRemainingThreshold = 1E-08;
    public int resourcePriority;
    private PartResourceList resources = new PartResourceList();
    private PartResourceList simulationResources = new PartResourceList();
    public PartResourceList Resources => resources;
    public PartResourceList SimulationResources => simulationResources;
    public PartSet simulationCrossfeedPartSet;

    /// <summary>Mass of the resources held, with their thermal mass in the out value.</summary>
    [StandIn.StandInShape("dup-pop:get_Resources")]
    public float GetResourceMass(out double resourceThermalMass)
    {
        float mass = 0f;
        double thermal = 0.0;
        int count = Resources.Count;
        for (int i = 0; i < count; i++)
        {
            PartResource resource = Resources[i];
            float resourceMass = (float)resource.amount * resource.info.density;
            mass += resourceMass;
            thermal += resourceMass * resource.info.specificHeatCapacity;
        }
        resourceThermalMass = thermal;
        return mass;
    }

    /// <summary>
    /// Moves amount into (positive) or out of (negative) the resource, as its flow mode allows;
    /// returns how much was taken, or minus what was stored.
    /// </summary>
    public double TransferResource(PartResource resource, double amount, Part other, bool simulate)
    {
        int mode = (int)resource.flowMode;
        if (amount < 0)
        {
            if (mode == 0 || mode == 2) return 0;
            double wanted = -amount;
            if (wanted >= resource.amount) { double all = resource.amount; resource.amount = 0; return all; }
            resource.amount = resource.amount - wanted;
            return wanted;
        }
        if (mode == 0 || mode == 1) return 0;
        double room = resource.maxAmount - resource.amount;
        double stored = amount < room ? amount : room;
        resource.amount += stored;
        return -stored;
    }
}

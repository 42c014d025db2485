// Stand-in for the game's staging and engine gauges: ModuleEngines keeps one stage icon gauge per
// propellant and UpdatePropellantGauge fills it from the propellant's fuel fraction; KerbalEVA
// keeps its ladder triggers; StageManager activates stages.
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

public partial class Propellant
{
    public string name = "";
    public string displayName = "";
    public double currentAmount;
    public double totalResourceCapacity;
}

public partial class ModuleEngines : PartModule
{
    public List<Propellant> propellants = new List<Propellant>();
    protected Dictionary<Propellant, ProtoStageIconInfo> propellantGauges = new Dictionary<Propellant, ProtoStageIconInfo>();

    /// <summary>Shows a gauge for a propellant on the stage icon.</summary>
    public ProtoStageIconInfo AddPropellantGauge(Propellant propellant)
    {
        var gauge = new ProtoStageIconInfo();
        propellantGauges[propellant] = gauge;
        return gauge;
    }

    public void UpdatePropellantGauge(Propellant propellant)
    {
        if (propellantGauges.ContainsKey(propellant)) {
            float fraction = propellant.totalResourceCapacity > 0.0
                ? (float)(propellant.currentAmount / propellant.totalResourceCapacity) : 0f;
            propellantGauges[propellant].SetValue(fraction);
            propellantGauges[propellant].SetMessage(propellant.displayName);
        }
    }
}

public partial class KerbalEVA : PartModule
{
    private List<Collider> currentLadderTriggers = new List<Collider>();
    public bool OnALadder => currentLadderTriggers.Count > 0;

    protected void CheckLadderTriggers()
    {
        for (int i = currentLadderTriggers.Count - 1; i >= 0; i--)
            if (currentLadderTriggers[i] != null && !currentLadderTriggers[i].enabled)
                currentLadderTriggers.RemoveAt(i);
    }
}

namespace KSP.UI.Screens
{
    public partial class ProtoStageIconInfo
    {
        public float value;
        public string message = "";
        public void SetValue(float value) { this.value = value; }
        public void SetMessage(string message) { this.message = message; }
    }

    public partial class StageManager : MonoBehaviour
    {
        public static StageManager Instance { get; private set; }
        public static int CurrentStage;
        private void Awake() { Instance = this; }

        /// <summary>Activates the parts of a stage.</summary>
        public static void ActivateStage(List<Part> stageParts)
        {
            var activating = new List<Part>();
            // This stub activates no part: it only gathers the non-null parts and lowers
            // CurrentStage by one, whereas staging in the game activates the parts of the stage.
            foreach (Part part in stageParts) if (part != null) activating.Add(part);
            CurrentStage--;
        }
    }
}

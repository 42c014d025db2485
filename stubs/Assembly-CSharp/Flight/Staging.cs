// Stand-in for the game's staging UI model: a part's ProtoStageIcon with its StageIcon view and
// info boxes (the views are UI objects of the flight scene).
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public partial class ProtoStageIcon
    {
        private StageIcon stageIcon;
        private List<ProtoStageIconInfo> infoBoxes = new List<ProtoStageIconInfo>();
        public Part Part { get; private set; }
        public ProtoStageIcon(Part part) { Part = part; }
        public StageIcon StageIcon => stageIcon;

        /// <summary>Creates the icon's view and one info box under the staging stack.</summary>
        public void CreateView(Transform stack)
        {
            stageIcon = new GameObject("StageIcon " + Part.partName).AddComponent<StageIcon>();
            stageIcon.transform.SetParent(stack);
            stageIcon.ProtoIcon = this;
            var info = new ProtoStageIconInfo { ProtoIcon = this };
            info.infoBoxRef = new GameObject("InfoBox").AddComponent<StageIconInfoBox>();
            info.infoBoxRef.transform.SetParent(stageIcon.transform);
            infoBoxes.Add(info);
        }
    }

    public partial class StageIcon : MonoBehaviour
    {
        public ProtoStageIcon ProtoIcon;
    }

    public partial class ProtoStageIconInfo
    {
        public ProtoStageIcon ProtoIcon;
        public StageIconInfoBox infoBoxRef;
    }

    public partial class StageIconInfoBox : MonoBehaviour { }
}

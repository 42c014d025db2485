// Stand-in for the game's crew portraits: each Kerbal (and EVA kerbal) renders its avatar in a
// coroutine that waits between renders, into a KerbalPortrait on the flight UI.
using System.Collections;
using KSP.UI.Screens.Flight;
using UnityEngine;

public partial class Kerbal : MonoBehaviour
{
    public KerbalPortrait portrait;
    public float avatarUpdateInterval = 0.2f;
    /// <summary>How often the avatar camera rendered.</summary>
    public int avatarRenders;

    protected virtual void Start() { StartCoroutine(kerbalAvatarUpdateCycle()); }

    protected IEnumerator kerbalAvatarUpdateCycle()
    {
        while (true) {
            avatarRenders++;
            yield return new WaitForSeconds(avatarUpdateInterval);
        }
    }
}

public partial class KerbalEVA
{
    public KerbalPortrait portrait;
    public int avatarRenders;

    protected IEnumerator kerbalAvatarUpdateCycle()
    {
        while (true) {
            avatarRenders++;
            yield return new WaitForSeconds(0.2f);
        }
    }
}

namespace KSP.UI.Util
{
    public static partial class RectUtil
    {
        public enum ContainmentLevel { None, Partial, Full }
    }

    public partial class RectContainmentDetector : MonoBehaviour
    {
        public RectTransform container;
    }
}

namespace KSP.UI.Screens.Flight
{
    public partial class KerbalPortrait : MonoBehaviour
    {
        public UnityEngine.UI.RawImage portrait;
        public KSP.UI.Util.RectContainmentDetector rectContainment;
        public bool visible;
        public void OnBecameVisible() { visible = true; }
        public void OnBecameInvisible() { visible = false; }
        private void RectContainment_OnContainmentChanged(KSP.UI.Util.RectUtil.ContainmentLevel cLvl)
        {
            if (cLvl == KSP.UI.Util.RectUtil.ContainmentLevel.Full) OnBecameVisible();
            else if (cLvl == KSP.UI.Util.RectUtil.ContainmentLevel.None) OnBecameInvisible();
        }
    }
}

// Stand-in for the FreeIVA mod: the interior module moves its model's renderers in front of the
// interior depth mask while it is the current module, and a hatch refreshes its connection in a
// coroutine.
using System.Collections;
using UnityEngine;

namespace FreeIva
{
    public partial class InternalModuleFreeIva : InternalModule
    {
        public bool isCurrent;

        public void SetIsCurrentModule(bool value)
        {
            isCurrent = value;
            if (internalModel == null) return;
            Transform model = internalModel.transform.Find("model");
            if (model == null) return;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>()) {
                Material material = renderer.material;
                if (value && material.renderQueue == 2000) material.renderQueue = 999;
                else if (!value && material.renderQueue == 999) material.renderQueue = 2000;
            }
        }
    }

    public partial class FreeIvaHatch : InternalModule
    {
        public FreeIvaHatch connectedHatch;
        public bool connected;

        public void RefreshConnection()
        {
            StartCoroutine(RefreshAfterFrame());
        }

        private IEnumerator RefreshAfterFrame()
        {
            yield return null;
            connected = connectedHatch != null;
        }
    }
}

using UnityEngine;

/// <summary>Notifies the stock texture residency owner whenever a consumer is enabled.</summary>
internal sealed class QuamevikStockScaledConsumer : MonoBehaviour
{
    /// <summary>
    /// Unity calls this on every enable, including re-enables after a disable, not only the first.
    /// </summary>
    private void OnEnable() { StockScaledTextureResidency.OnOwnerEnabled(); }
}

using System;
using Beldenix.Extensions;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Announces placements joining and leaving the running SDK (BeldenixSDK.api) and names the
    /// camera placements are seen and tapped through.
    /// </summary>
    internal class BeldenixPlacementManager
    {
        internal event Action<BeldenixPlacement> PlacementAddEvent;
        internal event Action<BeldenixPlacement> PlacementRemoveEvent;

        internal void Add(BeldenixPlacement placement)
        {
            PlacementAddEvent.Notify(placement);
        }

        internal void Remove(BeldenixPlacement placement)
        {
            PlacementRemoveEvent.Notify(placement);
        }

        internal Camera GetMainBeldenixCamera()
        {
            return BeldenixSDK.RenderingEngine != null ? BeldenixSDK.RenderingEngine.GetCamera() : null;
        }
    }
}

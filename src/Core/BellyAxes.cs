using UnityEngine;

namespace Vorehalla.Core;

/// <summary>
/// Directions of a body in its root's local space: Along = up the trunk, Belly = where the belly
/// faces, Side = right. A struct, so a caller may flip its own copy.
/// </summary>
internal struct BellyAxes
{
    public Vector3 Along;
    public Vector3 Belly;
    public Vector3 Side;

    /// <summary>Standing: the trunk up Y, the belly forward along Z.</summary>
    public static BellyAxes Upright => new BellyAxes { Along = Vector3.up, Belly = Vector3.forward, Side = Vector3.right };

    /// <summary>On all fours: the trunk forward along Z, the belly down.</summary>
    public static BellyAxes Prone => new BellyAxes { Along = Vector3.forward, Belly = -Vector3.up, Side = Vector3.right };

    /// <summary>A model whose local Z is up: the trunk up Z, the front then along −Y.</summary>
    public static BellyAxes ZUp => new BellyAxes { Along = Vector3.forward, Belly = -Vector3.up, Side = Vector3.right };
}

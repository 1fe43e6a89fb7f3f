using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components;

/// <summary>
/// The shared attach point for the procedural pose passes on this model, so they run from
/// one place, in a fixed order, against the same model.
/// </summary>
public static class LucanaProceduralPose
{
    /// <summary>
    /// Order, on this rig: the aim twist first, then the legs.
    /// </summary>
    public static void ApplyFor(Transform model)
    {
        // Both passes take the same model. The legs run second, after the twist has been applied.
        LucanaAimTwist.ApplyFor(model);
        LucanaAirLegs.ApplyFor(model);
    }
}

/*
 * Attribute patches that PatchAll applies. Enemies spawned at level generation get their move
 * speeds as their nav agent and rigidbody wake, through ApplyUtil.ApplyNav and ApplyUtil.ApplyRb,
 * which store the originals first; the late-spawn pass and reloads then recompute from those.
 */
using HarmonyLib;

namespace EnemySpeedUp;

[HarmonyPatch]
internal static class EnemyMoveAwakePatches
{
    [HarmonyPatch(typeof(EnemyNavMeshAgent), "Awake")]
    [HarmonyPostfix]
    private static void NavAwake_Postfix(EnemyNavMeshAgent __instance) => ApplyUtil.ApplyNav(__instance);

    [HarmonyPatch(typeof(EnemyRigidbody), "Awake")]
    [HarmonyPostfix]
    private static void RbAwake_Postfix(EnemyRigidbody __instance) => ApplyUtil.ApplyRb(__instance);
}

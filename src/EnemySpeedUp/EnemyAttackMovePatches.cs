/*
 * Attribute patches that PatchAll applies. When an enemy's attack asks its nav agent or rigidbody
 * for an override movement, the asked speed (and the agent's acceleration) is multiplied by
 * NavAttackMoveMultiplier or RbAttackMoveMultiplier and the damage-rage factor of MoveNav or MoveRb,
 * for enemies that ShouldApplyGameplay accepts.
 */
using HarmonyLib;

namespace EnemySpeedUp;

[HarmonyPatch]
internal static class EnemyAttackMovePatches
{
    [HarmonyPatch(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.OverrideAgent))]
    [HarmonyPrefix]
    private static void OverrideAgent_Prefix(EnemyNavMeshAgent __instance, ref float speed, ref float acceleration)
    {
        if (!ApplyUtil.ShouldApplyGameplay(__instance))
        {
            return;
        }

        // Example: an attack asking for speed 4 with multiplier 2 and no rage moves at 8.
        float multiplier = EnemySpeedUpConfig.NavAttackMoveMultiplier.Value * ApplyUtil.GetDamageRageMultiplier(__instance.gameObject, EnemySpeedUpDamageRageAffects.MoveNav);
        speed *= multiplier;
        acceleration *= multiplier;
    }

    [HarmonyPatch(typeof(EnemyRigidbody), nameof(EnemyRigidbody.OverrideFollowPosition))]
    [HarmonyPrefix]
    private static void OverrideFollowPosition_Prefix(EnemyRigidbody __instance, ref float speed)
    {
        if (!ApplyUtil.ShouldApplyGameplay(__instance))
        {
            return;
        }

        speed *= EnemySpeedUpConfig.RbAttackMoveMultiplier.Value * ApplyUtil.GetDamageRageMultiplier(__instance.gameObject, EnemySpeedUpDamageRageAffects.MoveRb);
    }
}

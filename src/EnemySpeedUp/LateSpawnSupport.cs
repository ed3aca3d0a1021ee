/*
 * The plugin's late-spawn pass calls Apply on its interval. While EnableLateSpawnSupport is on,
 * enemies without stored originals, such as those spawned after the level started, get their
 * speeds; enemies already handled are left as they are, unless damage rage affects movement
 * (MoveNav or MoveRb): then every enemy is recomputed from its stored originals, so its move speeds
 * follow the health it has lost since, without compounding.
 */
namespace EnemySpeedUp;

internal static class LateSpawnSupport
{
    private const EnemySpeedUpDamageRageAffects RageOnMoves = EnemySpeedUpDamageRageAffects.MoveNav | EnemySpeedUpDamageRageAffects.MoveRb;

    internal static void Apply()
    {
        if (!EnemySpeedUpConfig.EnableLateSpawnSupport.Value)
        {
            return;
        }

        if ((EnemySpeedUpConfig.DamageRageAffects.Value & RageOnMoves) != 0)
        {
            ApplyUtil.ReapplyAll();
        }
        else
        {
            ApplyUtil.ApplyNewOnly();
        }
    }
}

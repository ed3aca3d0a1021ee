/*
 * The plugin's late-spawn pass calls Apply on its interval. While EnableLateSpawnSupport is on,
 * enemies without stored originals, such as those spawned after the level started, get their
 * speeds; enemies already handled are left as they are.
 */
namespace EnemySpeedUp;

internal static class LateSpawnSupport
{
    internal static void Apply()
    {
        if (!EnemySpeedUpConfig.EnableLateSpawnSupport.Value)
        {
            return;
        }

        ApplyUtil.ApplyNewOnly();
    }
}

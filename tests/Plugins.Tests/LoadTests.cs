/*
 * Loading the ZALDEDEX plugins: each plugin added as the loader adds it binds its settings into its
 * config file, applies its patches, and takes them away when destroyed.
 */
using System.IO;
using UnityEngine;
using Xunit;
using ZALDEDEX.ClownBeamTrackingEnhancements;
using ZALDEDEX.EnemyOrbMerge;
using ZALDEDEX.EyesColorCustom;

namespace Plugins.Tests
{
    /// <summary>
    /// Each test builds its own World in a using block, so Dispose destroys the plugin objects even
    /// when an assertion fails, and the next test starts unpatched.
    /// </summary>
    public class LoadTests
    {
        [Fact]
        public void ClownPluginBindsPatchesAndUnpatches()
        {
            using World world = new World();
            // The file holds only this one setting, written before loading, so the bound value
            // must come from the file rather than from the default.
            World.WriteConfig(ClownBeamTrackingEnhancements.PluginGuid, "[Clown]\nBeamRange = 25\n");
            ClownBeamTrackingEnhancements plugin = world.Load<ClownBeamTrackingEnhancements>();

            Assert.Equal(25, ClownBeamTrackingEnhancements.CfgLaserRange.Value);
            // This key was never written, so finding it with 300 shows that binding saves the
            // defaults back into the user's file.
            Assert.Contains("AttackSpinSpeedDegPerSec = 300", File.ReadAllText(World.ConfigPath(ClownBeamTrackingEnhancements.PluginGuid)));
            Assert.Contains(world.Logs, l => l.Contains("Harmony patches applied."));
            Assert.True(World.IsPatchedBy(ClownBeamTrackingEnhancements.PluginGuid));

            // The assertion right after expects destroying the plugin's object to remove every
            // patch owned by its guid.
            Object.Destroy(plugin.gameObject);
            Assert.False(World.IsPatchedBy(ClownBeamTrackingEnhancements.PluginGuid));
        }

        [Fact]
        public void OrbMergePluginBindsPatchesAndUnpatches()
        {
            using World world = new World();
            // World deleted the config folder, so this load binds defaults into a fresh file.
            EnemyOrbMergePlugin plugin = world.Load<EnemyOrbMergePlugin>();

            Assert.Contains("MaxQueuedPairsPerTick = 8", File.ReadAllText(World.ConfigPath(EnemyOrbMergePlugin.PluginGuid)));
            // This is an exact match on a whole formatted log line, level and source included,
            // unlike the substring checks in the other tests.
            Assert.Contains("[Info   :EnemyOrbMerge] Plugin loaded v4.0.0", world.Logs);
            Assert.True(World.IsPatchedBy(EnemyOrbMergePlugin.PluginGuid));

            Object.Destroy(plugin.gameObject);
            Assert.False(World.IsPatchedBy(EnemyOrbMergePlugin.PluginGuid));
        }

        [Fact]
        public void EyesPluginBindsPatchesAndUnpatches()
        {
            using World world = new World();
            EyesColorCustomPlugin plugin = world.Load<EyesColorCustomPlugin>();

            Assert.Contains("DefaultEyeColor = Random", File.ReadAllText(World.ConfigPath(EyesColorCustomPlugin.PluginGuid)));
            Assert.Contains(world.Logs, l => l.Contains("EyesColorCustom loaded"));
            Assert.True(World.IsPatchedBy(EyesColorCustomPlugin.PluginGuid));

            Object.Destroy(plugin.gameObject);
            Assert.False(World.IsPatchedBy(EyesColorCustomPlugin.PluginGuid));
        }
    }
}

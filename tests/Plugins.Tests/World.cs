/*
 * The tests' host: one Unity world and Harmony's global patches are shared, so tests run one at a
 * time, and each World clears what earlier tests left, builds the managers of a level, adds plugins
 * as the loader does (a GameObject with the plugin component), records their log lines, and on
 * Dispose destroys everything, which unpatches the plugins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests
{
    public sealed class World : IDisposable, ILogListener
    {
        public readonly List<string> Logs = new List<string>();

        public World(bool multiplayer = false, bool masterClient = true)
        {
            DestroyAll();
            Input.SetHeld();
            PhotonNetwork.IsMasterClient = masterClient;
            // One long frame moves the clock past the throttle and cooldown windows of earlier tests.
            HostLoop.Frame(60f);
            if (Directory.Exists(ConfigFolder))
            {
                Directory.Delete(ConfigFolder, true);
            }

            Level.Managers();
            GameManager.instance.gameMode = multiplayer ? 1 : 0;
            BepInEx.Logging.Logger.Listeners.Add(this);
        }

        public static string ConfigFolder => Path.GetFullPath(Path.Combine("BepInEx", "config"));

        public static string ConfigPath(string guid) => Path.Combine(ConfigFolder, guid + ".cfg");

        /// <summary>
        /// Writes a config file as a user would, before the plugin loads.
        /// </summary>
        public static void WriteConfig(string guid, string text)
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(ConfigPath(guid), text);
        }

        public T Load<T>() where T : BaseUnityPlugin => new GameObject("BepInEx_Manager").AddComponent<T>();

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                HostLoop.Frame(1f / 60f);
            }
        }

        public static void Press(params KeyCode[] keys)
        {
            Input.SetHeld(keys);
            HostLoop.Frame(1f / 60f);
        }

        public static bool IsPatchedBy(string harmonyId) =>
            Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(harmonyId));

        public static T GetField<T>(object instance, string name) => (T)AccessTools.Field(instance.GetType(), name).GetValue(instance);

        public static void SetField(object instance, string name, object value) => AccessTools.Field(instance.GetType(), name).SetValue(instance, value);

        public void LogEvent(object sender, LogEventArgs eventArgs) => Logs.Add(eventArgs.ToString());

        public void Dispose()
        {
            DestroyAll();
            BepInEx.Logging.Logger.Listeners.Remove(this);
            Input.SetHeld();
            PhotonNetwork.IsMasterClient = true;
        }

        private static void DestroyAll()
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true))
            {
                if (go && go.transform.parent == null)
                {
                    Object.Destroy(go);
                }
            }
        }
    }
}

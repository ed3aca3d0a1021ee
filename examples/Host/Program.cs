/*
 * The host's part, on the stand-ins: like BepInEx it adds each [BepInPlugin] class of the four
 * plugin assemblies to one GameObject (configs in BepInEx/config/ under the working folder), then
 * like the game it builds one small level and runs about five seconds of 60 fps frames, printing the
 * plugins' logs and what they changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// Each plugin is loaded by file name from the executable's folder; Assembly.LoadFrom throws when a
// file is missing, which stops the host before any level exists.
string[] pluginFiles = { "EnemySpeedUp.dll", "ClownBeamTrackingEnhancements.dll", "EnemyOrbMerge.dll", "EyesColorCustom.dll" };
// Every plugin component is added to this one object, so the single Object.Destroy at the end
// tears all of them down together.
GameObject manager = new GameObject("BepInEx_Manager");
foreach (string file in pluginFiles)
{
    Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, file));
    // Only classes carrying [BepInPlugin] become components; other types in the same assembly,
    // such as EnemySpeedUp's patch classes, are skipped.
    foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
    {
        Console.WriteLine("[Loader] Loading " + type.GetCustomAttribute<BepInPlugin>().GUID);
        // Adding the component runs the plugin's constructor, where BaseUnityPlugin builds its
        // logger and binds its config file.
        manager.AddComponent(type);
    }
}

SceneManager.LoadScene("Level");
// Build comes after every plugin is added, so hooks that act when components wake, such as
// EnemySpeedUp's Awake postfixes, can reach the enemies it creates.
Level level = Level.Build();
Console.WriteLine("[Level] built: clown, two players, two touching orbs, one enemy");
Console.WriteLine("[Level] before: " + level.Describe());

// 300 frames of 1/60 s make five simulated seconds.
for (int frame = 1; frame <= 300; frame++)
{
    // Example at unmodified speed: the local player is 6 m from the clown, beyond the 2 m kick
    // range, and the laser cooldown starts at 0, so OnVision picks AttackStart; 1 s later Attack
    // turns the laser on for 2 s, then AttackEnd lasts 0.5 s and hands over to Seek with a 3 s
    // cooldown.
    if (frame == 30)
    {
        // VisionTrigger only takes effect while the clown is Idle, Roam, Seek, Investigate or
        // Leave; it left Spawn for Idle on its first Update.
        level.Clown.GetComponent<EnemyVision>().VisionTrigger(level.Local);
    }

    // Ctrl+6 picks the green eye; the HUD slides in.
    Input.SetHeld(frame >= 60 && frame < 64 ? new[] { KeyCode.LeftControl, KeyCode.Alpha6 } : Array.Empty<KeyCode>());
    // The keys set just above are read during this frame; Ctrl+6 is held only for frames 60 to 63,
    // four frames.
    HostLoop.Frame(1f / 60f);
    // Prints at frames 60, 120, 180, 240 and 300, once per simulated second, five lines in all.
    if (frame % 60 == 0)
    {
        Console.WriteLine($"[Level] t={Time.time:0.0}s " + level.Describe());
    }
}

// Only GUI draws that carry text are listed, taken from the last GUI pass.
Console.WriteLine("[Level] HUD: " + string.Join(" | ", GUI.LastPass.Where(d => d.Text != null).Select(d => d.Text)));
Object.Destroy(manager);
Console.WriteLine("[Loader] plugins destroyed, patches removed");

/// <summary>
/// The level's builders; the tests build their levels with them too.
/// </summary>
public sealed class Level
{
    public GameObject Clown;
    public PlayerAvatar Local;
    public PlayerAvatar Other;
    public ValuableObject[] Orbs;
    public GameObject Walker;

    /// <summary>
    /// Must run before Orb, which adds each orb to RoundDirector.instance.dollarHaulList.
    /// </summary>
    public static void Managers()
    {
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("RoundDirector").AddComponent<RoundDirector>();
        new GameObject("AssetManager").AddComponent<AssetManager>();
        new GameObject("ChatManager").AddComponent<ChatManager>();
    }

    public static Level Build()
    {
        Managers();
        Level level = new Level();
        level.Local = Player("Local", new Vector3(0f, 0f, 6f), 1001);
        level.Local.isLocal = true;
        PlayerAvatar.instance = level.Local;
        level.Other = Player("Other", new Vector3(3f, 0f, 6f), 1002);
        level.Clown = BuildClown(Vector3.zero);
        // Each orb's box is 0.5 m wide, so A spans x 9.75 to 10.25 and B spans 10.15 to 10.65; the
        // two overlap by 0.1 m.
        level.Orbs = new[] { Orb("Orb A", new Vector3(10f, 0f, 0f), 120f, 2001), Orb("Orb B", new Vector3(10.4f, 0f, 0f), 80f, 2002) };

        // The walker has no Enemy component and is never given a destination, so it stays put;
        // Describe reads only its configured speeds.
        level.Walker = BuildWalker("Walker", new Vector3(-10f, 0f, 0f));
        return level;
    }

    public static GameObject BuildWalker(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        // Rigidbody goes on before EnemyRigidbody, whose Awake looks it up with GetComponent.
        go.AddComponent<Rigidbody>();
        go.AddComponent<EnemyRigidbody>();
        go.AddComponent<EnemyNavMeshAgent>();
        go.AddComponent<EnemyHealth>();
        return go;
    }

    public static PlayerAvatar Player(string name, Vector3 position, int viewId)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<PhotonView>().ViewID = viewId;
        go.AddComponent<PlayerHealth>();
        GameObject eyes = new GameObject(name + " Vision");
        eyes.transform.SetParent(go.transform, false);
        // The vision target sits 1.5 m above the player's position.
        eyes.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        eyes.AddComponent<PlayerVisionTarget>().VisionTransform = eyes.transform;
        return go.AddComponent<PlayerAvatar>();
    }

    public static GameObject BuildClown(Vector3 position)
    {
        GameObject go = new GameObject("Clown");
        go.transform.position = position;
        go.AddComponent<PhotonView>().ViewID = 3001;
        // Enemy and PhotonView are added before EnemyBeamer, whose Awake caches both.
        go.AddComponent<Enemy>();
        go.AddComponent<EnemyVision>();
        go.AddComponent<EnemyStateInvestigate>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<EnemyRigidbody>();
        go.AddComponent<EnemyNavMeshAgent>();
        go.AddComponent<EnemyJump>();
        go.AddComponent<EnemyGrounded>();
        go.AddComponent<EnemyHealth>();
        Transform Child(string name, Vector3 at)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(go.transform, false);
            child.transform.localPosition = at;
            return child.transform;
        }

        Transform bottom = Child("Bottom", Vector3.zero);
        Transform aim = Child("AimVertical", new Vector3(0f, 1.6f, 0f));
        Transform laserStart = Child("LaserStart", new Vector3(0f, 1.6f, 0.3f));
        Transform beam = Child("Beam", new Vector3(0f, 1.6f, 1f));
        beam.gameObject.AddComponent<HurtCollider>();
        Transform visual = Child("Visual", Vector3.zero);
        // Animator comes before EnemyBeamerAnim, whose Awake fetches it from the same object.
        visual.gameObject.AddComponent<Animator>();
        visual.gameObject.AddComponent<ParticleSystem>();
        visual.gameObject.AddComponent<EnemyBeamerAnim>();

        EnemyBeamer beamer = go.AddComponent<EnemyBeamer>();
        beamer.bottomTransform = bottom;
        beamer.aimVerticalTransform = aim;
        beamer.laserStartTransform = laserStart;
        // The ray transform reuses LaserStart rather than a child of its own.
        beamer.laserRayTransform = laserStart;
        // Puts the clown in Spawn; its first Update moves it to Idle.
        beamer.OnSpawn();
        return go;
    }

    public static ValuableObject Orb(string name, Vector3 position, float value, int viewId)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<PhotonView>().ViewID = viewId;
        go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        ValuableObject valuable = go.AddComponent<ValuableObject>();
        valuable.DollarValue = value;
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<EnemyValuable>();
        RoundDirector.instance.dollarHaulList.Add(go);
        return valuable;
    }

    public string Describe()
    {
        EnemyBeamer beamer = Clown.GetComponent<EnemyBeamer>();
        EnemyVision vision = Clown.GetComponent<EnemyVision>();
        EnemyNavMeshAgent walker = Walker.GetComponent<EnemyNavMeshAgent>();
        EnemyRigidbody walkerRb = Walker.GetComponent<EnemyRigidbody>();
        // Where(o => o) uses Unity's object truth test, so orbs destroyed during the run drop out
        // of the list.
        string orbs = string.Join(", ", Orbs.Where(o => o).Select(o => o.name + "=" + o.DollarValue));
        // GetComponentInChildren finds the HurtCollider on the Beam child; the eye state and pupil
        // size are read from the local player only.
        return $"clown state={beamer.currentState} laser={beamer.laserActive} vision={vision.VisionDistance:0.##} knockback={Clown.GetComponentInChildren<HurtCollider>().playerHitForce:0.##}; " +
            $"orbs {orbs}; walker nav speed={walker.DefaultSpeed:0.##} rb chase={walkerRb.positionSpeedChase:0.##}; " +
            $"eye={Local.playerHealth.eyeOverrideState} pupil={Local.pupilSizeMultiplier:0.##}";
    }
}

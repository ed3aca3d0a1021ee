/*
 * EyesColorCustom: the default eye (Random rolled per level) renewed each apply interval,
 * Ctrl eye keys with blink lists and cycling, Shift pupil keys, the HUD panel, the hidden command,
 * suppressed expression keys, reapplying on cosmetics rebuilds and scene changes, and Enabled=false.
 * The local player is built with Level.Player before the plugin loads (the apply loop takes its first
 * turn inside Awake); keys go through the stand-in's Input, one frame each.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using ZALDEDEX.EyesColorCustom;
using EyeState = global::PlayerHealth.EyeOverrideState;

namespace Plugins.Tests
{
    /// <summary>
    /// Each test builds the local player, loads the plugin, and reads results from the player's eye
    /// state and pupil multiplier, the last GUI pass and the saved config file.
    /// </summary>
    public class EyesColorCustomTests
    {
        private const string Guid = EyesColorCustomPlugin.PluginGuid;

        /// <summary>
        /// Maps the names shown on the HUD and written to the config to eye states, so a rolled or
        /// saved name can be checked against the player.
        /// </summary>
        private static readonly Dictionary<string, EyeState> States = new Dictionary<string, EyeState>
        {
            ["Red"] = EyeState.EyeRED,
            ["Green"] = EyeState.EyeGREEN,
            ["Love"] = EyeState.EyeLOVE,
            ["CeilingEye"] = EyeState.EyeCeilingEye,
            ["Inverted"] = EyeState.EyeINVERTED,
        };

        [Fact]
        public void DefaultRandomEyeIsAppliedAndRenewedEveryApplyInterval()
        {
            using World world = new World();
            // An apply interval of 0.5 s is 30 frames, so the 180-frame loop below spans about six
            // renewals.
            World.WriteConfig(Guid, "[2_Runtime]\nApplyIntervalSeconds = 0.5\n");
            // A fixed seed makes the roll repeatable; Status reads the rolled name after the
            // prefix.
            UnityEngine.Random.InitState(3);
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(2);
            string rolled = Status("Default Random -> ");

            HashSet<EyeState> seen = new HashSet<EyeState>();
            int renewals = 0;
            // Starting at MaxValue keeps the first frame from counting as a renewal; after that,
            // each rise in the timer marks a reapply.
            float last = float.MaxValue;
            for (int i = 0; i < 180; i++)
            {
                World.Frames(1);
                seen.Add(player.playerHealth.eyeOverrideState);
                renewals += player.playerHealth.eyeOverrideTimer > last ? 1 : 0;
                last = player.playerHealth.eyeOverrideTimer;
            }

            // One colour for the level, never lapsing, renewed every 0.5 s over 3 s.
            Assert.Equal(new[] { States[rolled] }, seen);
            // Six renewals are expected, and 5 to 7 leaves room for where the loop's ends fall
            // against the ticks.
            Assert.InRange(renewals, 5, 7);
        }

        [Fact]
        public void CtrlKeysPickTheEyeAndSaveIt()
        {
            using World world = new World();
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(2);

            // Ctrl+6 picks Green, which is both applied and written to the file.
            Tap(KeyCode.LeftControl, KeyCode.Alpha6);
            World.Frames(15);
            Assert.Equal(EyeState.EyeGREEN, player.playerHealth.eyeOverrideState);
            Assert.Equal("Green", Saved("DefaultEyeColor"));

            // From Green, Ctrl+PageUp steps to Love, the next colour in the cycle.
            Tap(KeyCode.RightControl, KeyCode.PageUp);
            World.Frames(15);
            Assert.Equal(EyeState.EyeLOVE, player.playerHealth.eyeOverrideState);
            Assert.Equal("Love", Saved("DefaultEyeColor"));

            // Keypad4 counts as 4, which turns the eye off and saves Off.
            Tap(KeyCode.LeftControl, KeyCode.Keypad4);
            World.Frames(60);
            Assert.Equal(EyeState.None, player.playerHealth.eyeOverrideState);
            Assert.Equal("Off", Saved("DefaultEyeColor"));

            // A digit without Ctrl picks nothing.
            Tap(KeyCode.Alpha6);
            World.Frames(15);
            Assert.Equal(EyeState.None, player.playerHealth.eyeOverrideState);
        }

        [Fact]
        public void HeldDigitsBlinkInKeyOrderUntilCtrlZeroOrBackspace()
        {
            using World world = new World();
            // A blink interval of 0.5 s gives about six changes over the 180 frames read below.
            World.WriteConfig(Guid, "[2_Runtime]\nBlinkIntervalSeconds = 0.5\n");
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(2);

            // Pressed 8, 7, 5 with Ctrl held: the list follows key order, and saving its first
            // colour, a new one each press, does not reset it.
            World.Press(KeyCode.LeftControl, KeyCode.Alpha8);
            World.Press(KeyCode.LeftControl, KeyCode.Alpha8, KeyCode.Alpha7);
            World.Press(KeyCode.LeftControl, KeyCode.Alpha8, KeyCode.Alpha7, KeyCode.Alpha5);
            // Releasing all keys ends the presses before the list is read.
            World.Press();
            World.Frames(15);
            Assert.Contains("Blink Red,Love,CeilingEye", Texts());

            EyeState[] order = { EyeState.EyeRED, EyeState.EyeLOVE, EyeState.EyeCeilingEye };
            // 180 frames at 0.5 s each give about six runs; 5 to 8 allows for the loop's edges.
            List<EyeState> runs = Runs(player, 180);
            Assert.InRange(runs.Count, 5, 8);
            for (int i = 1; i < runs.Count; i++)
            {
                // Each run is the colour after the previous one in list order, wrapping from
                // CeilingEye back to Red.
                Assert.Equal(order[(System.Array.IndexOf(order, runs[i - 1]) + 1) % 3], runs[i]);
            }

            // Ctrl+0 stops blinking and leaves the first colour, Red, steady.
            Tap(KeyCode.LeftControl, KeyCode.Alpha0);
            World.Frames(15);
            Assert.Equal(new[] { EyeState.EyeRED }, Runs(player, 60));

            World.Press(KeyCode.LeftControl, KeyCode.Alpha6);
            World.Press(KeyCode.LeftControl, KeyCode.Alpha6, KeyCode.Alpha9);
            World.Press();
            World.Frames(2);
            Assert.Contains("Blink Green,Inverted", Texts());
            // Ctrl+Backspace also stops blinking, leaving Green, the first colour of the new list.
            Tap(KeyCode.LeftControl, KeyCode.Backspace);
            World.Frames(15);
            Assert.Equal(new[] { EyeState.EyeGREEN }, Runs(player, 60));
        }

        [Fact]
        public void CtrlPageKeysWrapBothWays()
        {
            using World world = new World();
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(2);

            // Ctrl+9 picks Inverted; one PageUp wraps to Off and a second goes on to Red.
            Tap(KeyCode.LeftControl, KeyCode.Alpha9);
            Tap(KeyCode.LeftControl, KeyCode.PageUp);
            // Saved is read straight after Tap, so the file is written within the Tap's two
            // frames.
            Assert.Equal("Off", Saved("DefaultEyeColor"));
            Tap(KeyCode.LeftControl, KeyCode.PageUp);
            World.Frames(15);
            Assert.Equal(EyeState.EyeRED, player.playerHealth.eyeOverrideState);

            // From Red, PageDown wraps the other way: Off, then Inverted.
            Tap(KeyCode.LeftControl, KeyCode.PageDown);
            Assert.Equal("Off", Saved("DefaultEyeColor"));
            Tap(KeyCode.LeftControl, KeyCode.PageDown);
            World.Frames(15);
            Assert.Equal(EyeState.EyeINVERTED, player.playerHealth.eyeOverrideState);
            Assert.Equal("Inverted", Saved("DefaultEyeColor"));
        }

        [Fact]
        public void ShiftKeysSetCycleAndResetThePupil()
        {
            using World world = new World();
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(2);

            // Shift+7 gives 1.9; PageUp moves one step of 0.55 to 2.45, PageDown moves back, and
            // Shift+Backspace restores 1.
            Tap(KeyCode.LeftShift, KeyCode.Alpha7);
            World.Frames(15);
            AssertPupil(player, 1.9);

            Tap(KeyCode.RightShift, KeyCode.PageUp);
            World.Frames(15);
            AssertPupil(player, 2.45);

            Tap(KeyCode.LeftShift, KeyCode.PageDown);
            World.Frames(15);
            AssertPupil(player, 1.9);

            Tap(KeyCode.LeftShift, KeyCode.Backspace);
            World.Frames(60);
            AssertPupil(player, 1.0);
        }

        [Fact]
        public void PupilDigitsSpanQuarterToThreeAndShiftZeroWritesOne()
        {
            using World world = new World();
            // The file's default of 2 is applied at load, and Shift+0 overwrites it with 1.
            World.WriteConfig(Guid, "[1_Defaults]\nDefaultPupilMultiplier = 2\n");
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(15);
            AssertPupil(player, 2.0);

            Tap(KeyCode.LeftShift, KeyCode.Alpha0);
            World.Frames(60);
            AssertPupil(player, 1.0);

            // Digit d maps to 0.25 + (d − 4) × 0.55; for example, 7 gives 0.25 + 1.65 = 1.9.
            double[] sizes = { 0.25, 0.8, 1.35, 1.9, 2.45, 3.0 };
            for (int digit = 4; digit <= 9; digit++)
            {
                Tap(KeyCode.LeftShift, KeyCode.Alpha0 + digit);
                World.Frames(15);
                AssertPupil(player, sizes[digit - 4]);
            }

            // From 3.0, PageUp wraps to 0.25, and PageDown from there wraps back to 3.0.
            Tap(KeyCode.LeftShift, KeyCode.PageUp);
            World.Frames(15);
            AssertPupil(player, 0.25);
            Tap(KeyCode.LeftShift, KeyCode.PageDown);
            World.Frames(15);
            AssertPupil(player, 3.0);

            // Two digits in one frame: the higher one wins.
            Tap(KeyCode.LeftShift, KeyCode.Alpha4, KeyCode.Keypad6);
            World.Frames(15);
            AssertPupil(player, 1.35);
        }

        [Fact]
        public void HudSlidesInHoldsAndFadesOut()
        {
            using World world = new World();
            // A fade-in of 0.25 s (15 frames), a hold of 1 s (60 frames) and a fade-out of 0.25 s
            // make a 90-frame show.
            World.WriteConfig(Guid, "[2_Runtime]\nApplyIntervalSeconds = 2\n[3_HUD]\nHudHoldSeconds = 1\nHudFadeInSeconds = 0.25\nHudFadeOutSeconds = 0.25\n");
            Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(100);
            Assert.Empty(GUI.LastPass);

            List<GUI.Drawn?> panel = new List<GUI.Drawn?>();
            List<string> held = null;
            World.Press(KeyCode.LeftControl, KeyCode.Alpha6);
            Input.SetHeld();
            for (int i = 0; i < 120; i++)
            {
                World.Frames(1);
                // Each frame records the panel's entry, or null once the panel is gone.
                panel.Add(GUI.LastPass.Where(d => d.Text == "Eye / Pupil").Cast<GUI.Drawn?>().FirstOrDefault());
                // The texts are kept from frame 20, which falls inside the hold.
                held = i == 20 ? Texts() : held;
            }

            // Sliding up from below the screen while fading in, then on place (650, 930) + (14, 12).
            Assert.InRange(panel[0].Value.Color.a, 0.01f, 0.6f);
            Assert.True(panel[0].Value.Position.y > 942f);
            int holding = panel.Count(d => d != null && d.Value.Color.a == 1f && d.Value.Position.x == 664f && d.Value.Position.y == 942f);
            // The 1 s hold is 60 frames, the lower bound of the range.
            Assert.InRange(holding, 60, 80);
            // While fading out, the panel moves right of its resting x of 664.
            Assert.Contains(panel, d => d != null && d.Value.Color.a > 0f && d.Value.Color.a < 1f && d.Value.Position.x > 664f);
            // By the last frame, past the 90-frame show, the panel is no longer drawn.
            Assert.Null(panel[119]);

            Assert.Contains("Green", held);
            Assert.Contains("G", held);
            // The pupil line shows the multiplier with two decimals.
            Assert.Contains("Default 1.00", held);
        }

        [Fact]
        public void HiddenSequenceShimmersWithMaxPupilsForTenSecondsAndChats()
        {
            using World world = new World();
            // Inverted and 0.8 are the values that must come back once the command ends.
            World.WriteConfig(Guid, "[1_Defaults]\nDefaultEyeColor = Inverted\nDefaultPupilMultiplier = 0.8\n");
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(15);

            // Shift with Z, A, B, U sends exactly one chat message by the release that follows.
            ShiftKeys(KeyCode.Z, KeyCode.A, KeyCode.B, KeyCode.U);
            World.Press();
            Assert.Single(ChatManager.instance.sentMessages);
            World.Frames(15);
            Assert.Contains("Blink Red,Green,Love,CeilingEye,Inverted", Texts());

            HashSet<EyeState> seen = new HashSet<EyeState>();
            float smallest = float.MaxValue;
            // 560 frames (about 9.3 s) stay inside the ten seconds: all five colours show, and the
            // pupil never falls below 3.
            for (int i = 0; i < 560; i++)
            {
                World.Frames(1);
                seen.Add(player.playerHealth.eyeOverrideState);
                smallest = Mathf.Min(smallest, player.pupilSizeMultiplier);
            }

            Assert.Equal(5, seen.Count);
            Assert.Equal(3f, smallest);
            // 120 more frames pass the ten seconds, after which the saved 0.8 and a steady
            // Inverted return.
            World.Frames(120);
            Assert.Equal(0.8f, player.pupilSizeMultiplier);
            Assert.Equal(new[] { EyeState.EyeINVERTED }, Runs(player, 30));
            Assert.DoesNotContain(world.Logs, line => line.Contains("Failure"));
        }

        [Fact]
        public void HiddenSequenceBreaksOnAnotherKeyShiftReleaseOrItsDeadline()
        {
            using World world = new World();
            world.Load<EyesColorCustomPlugin>();

            // A stray X breaks the first try; in the second, Shift is released between A and B.
            ShiftKeys(KeyCode.Z, KeyCode.A, KeyCode.X, KeyCode.B, KeyCode.U);
            ShiftKeys(KeyCode.Z, KeyCode.A);
            World.Press();
            ShiftKeys(KeyCode.B, KeyCode.U);

            // Each gap is under 2 s, but Z's deadline covers the whole sequence.
            ShiftKeys(KeyCode.Z);
            // 70 frames plus 60 frames put B more than 2.1 s after Z.
            World.Frames(70);
            ShiftKeys(KeyCode.A);
            World.Frames(60);
            ShiftKeys(KeyCode.B, KeyCode.U);
            // None of the broken tries has sent a message.
            Assert.Empty(ChatManager.instance.sentMessages);

            // Z starts the sequence again from any step.
            ShiftKeys(KeyCode.Z, KeyCode.A, KeyCode.Z, KeyCode.A, KeyCode.B, KeyCode.U);
            Assert.Single(ChatManager.instance.sentMessages);
        }

        [Fact]
        public void ExpressionKeysReadUnpressedWhileCtrlShiftOrChatIsActive()
        {
            using World world = new World();
            world.Load<EyesColorCustomPlugin>();

            World.Press(KeyCode.LeftControl, KeyCode.Alpha1);
            // Ctrl+1 hides Expression1 from both the down and the hold reads.
            Assert.False(SemiFunc.InputDown(InputKey.Expression1));
            Assert.False(SemiFunc.InputHold(InputKey.Expression1));

            // RightShift counts as Shift too.
            World.Press(KeyCode.RightShift, KeyCode.Alpha3);
            Assert.False(SemiFunc.InputDown(InputKey.Expression3));

            World.Press();
            // With chat open, even an unmodified 6 reads as not held.
            ChatManager.instance.chatActive = true;
            World.Press(KeyCode.Alpha6);
            Assert.False(SemiFunc.InputHold(InputKey.Expression6));
        }

        [Fact]
        public void ExpressionAndOtherKeysPassWithoutCtrlOrShift()
        {
            using World world = new World();
            world.Load<EyesColorCustomPlugin>();

            World.Press(KeyCode.Alpha2);
            // A plain 2 reaches Expression2, and Ctrl does not hide Jump, so only expression keys
            // are held back.
            Assert.True(SemiFunc.InputDown(InputKey.Expression2));
            Assert.True(SemiFunc.InputHold(InputKey.Expression2));

            World.Press(KeyCode.LeftControl, KeyCode.Space);
            Assert.True(SemiFunc.InputDown(InputKey.Jump));
        }

        [Fact]
        public void CosmeticsRebuildAndSceneChangeApplyEyeAndPupilAgain()
        {
            using World world = new World();
            // An apply interval of 2 s is 120 frames, so each 125-frame wait below spans one tick.
            World.WriteConfig(Guid, "[1_Defaults]\nDefaultEyeColor = Love\nDefaultPupilMultiplier = 2\n[2_Runtime]\nApplyIntervalSeconds = 2\n[3_HUD]\nHudHoldSeconds = 0.5\n");
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(130);
            Assert.Empty(GUI.LastPass);

            // Only the local player's rebuild asks for a reapply, which shows the panel at the next tick.
            PlayerAvatarVisuals visuals = new GameObject("Visuals").AddComponent<PlayerAvatarVisuals>();
            PlayerCosmetics cosmetics = visuals.gameObject.AddComponent<PlayerCosmetics>();
            cosmetics.playerAvatarVisuals = visuals;
            // The rebuild belongs to another player, so no reapply is asked for and the panel
            // stays hidden.
            visuals.playerAvatar = Level.Player("Other", Vector3.one, 1002);
            cosmetics.SetupColorsLogic();
            World.Frames(125);
            Assert.Empty(GUI.LastPass);

            visuals.playerAvatar = player;
            cosmetics.PlayerMaterialSetup();
            // As the game's rebuild would, the overrides are dropped.
            player.playerHealth.EyeMaterialOverride(EyeState.None, 0f, 0);
            player.OverridePupilSize(1f, 0, 0f, 0f, 0f, 0f, 0f);
            World.Frames(125);
            // The tick after the local rebuild shows the panel with Love and restores both the eye
            // and the pupil.
            Assert.Contains("Default Love", Texts());
            Assert.Equal(EyeState.EyeLOVE, player.playerHealth.eyeOverrideState);
            Assert.Equal(2f, player.pupilSizeMultiplier);

            // A new scene needs a new local player, and the next tick sets Love and 2 on it.
            SceneManager.LoadScene("Level 2");
            player = Local();
            World.Frames(125);
            Assert.Equal(EyeState.EyeLOVE, player.playerHealth.eyeOverrideState);
            Assert.Equal(2f, player.pupilSizeMultiplier);
        }

        [Fact]
        public void RandomEyeIsRolledAgainOnEachSceneChange()
        {
            using World world = new World();
            // Seed 5 is used over eight levels; each level's roll is read from the HUD and checked
            // against the eye.
            UnityEngine.Random.InitState(5);
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            List<string> rolled = new List<string>();
            for (int level = 1; level <= 8; level++)
            {
                World.Frames(15);
                rolled.Add(Status("Default Random -> "));
                Assert.Equal(States[rolled.Last()], player.playerHealth.eyeOverrideState);
                SceneManager.LoadScene("Level " + level);
                player = Local();
            }

            // More than one distinct name shows that the roll is redone per scene; the names are
            // printed if the check fails.
            Assert.True(rolled.Distinct().Count() > 1, string.Join(",", rolled));
        }

        [Fact]
        public void DisabledPluginLeavesEyesPupilsHudAndKeysAlone()
        {
            using World world = new World();
            // With Enabled false, every key below is ignored.
            World.WriteConfig(Guid, "[0_General]\nEnabled = false\n");
            PlayerAvatar player = Local();
            world.Load<EyesColorCustomPlugin>();
            World.Frames(15);

            Tap(KeyCode.LeftControl, KeyCode.Alpha6);
            Tap(KeyCode.LeftShift, KeyCode.Alpha9);
            ShiftKeys(KeyCode.Z, KeyCode.A, KeyCode.B, KeyCode.U);
            World.Frames(15);

            Assert.Equal(EyeState.None, player.playerHealth.eyeOverrideState);
            Assert.Equal(1f, player.pupilSizeMultiplier);
            // The file keeps its defaults, Random and 1.
            Assert.Equal("Random", Saved("DefaultEyeColor"));
            Assert.Equal("1", Saved("DefaultPupilMultiplier"));
            Assert.Empty(ChatManager.instance.sentMessages);
            Assert.Empty(GUI.LastPass);

            World.Press(KeyCode.LeftControl, KeyCode.Alpha1);
            // Ctrl+1 is not held back either, so Expression1 reads held.
            Assert.True(SemiFunc.InputHold(InputKey.Expression1));
        }

        private static PlayerAvatar Local()
        {
            // isLocal and the static instance mark this player as the local one.
            PlayerAvatar player = Level.Player("Local", Vector3.zero, 1001);
            player.isLocal = true;
            PlayerAvatar.instance = player;
            return player;
        }

        /// <summary>
        /// Holds the keys for one frame, then releases them for one.
        /// </summary>
        private static void Tap(params KeyCode[] keys)
        {
            // Tap advances two frames, and tests that read Saved straight afterwards rely on that.
            World.Press(keys);
            World.Press();
        }

        /// <summary>
        /// Each key pressed for one frame while Shift stays held (Shift is still held afterwards).
        /// </summary>
        private static void ShiftKeys(params KeyCode[] keys)
        {
            World.Press(KeyCode.LeftShift);
            // Shift is pressed alone between keys, so each key gets its own down frame.
            foreach (KeyCode key in keys)
            {
                World.Press(KeyCode.LeftShift, key);
                World.Press(KeyCode.LeftShift);
            }
        }

        /// <summary>
        /// The eye states over the frames, each run of one state counted once.
        /// </summary>
        private static List<EyeState> Runs(PlayerAvatar player, int frames)
        {
            List<EyeState> runs = new List<EyeState>();
            for (int i = 0; i < frames; i++)
            {
                World.Frames(1);
                // A state is added only when it differs from the last one, so a steady eye gives a
                // one-item list.
                if (runs.Count == 0 || runs.Last() != player.playerHealth.eyeOverrideState)
                {
                    runs.Add(player.playerHealth.eyeOverrideState);
                }
            }

            return runs;
        }

        /// <summary>
        /// Entries without text are skipped.
        /// </summary>
        private static List<string> Texts() => GUI.LastPass.Where(d => d.Text != null).Select(d => d.Text).ToList();

        /// <summary>
        /// Single fails unless exactly one text starts with the prefix.
        /// </summary>
        private static string Status(string prefix) => Texts().Single(t => t.StartsWith(prefix)).Substring(prefix.Length);

        /// <summary>
        /// Lines are split on " = " and the first whose key matches exactly is taken, so other
        /// lines, whose first part differs, are passed over.
        /// </summary>
        private static string Saved(string key) =>
            File.ReadAllLines(World.ConfigPath(Guid)).Select(l => l.Split(" = ")).First(p => p[0] == key)[1];

        private static void AssertPupil(PlayerAvatar player, double size)
        {
            // Both the live multiplier and the saved text are checked to three decimals; the
            // invariant culture reads 1.9 the same on any machine.
            Assert.Equal(size, player.pupilSizeMultiplier, 3);
            Assert.Equal(size, double.Parse(Saved("DefaultPupilMultiplier"), CultureInfo.InvariantCulture), 3);
        }
    }
}

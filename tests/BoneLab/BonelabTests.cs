/*
 * Drives the BackFlip mod through whole-game frames in a throwaway user-data folder. Each test
 * calls Start to load the mod and a level, then acts through menu entries, hand swings or direct
 * calls and checks log lines, saved preferences, rig poses and render-time view angles. A render
 * hook records how far the play space is turned at render time, so tests can tell a view turned
 * only for drawing from one left turned between frames. The Fusion test sends and delivers network
 * messages through the one-process relay by hand.
 */
using System;
using System.IO;
using System.Linq;
using BackFlip;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit builds a new instance for every test, so the fields below and the temp folder never carry
/// over between tests.
/// </summary>
public class BonelabTests
{
    /// <summary>
    /// Assigned by Start; a test that loads another level must reassign level and space itself.
    /// </summary>
    Level level;
    MelonMod mod;
    Transform space;
    /// <summary>
    /// renderAngle is the play space's angle at the latest render; maxRenderAngle is the largest
    /// seen since Start or since a test resets it.
    /// </summary>
    float renderAngle, maxRenderAngle;

    public BonelabTests()
    {
        // A fresh folder per instance means each test starts with no saved preferences unless
        // Start writes some.
        MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "backflip-" + Guid.NewGuid());
    }

    string PrefsFile => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

    void Start(params string[] savedPrefs)
    {
        // With no arguments nothing is written and the mod starts from its defaults.
        if (savedPrefs.Length > 0)
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            // The lines are written under a "[BackFlip]" section header, e.g. Start("ConfigVersion
            // = 3") saves two lines.
            File.WriteAllLines(PrefsFile, savedPrefs.Prepend("[BackFlip]"));
        }
        mod = MelonHandler.Start(typeof(FlipMod).Assembly);
        level = Level.Load("Test");
        space = level.Rig.controllerRig.headset.parent;
        // The handler reads the space field at each render, so reassigning space later redirects
        // it without subscribing again.
        Application.onBeforeRender += () =>
        {
            space.rotation.ToAngleAxis(out renderAngle, out _);
            maxRenderAngle = Mathf.Max(maxRenderAngle, renderAngle);
        };
        // Five frames let the mod finish loading before the test acts.
        Frames(5);
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) MelonHandler.Frame();
    }

    Page Menu => Page.Root.Pages.Single(p => p.Name == "BackFlip");
    bool Logged(string text) => mod.LoggerInstance.Lines.Any(l => l.Contains(text));

    /// <summary>Both hands swing back (along -z) at that speed, then the game jumps.</summary>
    void SwingAndJump(float speed)
    {
        // Moving both controllers by speed × deltaTime every frame for 12 frames gives a steady
        // hand speed equal to speed in m/s along −z.
        var hands = new[] { level.Rig.controllerRig.leftController, level.Rig.controllerRig.rightController };
        for (int i = 0; i < 12; i++)
        {
            foreach (BaseController c in hands) c.transform.localPosition += new Vector3(0f, 0f, -speed * Time.deltaTime);
            Frames(1);
        }
        // The jump comes after the swing so the mod sees the swing's peak speed when its jump hook
        // runs.
        level.Rig.remapHeptaRig.Jump();
    }

    [Fact]
    public void StartLoadsEverything()
    {
        Start();
        // Only the first 34 characters are compared, which is exactly the length of the expected
        // text, so anything after "ON" on that line is ignored.
        Assert.Equal("BackFlip 1.0 loaded. Jump hook: ON", mod.LoggerInstance.Lines[0][..34]);
        Assert.Contains("ConfigVersion = 9", File.ReadAllLines(PrefsFile));
        Assert.Equal(22, Menu.Elements.Count);
        Assert.NotEmpty(Harmony.GetPatchInfo(typeof(RemapRig).GetMethod("Jump")).Postfixes);
    }

    [Theory]
    [InlineData(3, "true", 1.2f, "false", 0.45f)]
    [InlineData(9, "true", 1.2f, "true", 1.2f)]
    public void PreferencesMigrateBelowVersionNine(int version, string invert, float recover, string invertAfter, float recoverAfter)
    {
        // MinHandSpeed 0.5 is saved in both cases and comes back as 1.5 either way; only invert
        // and recover time depend on the saved version.
        Start("ConfigVersion = " + version, "InvertDirection = " + invert, "LandingRecoverTime = " + recover, "MinHandSpeed = 0.5");
        Assert.Equal(bool.Parse(invertAfter), Menu.Find("Invert Direction").Value);
        Assert.Equal(recoverAfter, Menu.Find("Landing Recover Time (s)").Value);
        Assert.Equal(1.5f, Menu.Find("Minimum Hand Speed").Value);
    }

    [Fact]
    public void MenuChangesPersistToTheNextStart()
    {
        Start();
        // Setting a menu value must write the preferences file at once, which the check on the
        // file's lines confirms before the second Start.
        Menu.Find("Spin Speed").SetValue(1.5f);
        Menu.Find("Rotate Around").SetValue(FlipPivot.Feet);
        Menu.Find("Sounds").SetValue(false);
        Assert.Contains("FlipSpinSpeed = 1.5", File.ReadAllLines(PrefsFile));
        // The second Start reads the same folder, so these values must come back from disk.
        Start();
        Assert.Equal(1.5f, Menu.Find("Spin Speed").Value);
        Assert.Equal(FlipPivot.Feet, Menu.Find("Rotate Around").Value);
        Assert.Equal(false, Menu.Find("Sounds").Value);
    }

    [Fact]
    public void MenuButtonsFlipAndResync()
    {
        Start();
        Menu.Find("Test Backflip").Press();
        Assert.True(Logged("FLIP: effort 0.50"));
        // 120 frames let the test flip end before Resync Body is pressed.
        Frames(120);
        Menu.Find("Resync Body").Press();
        Assert.True(Logged("Re-synced the rig to the body (button)"));
    }

    [Fact]
    public void SwingAndJumpFlipsTheWayTheHandsSwing()
    {
        Start();
        // A 6 m/s swing clears the speed the slow-swing test reports as needed (3.00) and logs
        // effort 0.75.
        SwingAndJump(6f);
        Frames(1);
        Assert.True(Logged("FLIP: effort 0.75"));
        Frames(30);
        // The pelvis ends more than 0.3 m behind the start, the way the hands swung.
        Assert.True(level.Rig.physicsRig.m_pelvis.position.z < -0.3f);
        // A second jump after the flip must not start another, so exactly one line starting with
        // "FLIP" is allowed.
        level.Rig.remapHeptaRig.Jump();
        Frames(1);
        Assert.Single(mod.LoggerInstance.Lines, l => l.StartsWith("FLIP"));
    }

    [Fact]
    public void InvertDirectionFlipsTheOtherWay()
    {
        Start();
        Menu.Find("Invert Direction").SetValue(true);
        SwingAndJump(6f);
        Frames(31);
        Assert.True(level.Rig.physicsRig.m_pelvis.position.z > 0.3f);
    }

    [Fact]
    public void SlowSwingStartsNoFlip()
    {
        Start();
        // 2 m/s is below the 3.00 m/s needed, so the jump is only logged and the view never turns
        // at render time.
        SwingAndJump(2f);
        Frames(60);
        Assert.True(Logged("Jump! peak hand speed = 2.00 m/s (need 3.00)"));
        Assert.False(Logged("FLIP"));
        Assert.Equal(0f, maxRenderAngle);
    }

    [Fact]
    public void NoFlipFromAStaticGripWhenFlipFromClimbIsOff()
    {
        Start();
        Menu.Find("Flip From Climb").SetValue(false);
        // Attaching any object to the right hand makes the jump count as a climb.
        level.Rig.physicsRig.rightHand.m_CurrentAttachedGO = new GameObject("Ledge");
        SwingAndJump(6f);
        Frames(2);
        Assert.True(Logged("Jump ignored: climbing (Flip From Climb is off)"));
        Assert.False(Logged("FLIP"));
    }

    [Fact]
    public void ViewTurnsAFullTurnForRenderingOnlyThenComesUpright()
    {
        Start();
        Menu.Find("Test Frontflip").Press();
        Frames(30);
        // Mid-flip the view is turned past 90° at render time, yet between frames the space is
        // back at identity.
        Assert.True(renderAngle > 90f);
        Assert.Equal(Quaternion.identity, space.rotation);
        Frames(90);
        // Over the whole flip the render angle reaches beyond 355°, close to a full turn, and ends
        // at 0.
        Assert.True(maxRenderAngle > 355f);
        Assert.True(Logged("view tipped up to 1"));
        Assert.Equal(0f, renderAngle);
    }

    [Fact]
    public void LaunchAndTurnFitTheAirTime()
    {
        Start();
        Menu.Find("Test Frontflip").Press();
        Assert.True(Logged("launch 5.0 m/s up, airtime 1.04s, turn in 0.86s"));
        Frames(1);
        // One frame after the launch the pelvis still rises at between 4.5 and 5.0 m/s.
        Assert.InRange(level.Rig.physicsRig.torso.rbPelvis.velocity.y, 4.5f, 5.0f);
    }

    [Fact]
    public void BodyTurnsWithTheViewAndIsStoodBackUp()
    {
        Start();
        Menu.Find("Test Backflip").Press();
        PhysicsRig body = level.Rig.physicsRig;
        // The body is ragdolled as soon as the flip starts and stood back up by the time it lands.
        Assert.True(body.ragdolled);
        Frames(30);
        Assert.True(Vector3.Angle(body.m_pelvis.rotation * Vector3.up, Vector3.up) > 120f);
        Frames(150);
        Assert.False(body.ragdolled);
        Assert.Equal(Quaternion.identity, body.m_pelvis.rotation);
        // After landing the pelvis is upright and the feet sit between 0.08 and 0.1 m high.
        Assert.InRange(body.feet.position.y, 0.08f, 0.1f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FeetKickTheBoxAndHitTheEnemyOncePerFlip(bool kicks)
    {
        Start();
        Menu.Find("Flip Kicks").SetValue(kicks);
        Menu.Find("Test Frontflip").Press();
        Frames(120);
        // The box counts as kicked when it ended more than 0.3 m away from (0, 0.6, 1.2); the
        // enemy's hp is compared to three decimals.
        Assert.Equal(kicks, (level.Box.position - new Vector3(0f, 0.6f, 1.2f)).magnitude > 0.3f);
        Assert.Equal(kicks ? 0.4f : 1f, level.Enemy.behaviour.health.cur_hp, 3);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SoundAndHapticsFollowTheFlip(bool on)
    {
        Start();
        Menu.Find("Sounds").SetValue(on);
        Menu.Find("Haptics").SetValue(on);
        Menu.Find("Test Backflip").Press();
        Frames(30);
        AudioSource[] sources = level.Rig.controllerRig.headset.GetComponentsInChildren<AudioSource>();
        // The first audio source under the headset plays audibly during the flip; the second holds
        // one-shot sounds played later.
        Assert.Equal(on, sources[0].isPlaying && sources[0].volume > 0.1f);
        Frames(90);
        Assert.Equal(on ? 1 : 0, sources[1].oneShots.Count);
        // With haptics on, the left controller gets a "tap" and then a "hit 0.65" pulse, in that
        // order.
        Assert.Equal(on ? new[] { "tap", "hit 0.65" } : new string[0], level.Rig.controllerRig.leftController.haptor.pulses);
    }

    [Fact]
    public void DriftAfterALandingResyncsTheRig()
    {
        Start();
        SwingAndJump(6f);
        Frames(180);
        Assert.True(Logged("Re-synced the rig to the body (drift"));
        Vector3 drift = level.Rig.controllerRig.headset.position - level.Rig.physicsRig.torso.rbHead.position;
        // Only the horizontal x–z offset between headset and head is checked; height may differ.
        Assert.True(new Vector2(drift.x, drift.z).magnitude < 0.05f);
    }

    [Fact]
    public void LevelLoadResetsTheFlip()
    {
        Start();
        Menu.Find("Test Backflip").Press();
        Frames(20);
        // Loading a new level mid-flip must drop the flip, so the render angle stays 0 on the new
        // rig and no landing is logged.
        level = Level.Load("Next");
        space = level.Rig.controllerRig.headset.parent;
        // Reset so only angles rendered on the new level are counted.
        maxRenderAngle = 0f;
        Frames(120);
        Assert.Equal(0f, maxRenderAngle);
        Assert.False(Logged("Flip complete") || Logged("Landed"));
    }

    [Fact]
    public void FlipSyncsOverFusion()
    {
        var wire = LabFusion.Network.MessageRelay.Wire;
        // Wire is a static list shared by every test, so it is emptied before this mod's messages
        // are counted by index.
        wire.Clear();
        Start();
        Assert.True(Logged("Fusion sync: ON"));
        RigManager other = Level.BuildRig("Player 2", new Vector3(2f, 0f, 0f));
        // Player 1 must be registered before delivery so the receiving side can find that player's
        // rig by id.
        LabFusion.Entities.NetworkPlayerManager.Register(1, other);
        float otherAngle = 0f;
        Application.onBeforeRender += () => other.transform.rotation.ToAngleAxis(out otherAngle, out _);

        Menu.Find("Test Backflip").Press();
        // The first message sent by the test flip is delivered back as if player 1 had sent it, so
        // the rig named Player 2 flips.
        LabFusion.Network.MessageRelay.Deliver(wire[0].Handler, wire[0].Bytes, 1);
        Frames(30);
        Assert.True(otherAngle > 90f);
        Assert.Equal(Quaternion.identity, other.transform.rotation);
        Frames(90);
        // By now a second message has been sent; delivering it ends the remote flip.
        Assert.Equal(2, wire.Count);
        LabFusion.Network.MessageRelay.Deliver(wire[1].Handler, wire[1].Bytes, 1);
        Frames(40);
        Assert.Equal(0f, otherAngle);
        // 40 frames after the second message the other rig is upright at its exact start position.
        Assert.Equal(new Vector3(2f, 0f, 0f), other.transform.position);
    }

    [Fact]
    public void RemoteFlipsRestoreExactPosesAndClearStopsAll()
    {
        Start();
        RigManager a = Level.BuildRig("A", new Vector3(2f, 0f, 0f)), b = Level.BuildRig("B", new Vector3(-2f, 0f, 1f));
        var remote = new RemoteFlips();
        // Rig a turns about its head and rig b about its feet, both over a duration of 1.
        remote.Start(a, Vector3.right, 1f, FlipPivot.Head);
        remote.Start(b, Vector3.forward, 1f, FlipPivot.Feet);
        // Halfway through, the eased curve gives 0.5 of a turn, so 0.5 × 360° = 180° and rig a is
        // upside down.
        remote.Update(0.5f);
        remote.Apply();
        Assert.Equal(180f, Vector3.Angle(a.transform.rotation * Vector3.up, Vector3.up), 1);
        // Turning about the head leaves the head where it was.
        Assert.Equal(a.physicsRig.torso.rbHead.position, new Vector3(2f, 1.62f, 0f));
        remote.Restore();
        Assert.Equal((new Vector3(2f, 0f, 0f), Quaternion.identity), (a.transform.position, a.transform.rotation));
        Assert.Equal((new Vector3(-2f, 0f, 1f), Quaternion.identity), (b.transform.position, b.transform.rotation));
        // After Clear, later Update and Apply calls leave both rigs untouched.
        remote.Clear();
        remote.Update(0.1f);
        remote.Apply();
        Assert.Equal(Quaternion.identity, a.transform.rotation);
        Assert.Equal(Quaternion.identity, b.transform.rotation);
    }

    [Fact]
    public void ViewRotatorRestoreGivesBackTheExactPose()
    {
        Start();
        space.SetPositionAndRotation(new Vector3(0.3f, 0.1f, -0.2f), Quaternion.AngleAxis(30f, Vector3.up));
        var view = new ViewRotator();
        // Begin returns null for this axis and pivot.
        Assert.Null(view.Begin(Vector3.right, new Vector3(0f, 1f, 0f)));
        view.Angle = 120f;
        view.ApplyForRender();
        Assert.Equal(120f, Vector3.Angle(space.rotation * Vector3.up, Vector3.up), 1);
        view.Restore();
        // Calling Restore twice must still give the pose saved before Angle was set and count no
        // misses.
        view.Restore();
        Assert.Equal(new Vector3(0.3f, 0.1f, -0.2f), space.position);
        Assert.Equal(Quaternion.AngleAxis(30f, Vector3.up), space.rotation);
        Assert.Equal(0, view.RestoreMisses);
    }

    [Theory]
    [InlineData(0f, 0f, 0f)]
    [InlineData(0.5f, 0.5f, 1.5f)]
    [InlineData(1f, 1f, 0f)]
    public void FlipCurveEasesInAndOut(float t, float turned, float rate)
    {
        Assert.Equal(turned, FlipMath.Curve(t), 5);
        Assert.Equal(rate, FlipMath.CurveRate(t), 5);
        // A central difference with step 1e-3 must match CurveRate to two decimals, so the rate is
        // the curve's true slope; at the ends the rate is 0.
        Assert.Equal((FlipMath.Curve(t + 1e-3f) - FlipMath.Curve(t - 1e-3f)) / 2e-3f, FlipMath.CurveRate(t), 2);
    }
}

// Does MelonLoader's part for the BackFlip mod: starts it, loads a level, swings both controllers and
// makes the game jump (or presses a BoneMenu button), runs frames until the flip is over and prints
// what the mod does. Options:
//   --fusion            load LabFusion first, with a second player whose flips are delivered back
//   --press "NAME"      press a BoneMenu button (Test Backflip, Test Frontflip, Resync Body) instead
//   --set "NAME=VALUE"  change a BoneMenu setting first (e.g. "Body Follows Flip=false", "Rotate Around=Head")
//   --swing SPEED       hand speed of the swing in m/s (default 6)
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

bool fusion = args.Contains("--fusion");
string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
if (fusion) Assembly.Load("LabFusion");

MelonHandler.Start(Assembly.LoadFrom(System.IO.Path.Combine(AppContext.BaseDirectory, "BackFlip.dll")));
Level level = Level.Load("Stand-in Level");
RigManager other = fusion ? Fusion.AddPlayer() : null;
Page page = Page.Root.Pages.Find(p => p.Name == "BackFlip");
for (int i = 0; i < args.Length - 1; i++) {
    if (args[i] != "--set") continue;
    string[] kv = args[i + 1].Split('=');
    Element e = page.Find(kv[0]);
    e.SetValue(e.Value switch {
        bool => bool.Parse(kv[1]), float => float.Parse(kv[1]), Enum v => Enum.Parse(v.GetType(), kv[1]), _ => null });
    Console.WriteLine($"BoneMenu: {kv[0]} = {kv[1]}");
}

Transform space = level.Rig.controllerRig.headset.parent;
float viewAngle = 0f, otherAngle = 0f, tilt = 0f;
Application.onBeforeRender += () => {
    space.rotation.ToAngleAxis(out viewAngle, out _);
    tilt = Vector3.Angle(level.Rig.controllerRig.headset.rotation * Vector3.up, Vector3.up);
    if (other != null) other.transform.rotation.ToAngleAxis(out otherAngle, out _);
};
int frame = 0;
void Frame() {
    MelonHandler.Frame();
    frame++;
    if (fusion) Fusion.DeliverAs(1);
    if (frame % 6 == 0 && (viewAngle > 0.5f || otherAngle > 0.5f))
        Console.WriteLine($"frame {frame,3}: view turned {viewAngle,5:F0} deg" + (other != null ? $", player 2's rig {otherAngle,5:F0} deg" : "")
            + $", tilt {tilt,3:F0} deg, pelvis at {level.Rig.physicsRig.m_pelvis.position}"
            + $", wind {level.Rig.controllerRig.headset.GetComponentsInChildren<AudioSource>().FirstOrDefault()?.volume ?? 0f:F2}");
}

for (int i = 0; i < 10; i++) Frame();
if (Option("--press") is string button) {
    Console.WriteLine($"BoneMenu: pressing {button}");
    page.Find(button).Press();
} else {
    float speed = float.Parse(Option("--swing") ?? "6");
    Console.WriteLine($"Swinging both hands back at {speed} m/s, then the game's jump");
    foreach (BaseController c in new[] { level.Rig.controllerRig.leftController, level.Rig.controllerRig.rightController })
        c.transform.localPosition += new Vector3(0f, 0f, 0.5f);
    for (int i = 0; i < 12; i++) {
        foreach (BaseController c in new[] { level.Rig.controllerRig.leftController, level.Rig.controllerRig.rightController })
            c.transform.localPosition += new Vector3(0f, 0f, -speed * Time.deltaTime);
        Frame();
    }
    level.Rig.remapHeptaRig.Jump();
}
for (int i = 0; i < 180; i++) Frame();

Console.WriteLine($"after the flip: view turned {viewAngle:F0} deg, pelvis at {level.Rig.physicsRig.m_pelvis.position}, headset at {level.Rig.controllerRig.headset.position}"
    + (other != null ? $", player 2's rig turned {otherAngle:F0} deg" : ""));
Console.WriteLine("haptics: " + string.Join(", ", level.Rig.controllerRig.rightController.haptor.pulses.DefaultIfEmpty("(none)")));
var sources = level.Rig.controllerRig.headset.GetComponentsInChildren<AudioSource>();
Console.WriteLine("sounds: " + string.Join(", ", sources.SelectMany(s => s.oneShots).Select(s => $"{s.Clip.name} at {s.Volume:F2}").DefaultIfEmpty("(none)")));
Console.WriteLine($"box at {level.Box.position}; enemy hp {level.Enemy.behaviour.health.cur_hp:F2}, dead {level.Enemy.isDead}");
Console.WriteLine($"preferences: {MelonLoader.Utils.MelonEnvironment.UserDataDirectory}/MelonPreferences.cfg");
if (fusion) Fusion.PrintWire();

/// <summary>The LabFusion side, kept apart so that LabFusion loads only with --fusion.</summary>
static class Fusion {
    static int delivered;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static RigManager AddPlayer() {
        RigManager rig = Level.BuildRig("[RigManager (Player 2)]", new Vector3(2f, 0f, 0f));
        LabFusion.Entities.NetworkPlayerManager.Register(1, rig);
        return rig;
    }

    /// <summary>What this player sent comes back as player <paramref name="id"/>'s flip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeliverAs(byte id) {
        var wire = LabFusion.Network.MessageRelay.Wire;
        for (; delivered < wire.Count; delivered++) {
            Console.WriteLine($"sent {wire[delivered].Bytes.Length} bytes {wire[delivered].Route.Type} {wire[delivered].Route.Channel}; delivering it as player {id}'s");
            LabFusion.Network.MessageRelay.Deliver(wire[delivered].Handler, wire[delivered].Bytes, id);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PrintWire() => Console.WriteLine($"messages sent: {LabFusion.Network.MessageRelay.Wire.Count}");
}

// Does Everest's part for the Backflip mod: loads the module, puts a player in a scene, makes it
// jump and prints what the mod does. Arguments: Setting=Value (Frequency, SoundMode, ComboDisplay),
// Keybind=held, Jumps=N.
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Backflip;
using Microsoft.Xna.Framework;
using Monocle;

var module = new BackflipModule();
Everest.Register(module);
int jumps = 4;
foreach (string arg in args) {
    // Each argument needs an "=", because without one the [1] index throws. Anything after a
    // second "=" is dropped.
    var (key, value) = (arg.Split('=')[0], arg.Split('=')[1]);
    if (key == "Jumps") jumps = int.Parse(value);
    else if (key == "Keybind") BackflipModule.Settings.GuaranteeBackflipButton.Pressed = value == "held";
    else {
        // Any other key must name a property of BackflipModuleSettings whose type is an enum. An
        // unknown name leaves prop null, and the next line throws.
        var prop = typeof(BackflipModuleSettings).GetProperty(key);
        prop.SetValue(BackflipModule.Settings, Enum.Parse(prop.PropertyType, value));
    }
}
var s = BackflipModule.Settings;
Console.WriteLine($"Loaded Backflip: Frequency={s.Frequency} SoundMode={s.SoundMode} ComboDisplay={s.ComboDisplay} keybind held={s.GuaranteeBackflipButton.Pressed}");

var scene = new Scene();
var player = new Player(new Vector2(160f, 120f));
scene.Add(player);
int frame = 0;

void Frame() {
    // Both recorders are emptied first, so after a Frame they hold only what that frame drew,
    // which is all Hud reports.
    ActiveFont.Drawn.Clear();
    Draw.Lines.Clear();
    scene.Update();
    scene.Render();
    frame++;
}

string Hud() => ActiveFont.Drawn.Count == 0 ? "(none)"
    : string.Join(", ", ActiveFont.Drawn.Select(d => $"\"{d.Text}\" colour {d.Color} scale {d.Scale.X:F2}"))
      + (Draw.Lines.Count > 0 ? $", timer bar {Vector2.Distance(Draw.Lines[0].From, Draw.Lines[0].To):F0} px" : "");

// kinds and names share the index j % 4, so the jumps cycle through the four kinds: with Jumps=6,
// j=4 and 5 repeat Jump and WallJump.
Action[] kinds = { () => player.Jump(), () => player.WallJump(-1), player.SuperJump, () => player.SuperWallJump(1) };
string[] names = { "Jump", "WallJump", "SuperJump", "SuperWallJump" };
for (int j = 0; j < jumps; j++) {
    // Counted before the jump, so the Skip below lists only sounds from this jump and its 36
    // frames.
    int sounds = Audio.Played.Count;
    kinds[j % 4]();
    Console.WriteLine($"-- {names[j % 4]} (facing {player.Facing})");
    for (int f = 0; f < 36; f++) {
        Frame();
        // Prints f = 0, 6, ..., 30 and the last frame, seven lines per jump.
        if (f % 6 == 0 || f == 35)
            Console.WriteLine($"frame {frame,3}: sprite rotation {MathHelper.ToDegrees(player.Sprite.Rotation),7:F1} deg, offset {player.Sprite.Position}, hair[3] {player.Hair.Nodes[3]}");
    }
    Console.WriteLine($"sounds played: {string.Join(", ", Audio.Played.Skip(sounds).DefaultIfEmpty("(none)"))}");
    Console.WriteLine($"HUD: {Hud()}");
    player.Facing = (Facings) (-(int) player.Facing);
}

// Runs 240 frames with no jump before the combo HUD and MaxCombo are read, then 120 more before
// the second read.
for (int f = 0; f < 4 * 60; f++) Frame();
Console.WriteLine($"combo expired. HUD: {Hud()}; SaveData.MaxCombo = {BackflipModule.SaveData.MaxCombo}");
for (int f = 0; f < 2 * 60; f++) Frame();
Console.WriteLine($"after fading, HUD: {Hud()}");
module.Unload();
Console.WriteLine("Unloaded");

// Stand-in for Celeste's own classes that the mod uses: the player with its sprite and hair,
// dialog read from a mod's dialog file, and the audio and font devices, which only keep what
// they were asked to play or draw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public enum Facings { Right = 1, Left = -1 }

public static class Tags {
    public const int Global = 1, Persistent = 2, HUD = 4;
}

public class Player : Entity {
    public PlayerSprite Sprite;
    public PlayerHair Hair;
    public bool Dead;
    public Facings Facing = Facings.Right;
    public Vector2 Speed;

    public Player(Vector2 position) : base(position) {
        Add(Sprite = new PlayerSprite());
        Add(Hair = new PlayerHair());
        Mod.Everest.Events.Player.RegisterStates(this);
    }

    public override void Update() {
        base.Update();
        Hair.AfterUpdate();
    }

    public void Jump(bool particles = true, bool playSfx = true) =>
        On.Celeste.Player.CallJump((self, _, _) => self.Speed.Y = -105f, this, particles, playSfx);

    public void WallJump(int dir) =>
        On.Celeste.Player.CallWallJump((self, d) => self.Speed = new Vector2(130f * d, -105f), this, dir);

    public void SuperJump() =>
        On.Celeste.Player.CallSuperJump(self => self.Speed = new Vector2(260f * (int)self.Facing, -60f), this);

    public void SuperWallJump(int dir) =>
        On.Celeste.Player.CallSuperWallJump((self, d) => self.Speed = new Vector2(170f * d, -160f), this, dir);
}

public class PlayerSprite : Component {
    public float Rotation;
    public Vector2 Position;
    public Vector2 RenderPosition => (Entity?.Position ?? Vector2.Zero) + Position;

    public PlayerSprite() : base(false, true) { }
}

public class PlayerHair : Component {
    public List<Vector2> Nodes = new() { Vector2.Zero, Vector2.Zero, Vector2.Zero, Vector2.Zero };

    public PlayerHair() : base(true, true) { }

    /// <summary>Lays the nodes out behind the head, one list store each.</summary>
    public void AfterUpdate() {
        var player = (Player) Entity;
        Vector2 head = player.Sprite.RenderPosition + new Vector2(0f, -11f);
        for (int i = 0; i < Nodes.Count; i++)
            Nodes[i] = head + new Vector2(-(int) player.Facing * 3f * i, i);
    }
}

/// <summary>Dialog keys from a dialog file in Celeste's format: <c>KEY= text</c>, <c>#</c> comments.</summary>
public static class Dialog {
    private static readonly Dictionary<string, string> lines = new(StringComparer.OrdinalIgnoreCase);

    public static void Load(string path) {
        string key = null;
        foreach (string raw in File.ReadAllLines(path)) {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            int eq = line.IndexOf('=');
            if (eq > 0 && !line[..eq].Contains(' ')) {
                key = line[..eq].Trim();
                lines[key] = line[(eq + 1)..].Trim();
            } else if (key != null) {
                lines[key] += "\n" + line;
            }
        }
    }

    public static string Get(string name) => lines.TryGetValue(name, out string text) ? text : "[" + name + "]";

    public static string Clean(string name) => Regex.Replace(Get(name), @"\{[^}]*\}", "").Trim();
}

/// <summary>Audio device stand-in: keeps each event path played.</summary>
public static class Audio {
    public static readonly List<string> Played = new();

    public static void Play(string path) => Played.Add(path);
}

/// <summary>Font renderer stand-in: keeps each text drawn; a glyph is 32 by 64 pixels.</summary>
public static class ActiveFont {
    public static readonly List<(string Text, Vector2 Position, Vector2 Scale, Color Color)> Drawn = new();

    public static Vector2 Measure(string text) => new(text.Length * 32f, 64f);

    public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
        Drawn.Add((text, position, scale, color));
}

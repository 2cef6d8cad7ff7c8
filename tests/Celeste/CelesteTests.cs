/*
 * Drives the Celeste backflip module on a stand-alone scene holding one player. Each test
 * registers the module, sets its static settings, triggers jumps or DoBackflip and steps frames,
 * then checks the sprite's rotation and position, the hair nodes, played sounds and text drawn for
 * combos. A flip counts as running while the player has a Coroutine component. Settings and save
 * data are static, so tests set every option they depend on.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Backflip;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;


public class CelesteTests : IDisposable {
    readonly BackflipModule module = new();
    readonly Scene scene = new();
    readonly Player player;

    /// <summary>
    /// Audio.Played is static and is cleared so each test sees only its own sounds.
    /// </summary>
    public CelesteTests() {
        Everest.Register(module);
        Audio.Played.Clear();
        player = new Player(new Vector2(100f, 100f));
        scene.Add(player);
    }

    /// <summary>
    /// Unload runs after every test so hooks from one test never reach the next.
    /// </summary>
    public void Dispose() => module.Unload();

    static BackflipModuleSettings Settings => BackflipModule.Settings;

    /// <summary>
    /// The font and line lists are cleared before each frame, so after Frames they hold only the
    /// last frame's drawing.
    /// </summary>
    void Frames(int n) {
        for (int i = 0; i < n; i++) {
            ActiveFont.Drawn.Clear();
            Draw.Lines.Clear();
            scene.Update();
            scene.Render();
        }
    }

    bool Flipping(Player p) => p.Get<Coroutine>() != null;

    [Fact]
    public void LoadHooksEveryJumpAndTheHair_UnloadTakesThemOff() {
        Settings.Frequency = FrequencyPreset.Always;
        // Each of the four jump kinds must start a flip with Always set, and 40 frames end it
        // before the next one.
        Action[] jumps = { () => player.Jump(), () => player.WallJump(1), player.SuperJump, () => player.SuperWallJump(-1) };
        foreach (var jump in jumps) {
            jump();
            Assert.True(Flipping(player));
            Frames(40);
            Assert.False(Flipping(player));
        }
        module.Unload();
        var later = new Player(Vector2.Zero);
        // A player created after Unload gets no BackflipComponent.
        Assert.Null(later.Get<BackflipComponent>());
        player.Jump();
        Assert.False(Flipping(player));
        player.Sprite.Rotation = MathF.PI;
        player.Hair.AfterUpdate();
        // With the hair hook off, node 1 keeps its unturned offset (−3, −10) even though the
        // sprite is rotated by π.
        Assert.Equal(player.Sprite.RenderPosition + new Vector2(-3f, -10f), player.Hair.Nodes[1]);
    }

    [Theory]
    [InlineData(FrequencyPreset.Never, 0f)]
    [InlineData(FrequencyPreset.ExtremelyRare, 0.000001f)]
    [InlineData(FrequencyPreset.VeryRare, 0.001f)]
    [InlineData(FrequencyPreset.Rare, 0.01f)]
    [InlineData(FrequencyPreset.Occasional, 0.05f)]
    [InlineData(FrequencyPreset.Often, 0.33f)]
    [InlineData(FrequencyPreset.Always, 1f)]
    public void FrequencyPresetGivesItsChance(FrequencyPreset preset, float chance) {
        Settings.Frequency = preset;
        Assert.Equal(chance, Settings.ChanceOfBackflip);
    }

    [Fact]
    public void RandomFlipFollowsFrequency() {
        Settings.Frequency = FrequencyPreset.Never;
        // 50 jumps with Never set must start no flip at all.
        for (int i = 0; i < 50; i++) player.Jump();
        Assert.False(Flipping(player));
        Settings.Frequency = FrequencyPreset.Always;
        player.Jump();
        Assert.True(Flipping(player));
    }

    [Fact]
    public void HeldKeybindAlwaysFlips() {
        Settings.Frequency = FrequencyPreset.Never;
        // A held keybind flips even with Never set.
        Settings.GuaranteeBackflipButton.Pressed = true;
        player.SuperJump();
        Assert.True(Flipping(player));
    }

    [Theory]
    [InlineData(Facings.Right, -1f)]
    [InlineData(Facings.Left, 1f)]
    public void FlipTurnsTheSpriteAFullTurnAboutItsCentre(Facings facing, float sign) {
        player.Facing = facing;
        player.Get<BackflipComponent>().DoBackflip(SoundModes.RandomOnly);
        Frames(15);
        float rot = player.Sprite.Rotation;
        // Facing right gives a negative rotation, facing left a positive one.
        Assert.Equal(sign, MathF.Sign(rot));
        Assert.True(Math.Abs(rot) > MathF.PI && Math.Abs(rot) < 2f * MathF.PI);
        // The offset 8 × (−sin r, cos r − 1) keeps the point 8 units above the sprite's origin
        // fixed; at r = π the sprite sits at (0, −16).
        Assert.Equal(8f * new Vector2(-MathF.Sin(rot), MathF.Cos(rot) - 1f), player.Sprite.Position);
        Frames(14);
        // After 29 frames the turn is close to 2π; two frames later the sprite is reset and the
        // flip has ended.
        Assert.Equal(2f * MathF.PI, Math.Abs(player.Sprite.Rotation), 0.01f);
        Frames(2);
        Assert.Equal(0f, player.Sprite.Rotation);
        Assert.Equal(Vector2.Zero, player.Sprite.Position);
        Assert.False(Flipping(player));
    }

    [Fact]
    public void DeathStopsTheFlip() {
        player.Get<BackflipComponent>().DoBackflip(SoundModes.RandomOnly);
        Frames(10);
        float rot = player.Sprite.Rotation;
        player.Dead = true;
        Frames(30);
        Assert.False(Flipping(player));
        // Death ends the flip without resetting the sprite, which keeps the rotation it had.
        Assert.Equal(rot, player.Sprite.Rotation);
    }

    [Theory]
    [InlineData(SoundModes.Always, true, true)]
    [InlineData(SoundModes.Never, false, false)]
    [InlineData(SoundModes.RandomOnly, true, false)]
    [InlineData(SoundModes.KeybindOnly, false, true)]
    public void SoundPlaysPerModeAndCause(SoundModes mode, bool onRandom, bool onKeybind) {
        Settings.SoundMode = mode;
        Assert.Equal(onRandom, Settings.CheckSound(SoundModes.RandomOnly));
        Assert.Equal(onKeybind, Settings.CheckSound(SoundModes.KeybindOnly));
        Settings.Frequency = FrequencyPreset.Always;
        player.Jump();
        Frames(1);
        // A random jump plays the trick sound only in modes whose check passes for the random
        // cause.
        Assert.Equal(onRandom, Audio.Played.Contains("event:/melvaria/Misc/th_trick"));
    }

    [Fact]
    public void HairFollowsTheTurnedSprite() {
        player.Get<BackflipComponent>().DoBackflip(SoundModes.Never);
        Frames(8);
        PlayerSprite sprite = player.Sprite;
        Vector2 vanilla = sprite.RenderPosition + new Vector2(-6f, -9f);
        // The expected node is the unturned offset (−6, −9) rotated by the sprite's rotation about
        // RenderPosition.
        Vector2 expected = sprite.RenderPosition + (vanilla - sprite.RenderPosition).Rotate(sprite.Rotation);
        Assert.Equal(expected.X, player.Hair.Nodes[2].X, 3);
        Assert.Equal(expected.Y, player.Hair.Nodes[2].Y, 3);
    }

    [Fact]
    public void ComboCountsUpAndShowsFromTwo() {
        var flips = player.Get<BackflipComponent>();
        flips.DoBackflip(SoundModes.Never);
        Frames(31);
        // A single flip shows no combo text even after it has ended.
        Assert.Empty(ActiveFont.Drawn);
        flips.DoBackflip(SoundModes.Never);
        Frames(1);
        var text = Assert.Single(ActiveFont.Drawn);
        Assert.Equal("2x COMBO!", text.Text);
        Assert.Equal(Color.Yellow, text.Color);
        // The text starts smaller and grows to a scale of 1.5 within 30 frames.
        Assert.True(text.Scale.X < 1.5f);
        Assert.Single(Draw.Lines);
        Frames(30);
        Assert.Equal(1.5f, ActiveFont.Drawn.Single().Scale.X, 3);
        flips.DoBackflip(SoundModes.Never);
        Frames(1);
        Assert.Equal("3x COMBO!", ActiveFont.Drawn.Single().Text);
        Assert.Equal(Color.LimeGreen, ActiveFont.Drawn.Single().Color);

        // Turning the display off hides both the text and the line on the very next frame.
        Settings.ComboDisplay = ComboDisplayModes.Never;
        Frames(1);
        Assert.Empty(ActiveFont.Drawn);
        Assert.Empty(Draw.Lines);
    }

    [Theory]
    [InlineData(1, 255, 255, 255)]
    [InlineData(10, 255, 0, 0)]
    [InlineData(11, 255, 165, 0)]
    [InlineData(18, 245, 222, 179)]
    public void ComboColourByCount(int count, int r, int g, int b) {
        Assert.Equal(new Color(r, g, b), ComboDisplay.GetCol(count));
    }

    [Fact]
    public void ExpiredComboKeepsANewBestThenFades() {
        var flips = player.Get<BackflipComponent>();
        flips.DoBackflip(SoundModes.Never);
        flips.DoBackflip(SoundModes.Never);
        // After 242 frames the combo of two has expired and becomes the best, so "NEW BEST!" shows
        // without a line and disappears within 90 more frames.
        Frames(4 * 60 + 2);
        Assert.Equal(2, BackflipModule.SaveData.MaxCombo);
        Assert.Equal("NEW BEST!", ActiveFont.Drawn.Single().Text);
        Assert.Empty(Draw.Lines);
        Frames(90);
        Assert.Empty(ActiveFont.Drawn);

        flips.DoBackflip(SoundModes.Never);
        flips.DoBackflip(SoundModes.Never);
        // A second combo of two does not beat the stored best, so the plain combo text shows.
        Frames(4 * 60 + 2);
        Assert.Equal("2x COMBO!", ActiveFont.Drawn.Single().Text);
    }

    [Fact]
    public void EverySettingsDialogKeyResolves() {
        // Collects the dialog keys named by the settings' name and subtext attributes, plus the
        // two keys used for drawn text.
        var keys = typeof(BackflipModuleSettings).GetProperties()
            .SelectMany(p => p.GetCustomAttributes(false))
            .Select(a => a is SettingNameAttribute n ? n.Name : a is SettingSubTextAttribute s ? s.Description : null)
            .Where(k => k != null)
            .Concat(new[] { "melvaria_backflip_combotext", "melvaria_backflip_newbest" }).ToList();
        Assert.Equal(9, keys.Count);
        // A "[" in the returned text is treated as a sign that the key did not resolve.
        Assert.All(keys, k => Assert.DoesNotContain("[", Dialog.Get(k)));
        // The combo text needs a {0} placeholder for the count.
        Assert.Contains("{0}", Dialog.Get("melvaria_backflip_combotext"));
    }
}

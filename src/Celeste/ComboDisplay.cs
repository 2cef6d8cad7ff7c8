/*
 * A HUD entity showing the combo text with a colored timer bar beneath it. Setting ComboCount to 2
 * or more pops the text in, and Expire starts a shrink-and-fade. Update advances the pop and
 * vanish progress values, and Render picks the pop, vanish, steady or hidden case from Show and
 * those values.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.Backflip;

public class ComboDisplay : Entity {

    private int _comboCount = 0;
    public int ComboCount {
        get => _comboCount;
        set {
            // Values below 2 store the count but leave the text, color and visibility unchanged.
            if (_comboCount == value) return;
            _comboCount = value;
            if (_comboCount >= 2) {
                popLerp = 0f;
                Show = true;
                // The localized dialog entry is used as a format string, with the count as its
                // argument.
                DisplayText = string.Format(Dialog.Get("melvaria_backflip_combotext"), ComboCount);
                textColor = GetCol(_comboCount);
            }
        }
    }

    public string DisplayText { get; private set; } = "TEST TEXT";
    public bool Show { get; private set; } = false;
    public float PopTime { get; set; } = 0.5f;
    public float VanishTime { get; set; } = 1.5f;
    public float TimerBarWidth { get; set; } = 240f;
    public float ExpirationTimerLerp { get; set; } = 1f;

    private Color textColor = Color.White;

    private float popLerp = 1f;
    private float vanishLerp = 1f;

    public ComboDisplay() {
        // Global and Persistent keep the entity across level transitions; HUD draws it in screen
        // space.
        AddTag(Tags.Global | Tags.Persistent | Tags.HUD);
    }

    public void Expire(bool newBest) {
        // A combo that was never shown (a count of 1) makes this a no-op; a new best replaces the
        // text before the fade.
        if (Show) {
            if (newBest) DisplayText = Dialog.Clean("melvaria_backflip_newbest");
            Show = false;
            vanishLerp = 0f;
        }
    }

    public static Color GetCol(int num) {
        if (num <= 1) return Color.White;
        // The color is chosen by the last digit: 12 gives Yellow, 20 gives Red and 8 falls through
        // to Wheat.
        return (num % 10) switch {
            0 => Color.Red,
            1 => Color.Orange,
            7 => Color.Cyan,

            2 => Color.Yellow,
            6 => Color.Magenta,

            3 => Color.LimeGreen,
            4 => Color.Blue,
            5 => Color.Violet,

            9 => Color.LawnGreen,

            _ => Color.Wheat,
        };
    }

    public override void Render() {
        base.Render();
        if (BackflipModule.Settings.ComboDisplay == ComboDisplayModes.Never) return;

        // Horizontal middle of the 1920-wide HUD, 64 px from the top.
        Vector2 center = new Vector2(960f, 64f);
        float scale = 1f;
        float alpha = 1f;
        if (Show && popLerp < 1f) {
            scale = Ease.CubeOut(popLerp);
        } else if (!Show && vanishLerp < 1f) {
            // While fading, the scale goes from 1 down to 0.5 and the alpha from 1 to 0.
            scale = Calc.ClampedMap(Ease.CubeOut(vanishLerp), 0f, 1f, 1f, 0.5f);
            alpha = Calc.Clamp(1f - vanishLerp, 0f, 1f);
        } else if (!Show) {
            return;
        }

        ActiveFont.DrawOutline(DisplayText, center, Vector2.One * 0.5f, Vector2.One * (1.5f * scale), textColor * alpha, 2f, Color.Black* alpha);
        if (Show) {
            // Half the scaled text height places the bar at the bottom edge of the centered text.
            float barHeight = ActiveFont.Measure(DisplayText).Y * 1.5f * scale;
            // For example, with a quarter of the time left the bar is 60 of 240 px wide.
            float timerBarWidth = TimerBarWidth * this.ExpirationTimerLerp;
            Vector2 barLeft = center + new Vector2(-timerBarWidth * 0.5f, barHeight * 0.5f);
            Vector2 barRight = center + new Vector2(timerBarWidth * 0.5f, barHeight * 0.5f);
            Draw.Line(barLeft, barRight, textColor, 8f);
        }
    }

    public override void Update() {
        base.Update();
        if (popLerp < 1f) {
            // With PopTime at 0.5 s this takes about 30 frames; the value may overshoot 1, which
            // Render treats as finished.
            popLerp += Engine.DeltaTime / PopTime;
        }
        if (vanishLerp < 1f) {
            vanishLerp += Engine.DeltaTime / VanishTime;
        }

    }
}

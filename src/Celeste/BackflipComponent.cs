/*
 * Attaches to a player, spins its sprite through one full turn on demand, and counts spins chained
 * within an expiration window, feeding that count to a HUD entity it owns. ChanceOfBackflip
 * decides whether to spin, DoBackflip starts a coroutine on the player, and the coroutine raises
 * the combo and restarts the timer. Update counts the timer down and, when it runs out, stores any
 * new best in save data and tells the display to fade. The display entity follows the component
 * into and out of scenes.
 */
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.Backflip;

public class BackflipComponent : Component {

    private Player player => Entity as Player;

    public float BackflipTime_Seconds = 0.5f;
    public float ComboExpirationTime_Seconds = 4f;

    private float comboTimer = -1f;
    private int comboCounter = 0;

    private ComboDisplay display = null;

    /// <summary>
    /// Active so that Update runs, not visible because the component draws nothing itself.
    /// </summary>
    public BackflipComponent() : base(true, false) {
        display = new ComboDisplay();
    }

    public override void Added(Entity entity) {
        base.Added(entity);
        // Scene can still be null when the entity has not been added yet; EntityAdded adds the
        // display in that case.
        entity.Scene?.Add(display);
    }

    public override void EntityAdded(Scene scene) {
        base.EntityAdded(scene);
        scene?.Add(display);
    }

    public override void Removed(Entity entity) {
        display.RemoveSelf();
        base.Removed(entity);
    }

    public override void EntityRemoved(Scene scene) {
        display.RemoveSelf();
        base.EntityRemoved(scene);
    }

    public override void Update() {
        base.Update();
        // Expiration logic
        if (comboTimer > 0 && comboCounter > 0) {
            // comboTimer starts at -1, so nothing counts down before the first backflip.
            comboTimer -= Engine.DeltaTime;
            // Goes from 1 down to 0 and sets the width of the timer bar.
            display.ExpirationTimerLerp = comboTimer / ComboExpirationTime_Seconds;
            if (comboTimer <= 0) {
                bool newBest = false;
                // For example, a combo of 5 against a saved best of 3 stores 5 and marks a new
                // best.
                if (BackflipModule.SaveData.MaxCombo < comboCounter) {
                    BackflipModule.SaveData.MaxCombo = comboCounter;
                    newBest = true;
                }
                display.Expire(newBest);
                // The timer is now at or below zero, so this branch stays idle until the next
                // backflip restarts it.
                comboCounter = 0;
            }
        }
    }

    public void ChanceOfBackflip() {
        // The keybind skips the random roll; otherwise a chance setting of 0.25 passes about a
        // quarter of the time.
        if (BackflipModule.Settings.GuaranteeBackflipButton.Pressed) DoBackflip(SoundModes.KeybindOnly);
        else if (Calc.NextFloat(Random.Shared) <= BackflipModule.Settings.ChanceOfBackflip) DoBackflip(SoundModes.RandomOnly);
    }

    public void DoBackflip(SoundModes soundContext) {
        if (player == null || player.Dead) return;
        bool doSound = BackflipModule.Settings.CheckSound(soundContext);
        // The coroutine runs on the player and removes itself when it finishes.
        player.Add(new Coroutine(BackflipCoroutine(doSound), removeOnComplete: true));
    }

    private IEnumerator BackflipCoroutine(bool doSound) {
        var p = player;
        if (p == null || p.Dead) yield break;
        // The combo counts at the start of the spin, even if the player dies partway through.
        comboCounter++;
        comboTimer = ComboExpirationTime_Seconds;
        display.ComboCount = comboCounter;

        float duration = BackflipTime_Seconds;
        float lerp = 0f;
        if (doSound) Audio.Play("event:/melvaria/Misc/th_trick");

        while (lerp < 1f && !p.Dead) {
            // Apply roll
            lerp = Calc.Approach(lerp, 1f, Engine.DeltaTime / duration);

            // lerp advances by DeltaTime / duration, so a 0.5 s flip takes about 30 frames at 60
            // fps; CubeOut makes the spin fast at first and slow at the end, reaching a full 2π
            // turn.
            float rotation = Ease.CubeOut(lerp) * MathF.PI * 2f;
            // Facing right negates the angle so the spin runs the opposite way.
            if (p.Facing == Facings.Right) rotation = -rotation;
            p.Sprite.Rotation = rotation;
            p.Sprite.Position = GetPositionalOffset(p.Sprite);
            yield return null;
            // The player is read again after each frame because it may have been removed in the
            // meantime.
            p = player;
            if (p == null || p.Dead) yield break;
        }
        // Also reached when the player dies mid-spin, because the loop exits on p.Dead.
        p.Sprite.Rotation = 0f;
        p.Sprite.Position = Vector2.Zero;
    }

    /// <summary>
    /// Shifts the sprite so that it turns about a point 8 px above its origin instead of the origin
    /// itself; at a half turn the offset is (0, -16), and at zero rotation it is (0, 0).
    /// </summary>
    private Vector2 GetPositionalOffset(PlayerSprite sprite) {
        float angle = sprite.Rotation;
        return 8f * new Vector2(-MathF.Sin(angle), MathF.Cos(angle) - 1f);
    }
}

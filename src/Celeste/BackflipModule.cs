/*
 * Module entry point for Everest: it exposes settings, session and save data through static
 * accessors and sets up its hooks in Load. It hooks the four jump methods so that each jump offers
 * a chance to backflip, and adds a BackflipComponent to a player whenever Everest raises the
 * state-registration event. It also patches the hair update so the hair follows the rotated
 * sprite. Unload removes exactly what Load added.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;

namespace Celeste.Mod.Backflip;

public class BackflipModule : EverestModule {

    public static BackflipModule Instance { get; private set; }

    public BackflipModule() {
        // The static Settings, Session and SaveData accessors go through this instance, so they
        // work only after the constructor has run.
        Instance = this;
        Logger.SetLogLevel(nameof(BackflipModule), LogLevel.Verbose);
    }

    public override Type SettingsType => typeof(BackflipModuleSettings);
    public static BackflipModuleSettings Settings => (BackflipModuleSettings) Instance._Settings;

    public override Type SessionType => typeof(BackflipModuleSession);
    public static BackflipModuleSession Session => (BackflipModuleSession) Instance._Session;

    public override Type SaveDataType => typeof(BackflipModuleSaveData);
    public static BackflipModuleSaveData SaveData => (BackflipModuleSaveData) Instance._SaveData;

    public override void Load() {
        On.Celeste.Player.Jump += OnPlayerJump;
        On.Celeste.Player.WallJump += OnPlayerWallJump;
        On.Celeste.Player.SuperJump += OnPlayerSuperJump;
        On.Celeste.Player.SuperWallJump += OnPlayerSuperWallJump;
        // Each player Everest reports here gets its own component, which is what the jump hooks
        // look up.
        Everest.Events.Player.OnRegisterStates += RegisterPlayerComponent;

        IL.Celeste.PlayerHair.AfterUpdate += IL_PlayerHair_AfterUpdate;
    }

    /// <summary>
    /// Every subscription made in Load is removed here so that a reload does not stack duplicate
    /// handlers.
    /// </summary>
    public override void Unload() {
        On.Celeste.Player.Jump -= OnPlayerJump;
        On.Celeste.Player.WallJump -= OnPlayerWallJump;
        On.Celeste.Player.SuperJump -= OnPlayerSuperJump;
        On.Celeste.Player.SuperWallJump -= OnPlayerSuperWallJump;
        Everest.Events.Player.OnRegisterStates -= RegisterPlayerComponent;

        IL.Celeste.PlayerHair.AfterUpdate -= IL_PlayerHair_AfterUpdate;
    }

    private static void IL_PlayerHair_AfterUpdate(ILContext il) {
        ILCursor cursor = new(il);
        // Finds the first List<Vector2> indexer store; at that point the value to store is on the
        // stack. The emitted code pushes the PlayerHair and calls FixHairOffset, which replaces
        // that value with the adjusted one. Only this first store is patched, and if no match is
        // found the method is left unchanged.
        if (cursor.TryGotoNext(instr => instr.MatchCallvirt<List<Vector2>>("set_Item"))) {
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<Vector2, PlayerHair, Vector2>>(FixHairOffset);
        }
    }
    /// <summary>
    /// Rotates a hair node about the sprite's render position by the sprite's rotation; for
    /// example, a node 4 px to the left at rotation π ends up 4 px to the right.
    /// </summary>
    private static Vector2 FixHairOffset(Vector2 vanillaPos, PlayerHair self) {
        if (self.Entity is not Player p || p.Dead) return vanillaPos;
        var sprite = p.Sprite;
        Vector2 offset = vanillaPos - sprite.RenderPosition;
        return sprite.RenderPosition + offset.Rotate(sprite.Rotation);
    }

    private void RegisterPlayerComponent(Player player) {
        player.Add(new BackflipComponent());
    }

    private void OnPlayerJump(On.Celeste.Player.orig_Jump orig, Player self, bool particles, bool playSfx) {
        // The original jump runs first, so the backflip starts after the jump has been applied.
        orig(self, particles, playSfx);
        // Players without the component return null here, and the call is skipped.
        self.Get<BackflipComponent>()?.ChanceOfBackflip();
    }
    private void OnPlayerWallJump(On.Celeste.Player.orig_WallJump orig, Player self, int dir) {
        orig(self, dir);
        self.Get<BackflipComponent>()?.ChanceOfBackflip();
    }
    private void OnPlayerSuperJump(On.Celeste.Player.orig_SuperJump orig, Player self) {
        orig(self);
        self.Get<BackflipComponent>()?.ChanceOfBackflip();
    }
    private void OnPlayerSuperWallJump(On.Celeste.Player.orig_SuperWallJump orig, Player self, int dir) {
        orig(self, dir);
        self.Get<BackflipComponent>()?.ChanceOfBackflip();
    }
}

/*
 * Holds one integer, MaxCombo, as this module's Everest save data.
 */
namespace Celeste.Mod.Backflip;

public class BackflipModuleSaveData : EverestModuleSaveData {
    public BackflipModuleSaveData() { }

    public int MaxCombo { get; set; }
}

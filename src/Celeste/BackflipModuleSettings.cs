/*
 * Defines this module's options for Everest's settings menu and the enums they use. Frequency is
 * stored as a named preset, and ChanceOfBackflip turns it into a probability from 0 to 1 that
 * stays out of the menu. CheckSound tests the sound setting against a flag mask.
 */
using System;

namespace Celeste.Mod.Backflip;

public class BackflipModuleSettings : EverestModuleSettings {

    [SettingName("melvaria_backflip_keybind")]
    [SettingSubText("melvaria_backflip_keybind_desc")]
    public ButtonBinding GuaranteeBackflipButton { get; set; }

    [SettingName("melvaria_backflip_playsound")]
    public SoundModes SoundMode { get; set; } = SoundModes.Always;

    [SettingIgnore]
    public float ChanceOfBackflip => Frequency switch {
        FrequencyPreset.Never => 0f,
        FrequencyPreset.ExtremelyRare => 0.000001f,
        FrequencyPreset.VeryRare => 0.001f,
        FrequencyPreset.Rare => 0.010f,
        FrequencyPreset.Occasional => 0.050f,
        FrequencyPreset.Often => 0.33f,
        FrequencyPreset.Always => 1.00f,
        _ => 0f,
    };

    [SettingName("melvaria_backflip_frequency")]
    [SettingSubText("melvaria_backflip_frequency_desc")]
    public FrequencyPreset Frequency { get; set; } = FrequencyPreset.Rare;

    [SettingName("melvaria_backflip_displaymode")]
    [SettingSubText("melvaria_backflip_displaymode_desc")]
    public ComboDisplayModes ComboDisplay { get; set; } = ComboDisplayModes.Always;

    /// <summary>
    /// Returns true when mask and SoundMode share any bit. With Always (0xff), both single flags
    /// pass. With Never, no mask passes.
    /// </summary>
    public bool CheckSound(SoundModes mask) {
        return (mask & SoundMode) != SoundModes.Never;
    }
}

public enum FrequencyPreset {
    Never = 0,
    ExtremelyRare = 1,
    VeryRare = 2,
    Rare = 3,
    Occasional = 4,
    Often = 5,
    Always = 6,
}

[Flags]
public enum SoundModes {
    Never = 0,
    RandomOnly = 0x01,
    KeybindOnly = 0x02,
    Always = 0xff,
}

public enum ComboDisplayModes {
    Always = 0,
    Never = 1,
}

// Stand-in for Everest, Celeste's mod loader: module base classes, setting attributes, button
// bindings (an input stand-in the host presses), the logger, the player events, and the
// loader's part of starting a module.
using System;
using System.IO;

namespace Celeste.Mod;

public abstract class EverestModule {
    public EverestModuleSettings _Settings;
    public EverestModuleSession _Session;
    public EverestModuleSaveData _SaveData;

    public virtual Type SettingsType => null;
    public virtual Type SessionType => null;
    public virtual Type SaveDataType => null;

    public abstract void Load();
    public abstract void Unload();
}

public class EverestModuleSettings { }
public class EverestModuleSession { }
public class EverestModuleSaveData { }

[AttributeUsage(AttributeTargets.Property)]
public class SettingNameAttribute(string name) : Attribute {
    public string Name = name;
}

[AttributeUsage(AttributeTargets.Property)]
public class SettingSubTextAttribute(string description) : Attribute {
    public string Description = description;
}

[AttributeUsage(AttributeTargets.Property)]
public class SettingIgnoreAttribute : Attribute { }

/// <summary>Input stand-in: the host says whether the bound button is held.</summary>
public class ButtonBinding {
    public bool Pressed { get; set; }
}

public enum LogLevel { Verbose, Debug, Info, Warn, Error }

public static class Logger {
    public static void SetLogLevel(string tag, LogLevel level) { }
}

public static class Everest {
    public static class Events {
        public static class Player {
            public static event Action<global::Celeste.Player> OnRegisterStates;

            internal static void RegisterStates(global::Celeste.Player player) => OnRegisterStates?.Invoke(player);
        }
    }

    /// <summary>The loader's part: new settings, session and save data from the module's types
    /// (each button binding bound), the dialog file beside the module's DLL, then Load.</summary>
    public static void Register(EverestModule module) {
        module._Settings = (EverestModuleSettings) Activator.CreateInstance(module.SettingsType);
        module._Session = (EverestModuleSession) Activator.CreateInstance(module.SessionType);
        module._SaveData = (EverestModuleSaveData) Activator.CreateInstance(module.SaveDataType);
        foreach (var prop in module.SettingsType.GetProperties())
            if (prop.PropertyType == typeof(ButtonBinding) && prop.GetValue(module._Settings) == null)
                prop.SetValue(module._Settings, new ButtonBinding());
        string dir = Path.GetDirectoryName(module.GetType().Assembly.Location);
        Dialog.Load(Path.Combine(dir, "Dialog", "English.txt"));
        module.Load();
    }
}

// Stand-in for MelonLoader: the mod base class with its logger and Harmony instance, preferences kept
// in a file under UserData/, coroutines, the mod's assembly attributes, and the loader's part:
// starting the mod that MelonInfo names and running frames in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using HarmonyLib;
using UnityEngine;

namespace MelonLoader {
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute {
        public Type SystemType { get; } = type;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public string Author { get; } = author;
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonGameAttribute(string developer, string name) : Attribute {
        public string Developer { get; } = developer;
        public string Name { get; } = name;
    }

    public abstract class MelonMod {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger {
        /// <summary>Writes each line to the console and keeps it.</summary>
        public class Instance(string name) {
            public readonly List<string> Lines = new();

            void Write(string level, string msg) {
                Lines.Add(level + msg);
                Console.WriteLine($"[{name}] {level}{msg}");
            }

            public void Msg(string msg) => Write("", msg);
            public void Warning(string msg) => Write("WARNING: ", msg);
            public void Error(string msg) => Write("ERROR: ", msg);
        }
    }

    public static class MelonCoroutines {
        static readonly List<IEnumerator> routines = new();

        public static object Start(IEnumerator routine) {
            if (routine.MoveNext()) routines.Add(routine);
            return routine;
        }

        /// <summary>Resumes the coroutines waiting for this point of the frame.</summary>
        internal static void Step(bool endOfFrame) {
            foreach (IEnumerator r in routines.ToArray())
                if ((r.Current is WaitForEndOfFrame) == endOfFrame && !r.MoveNext()) routines.Remove(r);
        }

        internal static void Reset() => routines.Clear();
    }

    /// <summary>Preferences in UserData/MelonPreferences.cfg, one [category] of <c>key = value</c> lines each.</summary>
    public static class MelonPreferences {
        internal static readonly List<MelonPreferences_Category> categories = new();
        internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier) {
            var saved = new Dictionary<string, string>();
            string section = null;
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath)) {
                    string l = line.Trim();
                    // Only [section] lines and key = value lines are read here, with quotes
                    // trimmed, while MelonLoader itself reads the file as TOML.
                    if (l.StartsWith('[')) section = l.Trim('[', ']');
                    else if (section == identifier && l.Contains('='))
                        saved[l[..l.IndexOf('=')].Trim()] = l[(l.IndexOf('=') + 1)..].Trim().Trim('"');
                }
            var category = new MelonPreferences_Category(identifier, saved);
            categories.Add(category);
            return category;
        }

        internal static void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, categories.SelectMany(c =>
                c.entries.Select(e => e.Identifier + " = " + e.Text).Prepend("[" + c.Identifier + "]")));
        }
    }

    public class MelonPreferences_Category(string identifier, Dictionary<string, string> saved) {
        public string Identifier { get; } = identifier;
        internal readonly List<MelonPreferences_Entry> entries = new();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value) {
            T value = default_value;
            if (saved.TryGetValue(identifier, out string text))
                value = typeof(T).IsEnum ? (T) Enum.Parse(typeof(T), text) : (T) Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = value };
            entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry {
        public string Identifier { get; internal set; }
        internal abstract string Text { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry {
        public T Value { get; set; }

        internal override string Text => Value switch {
            bool b => b ? "true" : "false",
            Enum e => "\"" + e + "\"",
            _ => Convert.ToString(Value, CultureInfo.InvariantCulture),
        };
    }

    /// <summary>The loader's part: starts the mod of an assembly and runs the game's frames.</summary>
    public static class MelonHandler {
        static readonly List<MelonMod> mods = new();

        /// <summary>A new start of the game: what the last one registered is gone, then the mod that
        /// the assembly's MelonInfo names is created and initialised.</summary>
        public static MelonMod Start(Assembly assembly) {
            mods.Clear();
            MelonPreferences.categories.Clear();
            MelonCoroutines.Reset();
            Application.Reset();
            BoneLib.Hooking.Reset();
            Page.Root = new Page("Root", Color.white);
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod) Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new Harmony(info.Name);
            mod.HarmonyInstance.UnpatchAll(info.Name);
            mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>One frame, in Unity's order.</summary>
        public static void Frame() {
            Time.time += Time.deltaTime;
            // Exactly one fixed step runs per frame here, while Unity runs as many as the elapsed
            // time calls for, possibly none or several.
            mods.ForEach(m => m.OnFixedUpdate());
            foreach (MonoBehaviour b in Physics.behaviours.ToArray()) b.FixedUpdate();
            Physics.Simulate(Time.fixedDeltaTime);
            mods.ForEach(m => m.OnUpdate());
            MelonCoroutines.Step(false);
            mods.ForEach(m => m.OnLateUpdate());
            Application.BeforeRender();
            MelonCoroutines.Step(true);
        }
    }
}

namespace MelonLoader.Utils {
    public static class MelonEnvironment {
        public static string UserDataDirectory = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}

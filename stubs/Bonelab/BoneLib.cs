// Stand-in for BoneLib: the local player's rig parts, the level-loaded hook, and BoneMenu pages that
// keep their elements so that the host can change or press one, as a player does in the menu.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib {
    public static class Player {
        public static RigManager RigManager { get; internal set; }
        public static ControllerRig ControllerRig => RigManager?.controllerRig;
        public static PhysicsRig PhysicsRig => RigManager?.physicsRig;
        public static BaseController LeftController => ControllerRig?.leftController;
        public static BaseController RightController => ControllerRig?.rightController;
        public static Hand LeftHand => PhysicsRig?.leftHand;
        public static Hand RightHand => PhysicsRig?.rightHand;
        public static Transform Head => ControllerRig?.headset;
    }

    public struct LevelInfo {
        public string title;
    }

    public static class Hooking {
        public static event Action<LevelInfo> OnLevelLoaded;

        internal static void LevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        internal static void Reset() => OnLevelLoaded = null;
    }
}

namespace BoneLib.BoneMenu {
    /// <summary>
    /// One element class stands for every kind here, unlike BoneMenu, which has a separate element
    /// type for bools, floats, enums and functions.
    /// </summary>
    public class Element(string name, object value, Action<object> callback) {
        public string ElementName { get; } = name;
        public object Value { get; private set; } = value;

        /// <summary>Sets a bool, float or enum element, as the menu does.</summary>
        public void SetValue(object value) { Value = value; callback(value); }

        /// <summary>Presses a function element.</summary>
        public void Press() => callback(null);
    }

    public class Page(string name, Color color) {
        public static Page Root { get; internal set; } = new("Root", Color.white);

        public string Name { get; } = name;
        public Color Color { get; } = color;
        public readonly List<Page> Pages = new();
        public readonly List<Element> Elements = new();

        public Page CreatePage(string name, Color color) {
            var page = new Page(name, color);
            Pages.Add(page);
            return page;
        }

        Element Add(string name, object value, Action<object> callback) {
            var element = new Element(name, value, callback);
            Elements.Add(element);
            return element;
        }

        public Element CreateBool(string name, Color color, bool value, Action<bool> callback) =>
            Add(name, value, v => callback((bool) v));

        /// <summary>
        /// The increment, min and max are ignored, so SetValue takes any float unclamped;
        /// BoneMenu's float element steps by the increment and keeps within min and max.
        /// </summary>
        public Element CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(name, value, v => callback((float) v));

        public Element CreateEnum(string name, Color color, Enum value, Action<Enum> callback) =>
            Add(name, value, v => callback((Enum) v));

        public Element CreateFunction(string name, Color color, Action callback) =>
            Add(name, null, _ => callback());

        public Element Find(string name) => Elements.Find(e => e.ElementName == name);
    }
}

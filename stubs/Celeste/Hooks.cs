// Stand-in for the On./IL. hook namespaces (MMHOOK) and MonoMod.Cil. An On. hook added later wraps
// those added before it; an IL hook really patches the method, through a Harmony transpiler that
// runs the manipulators over the method's instructions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SreOpCode = System.Reflection.Emit.OpCode;

namespace On.Celeste {
    using P = global::Celeste.Player;

    public static class Player {
        public delegate void orig_Jump(P self, bool particles, bool playSfx);
        public delegate void hook_Jump(orig_Jump orig, P self, bool particles, bool playSfx);
        public delegate void orig_WallJump(P self, int dir);
        public delegate void hook_WallJump(orig_WallJump orig, P self, int dir);
        public delegate void orig_SuperJump(P self);
        public delegate void hook_SuperJump(orig_SuperJump orig, P self);
        public delegate void orig_SuperWallJump(P self, int dir);
        public delegate void hook_SuperWallJump(orig_SuperWallJump orig, P self, int dir);

        public static event hook_Jump Jump;
        public static event hook_WallJump WallJump;
        public static event hook_SuperJump SuperJump;
        public static event hook_SuperWallJump SuperWallJump;

        private static IEnumerable<T> Hooks<T>(T hooks) where T : Delegate =>
            hooks?.GetInvocationList().Cast<T>() ?? Enumerable.Empty<T>();

        internal static void CallJump(orig_Jump orig, P self, bool particles, bool playSfx) {
            foreach (var hook in Hooks(Jump)) { var inner = orig; orig = (s, a, b) => hook(inner, s, a, b); }
            orig(self, particles, playSfx);
        }

        internal static void CallWallJump(orig_WallJump orig, P self, int dir) {
            foreach (var hook in Hooks(WallJump)) { var inner = orig; orig = (s, d) => hook(inner, s, d); }
            orig(self, dir);
        }

        internal static void CallSuperJump(orig_SuperJump orig, P self) {
            foreach (var hook in Hooks(SuperJump)) { var inner = orig; orig = s => hook(inner, s); }
            orig(self);
        }

        internal static void CallSuperWallJump(orig_SuperWallJump orig, P self, int dir) {
            foreach (var hook in Hooks(SuperWallJump)) { var inner = orig; orig = (s, d) => hook(inner, s, d); }
            orig(self, dir);
        }
    }
}

namespace IL.Celeste {
    using MonoMod.Cil;

    public static class PlayerHair {
        private static ILContext.Manipulator afterUpdate;
        private static readonly Harmony harmony = new("IL.Celeste.PlayerHair");
        private static readonly MethodInfo target = typeof(global::Celeste.PlayerHair).GetMethod("AfterUpdate");

        public static event ILContext.Manipulator AfterUpdate {
            add { afterUpdate += value; Repatch(); }
            remove { afterUpdate -= value; Repatch(); }
        }

        private static void Repatch() {
            harmony.Unpatch(target, HarmonyPatchType.Transpiler, harmony.Id);
            if (afterUpdate != null)
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(PlayerHair).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var il = new ILContext(instructions.ToList());
            afterUpdate?.Invoke(il);
            return il.Instrs;
        }
    }
}

namespace MonoMod.Cil {
    public class ILContext(List<CodeInstruction> instrs) {
        public delegate void Manipulator(ILContext il);

        public readonly List<CodeInstruction> Instrs = instrs;
    }

    public class ILCursor(ILContext context) {
        private static readonly Dictionary<short, SreOpCode> opCodes = typeof(System.Reflection.Emit.OpCodes)
            .GetFields().Select(f => (SreOpCode) f.GetValue(null)).ToDictionary(o => o.Value);

        private int index;

        public bool TryGotoNext(params Func<CodeInstruction, bool>[] predicates) {
            for (int i = index; i + predicates.Length <= context.Instrs.Count; i++) {
                if (predicates.Select((match, j) => match(context.Instrs[i + j])).All(m => m)) {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode) {
            context.Instrs.Insert(index++, new CodeInstruction(opCodes[opcode.Value]));
            return this;
        }

        /// <summary>Emits a call to the delegate's static method.</summary>
        public void EmitDelegate<T>(T cb) where T : Delegate {
            // A delegate with a target, such as a capturing lambda or an instance method, becomes
            // a bare static call here, unlike MonoMod, which keeps the target and calls through
            // it.
            context.Instrs.Insert(index++, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, cb.Method));
        }
    }

    public static class ILPatternMatchingExt {
        public static bool MatchCallvirt<T>(this CodeInstruction instr, string name) =>
            instr.opcode == System.Reflection.Emit.OpCodes.Callvirt && instr.operand is MethodBase m
            && m.DeclaringType == typeof(T) && m.Name == name;
    }
}

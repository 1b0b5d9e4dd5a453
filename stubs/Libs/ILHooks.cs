// Stand-in for MonoMod's generated IL.* hook events. Each change re-patches the stand-in method with a Harmony
// transpiler that reads the method's body with Mono.Cecil from the assembly file, runs every current manipulator on an
// ILContext over it, and turns the edited body back into Harmony instructions (EmitDelegate markers become closures).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using SRE = System.Reflection.Emit;
using Code = Mono.Cecil.Cil.Code;
namespace IL.RoR2 {
public static partial class CharacterBody {
    public static event ILContext.Manipulator RecalculateStats { add => ILHookBridge.Add(typeof(global::RoR2.CharacterBody), "RecalculateStats", value); remove => ILHookBridge.Remove(typeof(global::RoR2.CharacterBody), "RecalculateStats", value); }
}
public static partial class HealthComponent {
    public static event ILContext.Manipulator TakeDamageProcess { add => ILHookBridge.Add(typeof(global::RoR2.HealthComponent), "TakeDamageProcess", value); remove => ILHookBridge.Remove(typeof(global::RoR2.HealthComponent), "TakeDamageProcess", value); }
}
public static partial class CharacterModel {
    public static event ILContext.Manipulator UpdateForCamera { add => ILHookBridge.Add(typeof(global::RoR2.CharacterModel), "UpdateForCamera", value); remove => ILHookBridge.Remove(typeof(global::RoR2.CharacterModel), "UpdateForCamera", value); }
    public static event ILContext.Manipulator UpdateOverlays { add => ILHookBridge.Add(typeof(global::RoR2.CharacterModel), "UpdateOverlays", value); remove => ILHookBridge.Remove(typeof(global::RoR2.CharacterModel), "UpdateOverlays", value); }
}
}
namespace MonoMod.Cil {
internal static class ILHookBridge {
    static readonly Harmony harmony = new("stubs.il-hooks");
    static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> hooks = new();
    [ThreadStatic] static Exception failure;
    static readonly Dictionary<string, SRE.OpCode> opcodes = typeof(SRE.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(f => (SRE.OpCode)f.GetValue(null)).ToDictionary(o => o.Name);
    static MethodBase Find(Type type, string name) => type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
        ?? throw new MissingMethodException(type.FullName, name);
    internal static void Add(Type type, string name, ILContext.Manipulator manipulator) => Add(Find(type, name), manipulator);
    internal static void Remove(Type type, string name, ILContext.Manipulator manipulator) => Remove(Find(type, name), manipulator);
    // A manipulator that throws is dropped again and its exception leaves the `+=`.
    internal static void Add(MethodBase method, ILContext.Manipulator manipulator) {
        if (!hooks.TryGetValue(method, out var list)) hooks[method] = list = new();
        list.Add(manipulator); failure = null;
        try { Repatch(method, list); }
        catch (Exception e) {
            var cause = failure ?? e; failure = null; list.Remove(manipulator);
            try { Repatch(method, list); } catch { }
            ExceptionDispatchInfo.Capture(cause).Throw();
        }
    }
    internal static void Remove(MethodBase method, ILContext.Manipulator manipulator) {
        if (hooks.TryGetValue(method, out var list) && list.Remove(manipulator)) Repatch(method, list);
    }
    static void Repatch(MethodBase method, List<ILContext.Manipulator> list) {
        if (Harmony.GetPatchInfo(method) != null) harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
        if (list.Count > 0) harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHookBridge).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
    }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original) {
        try {
            var list = hooks.First(h => h.Key.Module == original.Module && h.Key.MetadataToken == original.MetadataToken).Value;
            var module = ModuleDefinition.ReadModule(original.Module.Assembly.Location, new ReaderParameters { InMemory = true });
            var context = new ILContext((MethodDefinition)module.LookupToken(original.MetadataToken));
            foreach (var manipulator in list.ToArray()) manipulator(context);
            return Convert(context, original, generator);
        } catch (Exception e) { failure ??= e; throw; }
    }
    // Cecil -> Harmony: opcodes by name (short forms widened), members by metadata token in the loaded module, locals
    // re-declared on the generator, branch targets as labels, exception handlers as blocks.
    static List<CodeInstruction> Convert(ILContext context, MethodBase original, ILGenerator generator) {
        var body = context.Body; var module = original.Module;
        var typeArgs = original.DeclaringType.IsGenericType ? original.DeclaringType.GetGenericArguments() : null;
        var methodArgs = original.IsGenericMethod ? original.GetGenericArguments() : null;
        var nativeLocals = original.GetMethodBody().LocalVariables;
        // A manipulator can only reuse the method's own locals: adding a variable makes this throw
        // NotSupportedException, whereas MonoMod lets an ILContext add locals to the body.
        var locals = body.Variables.Select(v => v.Index < nativeLocals.Count ? generator.DeclareLocal(nativeLocals[v.Index].LocalType, v.IsPinned)
            : throw new NotSupportedException("IL hook: new locals are not supported")).ToArray();
        var labels = new Dictionary<Instruction, Label>();
        Label LabelOf(Instruction i) => labels.TryGetValue(i, out var l) ? l : labels[i] = generator.DefineLabel();
        var result = new List<CodeInstruction>(); var position = new Dictionary<Instruction, int>();
        foreach (var i in body.Instructions) {
            position[i] = result.Count;
            if (context.Delegates.TryGetValue(i, out var closure)) {
                result.Add((CodeInstruction)typeof(CodeInstruction).GetMethod(nameof(CodeInstruction.CallClosure)).MakeGenericMethod(closure.GetType()).Invoke(null, new object[] { closure }));
                continue;
            }
            var name = i.OpCode.Name; object operand = i.Operand;
            if (i.OpCode.OperandType is Mono.Cecil.Cil.OperandType.ShortInlineBrTarget or Mono.Cecil.Cil.OperandType.ShortInlineVar or Mono.Cecil.Cil.OperandType.ShortInlineArg) name = name[..^2];
            switch (i.OpCode.Code) {
                case Code.Ldloc_0 or Code.Ldloc_1 or Code.Ldloc_2 or Code.Ldloc_3: operand = body.Variables[i.OpCode.Code - Code.Ldloc_0]; name = "ldloc"; break;
                case Code.Stloc_0 or Code.Stloc_1 or Code.Stloc_2 or Code.Stloc_3: operand = body.Variables[i.OpCode.Code - Code.Stloc_0]; name = "stloc"; break;
                case Code.Ldc_I4_S: operand = (int)(sbyte)operand; name = "ldc.i4"; break;
            }
            // A calli operand throws NotSupportedException here, while MonoMod's IL hooks accept
            // calli.
            operand = operand switch {
                Instruction target => LabelOf(target), Instruction[] targets => targets.Select(LabelOf).ToArray(),
                VariableDefinition v => locals[v.Index], ParameterDefinition p => (short)p.Sequence,
                MemberReference m => module.ResolveMember(m.MetadataToken.ToInt32(), typeArgs, methodArgs),
                CallSite => throw new NotSupportedException("IL hook: calli is not supported"), _ => operand };
            result.Add(new CodeInstruction(opcodes[name], operand));
        }
        foreach (var (i, label) in labels) result[position[i]].labels.Add(label);
        // Handlers sharing a try region form one block; the outer of nested blocks opening together opens first.
        foreach (var g in body.ExceptionHandlers.GroupBy(h => (h.TryStart, h.TryEnd))) {
            result[position[g.Key.TryStart]].blocks.Insert(0, new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock));
            foreach (var h in g) {
                if (h.HandlerType == ExceptionHandlerType.Filter) result[position[h.FilterStart]].blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginExceptFilterBlock));
                result[position[h.HandlerStart]].blocks.Add(h.HandlerType switch {
                    ExceptionHandlerType.Catch => new ExceptionBlock(ExceptionBlockType.BeginCatchBlock, (Type)module.ResolveMember(h.CatchType.MetadataToken.ToInt32(), typeArgs, methodArgs)),
                    ExceptionHandlerType.Finally => new ExceptionBlock(ExceptionBlockType.BeginFinallyBlock),
                    ExceptionHandlerType.Fault => new ExceptionBlock(ExceptionBlockType.BeginFaultBlock), _ => new ExceptionBlock(ExceptionBlockType.BeginCatchBlock) });
            }
            var end = g.Last().HandlerEnd; result[end == null ? result.Count - 1 : position[end] - 1].blocks.Add(new ExceptionBlock(ExceptionBlockType.EndExceptionBlock));
        }
        return result;
    }
}
}

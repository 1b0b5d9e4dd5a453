// Stand-in for MonoMod's IL editing (MonoMod.Cil): a context and cursor over a Mono.Cecil method body, and the
// instruction matchers src uses. IL hooks (ILHooks.cs) run manipulators on these and hand the result to Harmony.
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
namespace MonoMod.Cil {
public enum MoveType { Before, AfterLabel, After }
public partial class ILContext {
    public delegate void Manipulator(ILContext il);
    public MethodDefinition Method { get; }
    public MethodBody Body => Method.Body;
    // Each EmitDelegate leaves a marker call here; the IL hook bridge turns the marker into a call of the closure.
    internal readonly Dictionary<Instruction, Delegate> Delegates = new();
    public ILContext(MethodDefinition method) { Method = method; }
}
public partial class ILCursor {
    public ILContext Context { get; }
    int index; bool afterLabel, skipNext; // skipNext: the last match is Next, so the next search starts past it
    public ILCursor(ILContext context) { Context = context; }
    Mono.Collections.Generic.Collection<Instruction> Instrs => Context.Body.Instructions;
    public Instruction Next => index < Instrs.Count ? Instrs[index] : null;
    public ILCursor Goto(int i, MoveType moveType = MoveType.Before) {
        if (i < 0) i += Instrs.Count;
        if (i < 0 || i > Instrs.Count) throw new ArgumentOutOfRangeException(nameof(i));
        index = moveType == MoveType.After ? Math.Min(i + 1, Instrs.Count) : i; afterLabel = moveType == MoveType.AfterLabel; skipNext = false; return this;
    }
    public ILCursor Goto(Instruction instr, MoveType moveType = MoveType.Before) {
        int i = Instrs.IndexOf(instr); if (i < 0) throw new ArgumentException("Instruction is not in this method."); return Goto(i, moveType);
    }
    public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);
    public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
        for (int i = index + (skipNext ? 1 : 0); i + predicates.Length <= Instrs.Count; i++) {
            bool ok = true; for (int k = 0; k < predicates.Length && ok; k++) ok = predicates[k](Instrs[i + k]);
            if (!ok) continue;
            Goto(moveType == MoveType.After ? i + predicates.Length - 1 : i, moveType); skipNext = moveType != MoveType.After; return true;
        }
        return false;
    }
    // Inserts before Next. After a MoveType.AfterLabel move, jumps that targeted Next now land on the inserted code.
    ILCursor Insert(Instruction instr) {
        var next = Next; Instrs.Insert(index, instr); index++;
        if (afterLabel && next != null) {
            foreach (var i in Instrs) {
                if (i.Operand == next) i.Operand = instr;
                else if (i.Operand is Instruction[] targets) for (int k = 0; k < targets.Length; k++) if (targets[k] == next) targets[k] = instr;
            }
            foreach (var h in Context.Body.ExceptionHandlers) {
                if (h.TryStart == next) h.TryStart = instr; if (h.HandlerStart == next) h.HandlerStart = instr; if (h.FilterStart == next) h.FilterStart = instr;
            }
        }
        return this;
    }
    public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));
    public ILCursor Emit(OpCode opcode, object operand) { var i = Instruction.Create(OpCodes.Nop); i.OpCode = opcode; i.Operand = operand; return Insert(i); }
    // The marker calls T.Invoke, which has the delegate's stack effect minus the delegate itself.
    public ILCursor EmitDelegate<T>(T cb) where T : Delegate {
        var invoke = new MethodReference("Invoke", Context.Method.Module.TypeSystem.Void, Context.Method.Module.ImportReference(typeof(T))) { HasThis = true };
        var marker = Instruction.Create(OpCodes.Call, invoke); Context.Delegates[marker] = cb; return Insert(marker);
    }
}
public static partial class ILPatternMatchingExt {
    static bool Is<T>(TypeReference type) => type.FullName == typeof(T).FullName.Replace('+', '/');
    public static bool MatchLdfld<T>(this Instruction instr, string name) =>
        instr.OpCode.Code == Code.Ldfld && instr.Operand is FieldReference f && f.Name == name && Is<T>(f.DeclaringType);
    public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
        (instr.OpCode.Code == Code.Call || instr.OpCode.Code == Code.Callvirt) && instr.Operand is MethodReference m && m.Name == name && Is<T>(m.DeclaringType);
    // The value is the argument slot, `this` being 0 on instance methods.
    public static bool MatchLdarg(this Instruction instr, int value) => instr.OpCode.Code switch {
        Code.Ldarg_0 => value == 0, Code.Ldarg_1 => value == 1, Code.Ldarg_2 => value == 2, Code.Ldarg_3 => value == 3,
        Code.Ldarg or Code.Ldarg_S => instr.Operand is ParameterDefinition p && p.Sequence == value, _ => false };
}
}

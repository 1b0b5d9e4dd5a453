/*
 * Finds, in CharacterModel.UpdateForCamera, the sequence that loads this.fade followed by
 * fadeEpsilon. Just before it, the code inserts a step that passes the fade, the model and the
 * method's first argument to a supplied delegate and stores the result back into fade. If the
 * sequence is not found, it throws instead of leaving the hook inert.
 */
using MonoMod.Cil;
using RoR2;

namespace IvoryBastion;

/// <summary>Passes the model's fade through a delegate just before the native per-camera fade read.</summary>
internal static class BastionCameraHook
{
    internal static void Apply(ILContext context, System.Action<ILCursor> emitFade)
    {
        var cursor = new ILCursor(context);
        if (!cursor.TryGotoNext(MoveType.AfterLabel,
            instruction => instruction.MatchLdarg(0),
            instruction => Field(instruction, Mono.Cecil.Cil.Code.Ldfld, "fade"),
            instruction => Field(instruction, Mono.Cecil.Cil.Code.Ldsfld, "fadeEpsilon")))
            throw new System.InvalidOperationException("Ivory Bastion: final per-camera native fade read was not found.");

        // Next is the matched ldarg.0, so Next.Next is the ldfld whose operand is the fade field.
        var fadeField = (Mono.Cecil.FieldReference)cursor.Next.Next.Operand;
        // The stack is built as this (for stfld), this.fade, this, then argument 1. The delegate
        // consumes the last three and leaves a float that stfld writes into fade. AfterLabel lets
        // branches that target the matched read run the inserted code too.
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldfld, fadeField);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_1);
        emitFade(cursor);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Stfld, fadeField);
    }

    private static bool Field(Mono.Cecil.Cil.Instruction instruction, Mono.Cecil.Cil.Code code, string name) =>
        instruction.OpCode.Code == code && instruction.Operand is Mono.Cecil.FieldReference field &&
        field.DeclaringType.FullName == "RoR2.CharacterModel" && field.Name == name;
}

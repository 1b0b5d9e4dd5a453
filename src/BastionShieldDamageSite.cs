/*
 * Locates, in a method's IL read through Mono.Cecil, the float local holding damage after barrier
 * writes. It finds the first HealthComponent set_Networkshield call, the set_Networkbarrier calls
 * before it, and the local loaded just before the first barrier write's subtraction. Each layout
 * check throws, so an unexpected method body stops patching instead of hooking the wrong spot.
 */
namespace IvoryBastion;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

internal static class BastionShieldDamageSite
{
    // Returns the load of the damage local that follows the second
    // Networkbarrier write before the shield write. Hook immediately after this load.
    internal static void Locate(MethodDefinition method, out Instruction load, out VariableDefinition damage)
    {
        var shieldWrite = method.Body.Instructions.FirstOrDefault(i =>
            i.Operand is MethodReference m && m.DeclaringType.FullName == "RoR2.HealthComponent" &&
            m.Name == "set_Networkshield");
        var writes = method.Body.Instructions.TakeWhile(i => i != shieldWrite)
            .Where(i => i.Operand is MethodReference m && m.DeclaringType.FullName == "RoR2.HealthComponent" &&
                m.Name == "set_Networkbarrier").ToArray();
        // Exactly two barrier writes must precede the shield write, and the first must come
        // straight after a sub.
        if (writes.Length != 2 || writes[0].Previous?.OpCode != OpCodes.Sub) throw new System.InvalidOperationException("Ivory Bastion: native barrier damage layout changed.");
        int minuend = Local(writes[0].Previous.Previous);
        load = writes[1].Next;
        // The instruction right after the second barrier write must load the same local, and that
        // local must be a float.
        if (minuend < 0 || load == null || Local(load) != minuend ||
            minuend >= method.Body.Variables.Count ||
            method.Body.Variables[minuend].VariableType.FullName != "System.Single")
            throw new System.InvalidOperationException("Ivory Bastion: post-barrier Seraph Shield damage site was not found.");
        damage = method.Body.Variables[minuend];
    }

    /// <summary>
    /// Maps each ldloc form to its local index: short forms encode it in the opcode, long forms
    /// carry a VariableDefinition. Null or any other instruction gives −1.
    /// </summary>
    static int Local(Instruction i) => i?.OpCode.Code switch
    {
        Code.Ldloc_0 => 0,
        Code.Ldloc_1 => 1,
        Code.Ldloc_2 => 2,
        Code.Ldloc_3 => 3,
        Code.Ldloc or Code.Ldloc_S => i.Operand is VariableDefinition v ? v.Index : -1,
        _ => -1
    };
}

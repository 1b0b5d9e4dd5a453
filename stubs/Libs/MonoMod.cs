// Stand-in for MonoMod (MonoMod.Cil cursors and the On.* / IL.* hook events). IL hooks hand on to Harmony and Mono.Cecil.
using System;
using Mono.Cecil.Cil;
namespace MonoMod.Cil {
public enum MoveType { Before, AfterLabel, After }
public partial class ILContext { public delegate void Manipulator(ILContext il); }
public partial class ILCursor { }
public static partial class ILPatternMatchingExt { }
}
namespace IL.RoR2 {
public static partial class CharacterBody { }
public static partial class HealthComponent { }
public static partial class CharacterModel { }
}

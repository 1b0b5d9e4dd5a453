// Borrowed members of other stand-ins (game world) that the library stand-ins need before their owners publish them.
// borrowed: owner will take over
using System.Collections.Generic;
namespace RoR2 {
public partial class Language { internal static readonly Dictionary<string, string> tokens = new(); internal static void SetToken(string token, string text) => tokens[token] = text; }
}

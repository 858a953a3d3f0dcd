/*
 * Records forming the parsed REXX statement tree, which the translator walks to emit C.
 */
using System.Collections.Generic;

namespace RexxCore;

internal abstract record RexxStatement;

/// <remarks>Part fields: (text, literal?, variable?, numeric?). Exactly one boolean is true per part.</remarks>
internal sealed record RexxSay(
    IReadOnlyList<(string Text, bool Literal, bool Variable, bool Numeric)> Parts
) : RexxStatement;

/// <summary>
/// Value holds C-quoted text when IsString, an upper-cased variable name when IsVariable, and a C
/// numeric expression otherwise.
/// </summary>
internal sealed record RexxAssign(
    string Name,
    string Value,
    bool IsString,
    bool IsVariable
) : RexxStatement;

internal sealed record RexxIf(
    string Condition,
    IReadOnlyList<RexxStatement> Yes,
    IReadOnlyList<RexxStatement> No
) : RexxStatement;

internal sealed record RexxWhile(
    string Condition,
    IReadOnlyList<RexxStatement> Body
) : RexxStatement;

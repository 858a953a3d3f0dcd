/*
 * Counted-loop node whose start, end and step hold C numeric expressions.
 */
using System.Collections.Generic;

namespace RexxCore;

internal sealed record RexxDo(
    string? Name,
    string Start,
    string Finish,
    string Step,
    string? Condition,
    IReadOnlyList<RexxStatement> Body
) : RexxStatement;

using System.Collections.Generic;

namespace RexxCore;

/* Primitive REXX DO is support for explicit compound statements. */
internal sealed record RexxRawBlock(
    IReadOnlyList<RexxStatement> Body
) : RexxStatement;

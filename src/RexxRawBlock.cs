using System.Collections.Generic;

namespace RexxCore;

/* A bare REXX DO … END: its statements form one compound statement. */
internal sealed record RexxRawBlock(
    IReadOnlyList<RexxStatement> Body
) : RexxStatement;

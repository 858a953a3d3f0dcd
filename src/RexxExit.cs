/*
 * Statement that returns from main, with an optional numeric exit value.
 */
namespace RexxCore;

internal sealed record RexxExit(string? Value) : RexxStatement;

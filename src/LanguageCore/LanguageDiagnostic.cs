namespace LanguageCore;

/// <summary>
/// A fault in a source file: Line and Column are one-based.
/// </summary>
internal sealed record LanguageDiagnostic(string Message, int Line, int Column, string Severity);

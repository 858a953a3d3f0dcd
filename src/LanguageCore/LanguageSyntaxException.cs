/*
 * Exception carrying a LanguageDiagnostic, whose message becomes the exception message.
 */
using System;

namespace LanguageCore;

internal sealed class LanguageSyntaxException(LanguageDiagnostic diagnostic) : Exception(diagnostic.Message)
{
    public LanguageDiagnostic Diagnostic { get; } = diagnostic;
}

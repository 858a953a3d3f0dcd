/*
 * Checks that RexxTranslator reports each syntax fault as a LanguageSyntaxException whose
 * diagnostic carries the expected line and message.
 */
using LanguageCore;
using Xunit;

namespace RexxCore.Tests;

public class RexxTranslatorTests
{
    [Fact]
    public void ReportsASyntaxErrorWithItsLine()
    {
        var source = "/* a comment\n   over two lines */\nSAY 'hi'\nPARSE ARG x\n";

        var e = Assert.Throws<LanguageSyntaxException>(() => new RexxTranslator(source).Translate());

        Assert.Equal(new LanguageDiagnostic("Unsupported Rexx statement 'PARSE ARG x'.", 4, 1, "Error"), e.Diagnostic);
        Assert.Equal(e.Diagnostic.Message, e.Message);
    }

    /// <summary>
    /// Each fault follows a valid first line so that line counting is tested. A missing END, an
    /// ELSE without a statement and an open comment are expected at the last source line, not where
    /// the construct began.
    /// </summary>
    [Theory]
    [InlineData("SAY 1\nEND", 2, "END has no matching DO block.")]
    [InlineData("DO\nSAY 1", 2, "DO block is missing END.")]
    [InlineData("SAY 1\nDO i = 1 UNTIL 3\nEND", 2, "Expected DO variable = start TO end [BY step].")]
    [InlineData("IF 1 THEN SAY 1\nELSE\nSAY 2", 3, "ELSE must be followed by a statement or DO block.")]
    [InlineData("IF 1 THEN SAY 1\nELSE PARSE x", 2, "Unsupported Rexx statement 'PARSE x'.")]
    [InlineData("SAY 1\nSAY 'abc\nSAY 2", 2, "Rexx string literals cannot span lines.")]
    [InlineData("SAY 1\nSAY \"abc", 2, "Unterminated Rexx string literal.")]
    [InlineData("SAY 1\n/* open\nSAY 2", 3, "Unterminated Rexx comment.")]
    [InlineData("SAY 1\nSAY x+1", 2, "Unsupported SAY item 'x+1'.")]
    [InlineData("SAY 1\nx = 1 & 2", 2, "Unsupported numeric expression near '& 2'.")]
    public void ReportsEachErrorAtItsLine(string source, int line, string message)
    {
        var e = Assert.Throws<LanguageSyntaxException>(() => new RexxTranslator(source).Translate());

        Assert.Equal((line, message), (e.Diagnostic.Line, e.Diagnostic.Message));
    }
}

/*
 * Turns REXX source text into one C program. Comments are stripped first, ParseBlock walks the
 * lines into a tree of RexxStatement records, and Emit writes that tree as the body of main.
 * Parsing and emission share the line cursor _line and the set _variables. Every name seen while
 * parsing lands in that set, so Translate must finish parsing before it writes the declarations.
 * Numeric text is rewritten into C double arithmetic that reads variables through strtod, while
 * values are kept as text in 256-byte buffers written with snprintf, and any unsupported construct
 * stops translation by throwing through Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace RexxCore;

/* REXX is translated, not interpreted: a meaningful subset is parsed here and
 * emitted as C. Every REXX variable is represented as a text buffer. */
internal sealed class RexxTranslator
{
    /// <summary>
    /// Source lines after comment removal; because comment newlines are kept, index plus one is the
    /// original line number.
    /// </summary>
    private readonly string[] _lines;
    /// <summary>
    /// Zero-based cursor shared by every nested ParseBlock call; each parser moves it past what it
    /// consumed before returning.
    /// </summary>
    private int _line;
    /// <summary>
    /// Upper-cased names of every variable referenced anywhere, including loop indexes and names
    /// that are only read; each gets a C buffer in main.
    /// </summary>
    private readonly HashSet<string> _variables = new(StringComparer.Ordinal);

    public RexxTranslator(string source) => _lines = RemoveComments(source)
        .Replace("\r\n", "\n", StringComparison.Ordinal)
        .Replace('\r', '\n')
        .Split('\n');

    public string Translate()
    {
        // Parsing must come first, since it fills _variables, which the declarations below read.
        var body = ParseBlock(expectEnd: false);
        var c = new StringBuilder();
        c.AppendLine("#include <stdio.h>");
        c.AppendLine("#include <stdlib.h>");
        c.AppendLine("#include <string.h>");
        c.AppendLine();
        c.AppendLine("int main(void)");
        c.AppendLine("{");
        // Each buffer starts out holding its own name, matching REXX's rule that an unset symbol
        // evaluates to its upper-case name, so a never-assigned COUNT prints COUNT. Names are
        // sorted ordinally so the declarations always come out in the same order.
        foreach (var name in _variables.Order(StringComparer.Ordinal))
            c.Append("    char rx_var_").Append(name).Append("[256] = ").Append(CQuote(name)).AppendLine(";");

        // Top-level statements are indented one level inside main.
        Emit(c, body, 1);
        // When the last top-level statement is EXIT, it already emits a return, so return 0 is
        // skipped; an EXIT nested in a block still gets one after it.
        if (body.LastOrDefault() is not RexxExit) c.AppendLine("    return 0;");
        c.AppendLine("}");
        return c.ToString();
    }

    /// <summary>
    /// Collects statements until it meets END (when expectEnd is set), a line starting with a
    /// terminator, or the end of input. DO, DO WHILE, DO var = and IF ... THEN DO recurse with
    /// expectEnd true, and the END they reach is consumed inside that call.
    /// </summary>
    private IReadOnlyList<RexxStatement> ParseBlock(bool expectEnd, params string[] terminators)
    {
        var statements = new List<RexxStatement>();
        while (_line < _lines.Length)
        {
            var text = _lines[_line].Trim();
            // Blank lines are skipped, including lines that held only a comment.
            if (text.Length == 0) { _line++; continue; }
            if (text.Equals("END", StringComparison.OrdinalIgnoreCase))
            {
                // An END at top level has no block to close.
                if (!expectEnd) Fail("END has no matching DO block.", _line + 1);
                _line++;
                return statements;
            }
            // A terminator line is left unconsumed so the caller can read it.
            if (terminators.Any(term => text.StartsWith(term, StringComparison.OrdinalIgnoreCase))) return statements;

            // One-based number of the statement's first line, used in every error raised for it.
            var lineNumber = _line + 1;
            // Only the counted form DO name = is chosen here. The full shape is checked by the
            // next match, so a malformed DO i = 1 fails instead of falling through.
            if (Regex.IsMatch(text, @"^DO\s+[A-Za-z_][A-Za-z0-9_]*\s*=", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            {
                // Lazy start and end stop at the first TO and BY, so DO i = 1 TO n BY 2 gives
                // start 1, end n and step 2.
                var m = Regex.Match(text, @"^DO\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?<start>.+?)\s+TO\s+(?<end>.+?)(?:\s+BY\s+(?<step>.+))?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                if (!m.Success) Fail("Expected DO variable = start TO end [BY step].", lineNumber);

                var variableName = Normalize(m.Groups["name"].Value);
                _variables.Add(variableName);
                var start = NumericExpression(m.Groups["start"].Value, lineNumber);
                var end = NumericExpression(m.Groups["end"].Value, lineNumber);
                // Without BY the step is 1.0, so DO i = 1 TO 3 runs with i equal to 1, 2 and 3.
                var step = m.Groups["step"].Success ? NumericExpression(m.Groups["step"].Value, lineNumber) : "1.0";
                _line++;
                var body = ParseBlock(true);
                statements.Add(new RexxDo(variableName, start, end, step, null, body));
                continue;
            }

            if (Regex.IsMatch(text, @"^DO\s+WHILE\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            {
                // Skips the five letters of WHILE, so DO WHILE n > 0 yields the condition n > 0.
                var condition = text[(text.IndexOf("WHILE", StringComparison.OrdinalIgnoreCase) + 5)..].Trim();
                condition = NumericExpression(condition, lineNumber);
                _line++;
                var body = ParseBlock(true);
                statements.Add(new RexxWhile(condition, body));
                continue;
            }

            // A bare DO groups statements without looping; its body is emitted inline.
            if (text.Equals("DO", StringComparison.OrdinalIgnoreCase))
            {
                _line++;
                statements.Add(new RexxRawBlock(ParseBlock(true)));
                continue;
            }

            // THEN must be on the same line as IF. The text after THEN is either one simple
            // statement or DO, which opens a block on the following lines.
            var ifThen = Regex.Match(text, @"^IF\s+(?<condition>.+?)\s+THEN\s+(?<body>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (ifThen.Success)
            {
                var cond = NumericExpression(ifThen.Groups["condition"].Value, lineNumber);
                var thenText = ifThen.Groups["body"].Value.Trim();
                _line++;
                // A single statement after THEN can only be SAY, EXIT or an assignment, since
                // ParseSimple accepts nothing else.
                IReadOnlyList<RexxStatement> yes = thenText.Equals("DO", StringComparison.OrdinalIgnoreCase)
                    ? ParseBlock(true)
                    : [ParseSimple(thenText, lineNumber)];

                IReadOnlyList<RexxStatement> no = Array.Empty<RexxStatement>();
                // ELSE is looked for only on the line right after the THEN statement or its
                // block's END. Any other line, even a blank one, ends the IF, and a later ELSE
                // then fails as an unsupported statement.
                if (_line < _lines.Length)
                {
                    var elseText = _lines[_line].Trim();
                    var elseM = Regex.Match(elseText, @"^ELSE(?:\s+(?<body>.*))?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    if (elseM.Success)
                    {
                        var body = elseM.Groups["body"].Value.Trim();
                        _line++;
                        // Three shapes are accepted: ELSE DO, ELSE followed by a statement, or a
                        // lone ELSE whose next line is DO. _line has already moved past ELSE, so
                        // it equals the ELSE line's one-based number.
                        if (body.Equals("DO", StringComparison.OrdinalIgnoreCase)) no = ParseBlock(true);
                        else if (body.Length > 0) no = [ParseSimple(body, _line)];
                        else if (_line < _lines.Length && _lines[_line].Trim().Equals("DO", StringComparison.OrdinalIgnoreCase))
                        {
                            _line++;
                            no = ParseBlock(true);
                        }
                        else Fail("ELSE must be followed by a statement or DO block.", _line + 1);
                    }
                }
                statements.Add(new RexxIf(cond, yes, no));
                continue;
            }

            // Any other line is one simple statement occupying exactly one line.
            statements.Add(ParseSimple(text, lineNumber));
            _line++;
        }

        // Input ran out inside a DO block; the error points at the last line.
        if (expectEnd) Fail("DO block is missing END.", _lines.Length);
        return statements;
    }

    /// <summary>
    /// SAY and EXIT must be whole words, so SAYX = 1 or EXITCODE = 1 fall through to assignment.
    /// For an assignment, a quoted value is stored as text, a lone name copies that variable's
    /// text, and anything else is evaluated as a number.
    /// </summary>
    private RexxStatement ParseSimple(string text, int line)
    {
        if (text.StartsWith("SAY", StringComparison.OrdinalIgnoreCase)
            && (text.Length == 3 || char.IsWhiteSpace(text[3])))
        {
            var body = text.Length == 3 ? string.Empty : text[3..].Trim();
            var parts = ParseSayParts(body, line);
            return new RexxSay(parts);
        }

        if (text.StartsWith("EXIT", StringComparison.OrdinalIgnoreCase)
            && (text.Length == 4 || char.IsWhiteSpace(text[4])))
        {
            var value = text.Length == 4 ? string.Empty : text[4..].Trim();
            // A bare EXIT has a null value and returns 0; otherwise the value must be numeric.
            return new RexxExit(value.Length == 0 ? null : NumericExpression(value, line));
        }

        var assign = Regex.Match(text, @"^(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?<value>.+)$", RegexOptions.CultureInvariant);
        if (assign.Success)
        {
            var name = Normalize(assign.Groups["name"].Value);
            var value = assign.Groups["value"].Value.Trim();
            _variables.Add(name);
            // The literal is unquoted and then re-quoted for C, so 'it''s' becomes "it's".
            if (IsQuoted(value)) return new RexxAssign(name, CQuote(Unquote(value)), true, false);
            if (Regex.IsMatch(value, @"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant))
            {
                var copySource = Normalize(value);
                // The source name is registered too, so copying a never-set variable copies its
                // own name.
                _variables.Add(copySource);
                return new RexxAssign(name, copySource, false, true);
            }
            return new RexxAssign(name, NumericExpression(value, line), false, false);
        }

        // Fail always throws, so the throw below is never reached.
        Fail($"Unsupported Rexx statement '{text}'.", line);
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Splits a SAY line into quoted literals, variable names and unsigned numbers separated by
    /// whitespace. A literal may touch the next item, so 'a'x gives two parts.
    /// </summary>
    private IReadOnlyList<(string Text, bool Literal, bool Variable, bool Numeric)> ParseSayParts(string text, int line)
    {
        var parts = new List<(string Text, bool Literal, bool Variable, bool Numeric)>();
        var index = 0;
        while (index < text.Length)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            if (index == text.Length) break;
            if (text[index] is '"' or '\'')
            {
                var quote = text[index];
                var start = index++;
                while (index < text.Length)
                {
                    if (text[index] != quote) { index++; continue; }
                    // A doubled quote inside the literal is an escaped quote and does not end it.
                    if (index + 1 < text.Length && text[index + 1] == quote) { index += 2; continue; }
                    index++;
                    break;
                }
                var literal = text[start..index];
                // Running out of text without a closing quote leaves a last character that is not
                // the quote, e.g. 'abc ends in c; a lone quote has length 1.
                if (literal.Length < 2 || literal[^1] != quote) Fail("Unterminated Rexx string literal.", line);
                parts.Add((CQuote(Unquote(literal)), true, false, false));
            }
            else
            {
                var start = index;
                while (index < text.Length && !char.IsWhiteSpace(text[index])) index++;
                var item = text[start..index];
                // Each unquoted item must be a plain name or an unsigned number with an optional
                // exponent; -1 or x+1 fails because SAY evaluates no expressions.
                if (Regex.IsMatch(item, @"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant))
                {
                    var name = Normalize(item);
                    _variables.Add(name);
                    parts.Add((name, false, true, false));
                }
                else if (Regex.IsMatch(item, @"^(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?$", RegexOptions.CultureInvariant))
                {
                    parts.Add((item, false, false, true));
                }
                else Fail($"Unsupported SAY item '{item}'.", line);
            }
        }
        return parts;
    }

    /// <summary>
    /// Rewrites a REXX numeric expression, token by token, into a C double expression, and fails on
    /// any unknown character. Names become strtod reads of their buffers, = and == become ==, \=
    /// and &lt;&gt; become !=, and other operators pass through. For example, n = 10 / 4 gives
    /// strtod(rx_var_N, NULL) == 10.0 / 4.0; a buffer with non-numeric text, such as an unset name,
    /// reads as 0.
    /// </summary>
    private string NumericExpression(string expression, int line)
    {
        var tokens = new List<string>();
        var index = 0;
        while (index < expression.Length)
        {
            if (char.IsWhiteSpace(expression[index])) { index++; continue; }
            // Alternatives are tried in order at the current position, with two-character
            // operators listed before single ones so that <= is not split into < and =.
            var m = Regex.Match(expression[index..], @"^(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?|^[A-Za-z_][A-Za-z0-9_]*|^(?:<=|>=|<>|\\=|==|[()+*/<>=-])");
            if (!m.Success) Fail($"Unsupported numeric expression near '{expression[index..]}'.", line);
            var token = m.Value;
            index += token.Length;
            if (Regex.IsMatch(token, @"^[A-Za-z_]", RegexOptions.CultureInvariant))
            {
                var name = Normalize(token);
                _variables.Add(name);
                tokens.Add($"strtod(rx_var_{name}, NULL)");
            }
            else if (token == "=" || token == "==") tokens.Add("==");
            else if (token == "\\=" || token == "<>") tokens.Add("!=");
            // A whole number is written as a C double, so / divides exactly as in REXX.
            else tokens.Add(token.All(char.IsDigit) ? token + ".0" : token);
        }
        // Blank input yields no tokens and fails.
        if (tokens.Count == 0) Fail("Expected a numeric expression.", line);
        // Tokens are joined with single spaces, so the output does not depend on the source
        // spacing.
        var result = string.Join(" ", tokens);
        // The translated expression is checked against a whitelist before it reaches the generated C.
        if (!Regex.IsMatch(result, @"^[A-Za-z0-9_(),. +*/<>=!-]+$", RegexOptions.CultureInvariant))
            Fail("Invalid numeric expression.", line);
        return result;
    }

    /// <summary>
    /// Writes statements as C, indented four spaces per level, and recurses for nested bodies;
    /// counted loops add levels for their own braces.
    /// </summary>
    private void Emit(StringBuilder output, IReadOnlyList<RexxStatement> statements, int indent)
    {
        var pad = new string(' ', indent * 4);
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case RexxSay say:
                    var first = true;
                    foreach (var part in say.Parts)
                    {
                        // Parts are joined by one space and the line ends with a newline, so SAY
                        // 'n:' n prints n:, a space and N's text.
                        if (!first) output.Append(pad).AppendLine("fputc(' ', stdout);");
                        if (part.Literal) output.Append(pad).Append("fputs(").Append(part.Text).AppendLine(", stdout);");
                        else if (part.Variable) output.Append(pad).Append("fputs(rx_var_").Append(part.Text).AppendLine(", stdout);");
                        // A number is printed as written, as REXX does, and never read as C (010 is not octal).
                        else if (part.Numeric) output.Append(pad).Append("fputs(").Append(CQuote(part.Text.ToUpperInvariant())).AppendLine(", stdout);");
                        first = false;
                    }
                    output.Append(pad).AppendLine("fputc('\\n', stdout);");
                    break;
                // String and copy assignments go through %s, numeric ones through %.15g, so 10 / 4
                // stores 2.5 and 1 / 3 stores 0.333333333333333. snprintf with sizeof truncates
                // any value to 255 characters.
                case RexxAssign assign:
                    if (assign.IsString)
                        output.Append(pad).Append("(void)snprintf(rx_var_").Append(assign.Name).Append(", sizeof rx_var_").Append(assign.Name).Append(", \"%s\", ").Append(assign.Value).AppendLine(");");
                    else if (assign.IsVariable)
                        output.Append(pad).Append("(void)snprintf(rx_var_").Append(assign.Name).Append(", sizeof rx_var_").Append(assign.Name).Append(", \"%s\", rx_var_").Append(assign.Value).AppendLine(");");
                    else
                        output.Append(pad).Append("(void)snprintf(rx_var_").Append(assign.Name).Append(", sizeof rx_var_").Append(assign.Name).Append(", \"%.15g\", (double)(").Append(assign.Value).AppendLine("));");
                    break;
                case RexxIf ifElse:
                    // Conditions are already C from NumericExpression, so they are written
                    // unchanged; else braces appear only when the ELSE branch has statements.
                    output.Append(pad).Append("if (").Append(ifElse.Condition).AppendLine(")");
                    output.Append(pad).AppendLine("{");
                    Emit(output, ifElse.Yes, indent + 1);
                    output.Append(pad).AppendLine("}");
                    if (ifElse.No.Count > 0)
                    {
                        output.Append(pad).AppendLine("else");
                        output.Append(pad).AppendLine("{");
                        Emit(output, ifElse.No, indent + 1);
                        output.Append(pad).AppendLine("}");
                    }
                    break;
                case RexxWhile doWhile:
                    // The condition is tested before each pass, so a condition that is false at
                    // the start skips the body entirely.
                    output.Append(pad).Append("while (").Append(doWhile.Condition).AppendLine(")");
                    output.Append(pad).AppendLine("{");
                    Emit(output, doWhile.Body, indent + 1);
                    output.Append(pad).AppendLine("}");
                    break;
                case RexxDo loop when loop.Name is not null:
                    // Start, end and step are evaluated once, before the first pass, in a block of
                    // their own. The step's sign chooses the comparison, so a negative BY counts
                    // down to the end value. A step of 0 never ends the loop unless the body exits.
                    output.Append(pad).AppendLine("{");
                    output.Append(pad).Append("    double rx_index_").Append(loop.Name).Append(" = ").Append(loop.Start)
                        .Append(", rx_to_").Append(loop.Name).Append(" = ").Append(loop.Finish)
                        .Append(", rx_by_").Append(loop.Name).Append(" = ").Append(loop.Step).AppendLine(";");
                    output.Append(pad).Append("    for (; rx_by_").Append(loop.Name).Append(" >= 0 ? rx_index_").Append(loop.Name).Append(" <= rx_to_").Append(loop.Name).Append(" : rx_index_").Append(loop.Name).Append(" >= rx_to_").Append(loop.Name)
                        .Append("; rx_index_").Append(loop.Name).Append(" += rx_by_").Append(loop.Name).AppendLine(")");
                    output.Append(pad).AppendLine("    {");
                    // The loop index is copied into the REXX variable at the top of each pass, so
                    // the body sees the current value as text and assignments to it are
                    // overwritten next pass. After the loop it holds the value that ended it.
                    var copy = $"(void)snprintf(rx_var_{loop.Name}, sizeof rx_var_{loop.Name}, \"%.15g\", rx_index_{loop.Name});";
                    output.Append(pad).Append("        ").AppendLine(copy);
                    Emit(output, loop.Body, indent + 2);
                    output.Append(pad).AppendLine("    }");
                    output.Append(pad).Append("    ").AppendLine(copy);
                    output.Append(pad).AppendLine("}");
                    break;
                case RexxRawBlock block:
                    // A bare DO block opens no C scope and keeps the same indent.
                    Emit(output, block.Body, indent);
                    break;
                case RexxExit exit:
                    // The int cast truncates, so EXIT 3.7 returns 3, while a bare EXIT returns 0.
                    output.Append(pad).Append("return ").Append(exit.Value is null ? "0" : $"(int)({exit.Value})").AppendLine(";");
                    break;
            }
        }
    }

    private static string RemoveComments(string source)
    {
        var normalized = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var result = new StringBuilder();
        var inComment = false;
        // The quote character of the open string, or '\0' when outside one.
        var quote = '\0';
        // The one-based line being read, counted by newlines; it gives the line for comment errors
        // and for the start of a string.
        var currentLine = 1;
        var stringLine = 1;
        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];
            if (c == '\n')
            {
                // A newline inside a string fails at the line where the string began.
                if (quote != '\0') Fail("Rexx string literals cannot span lines.", stringLine);
                result.Append(c);
                currentLine++;
            }
            else if (inComment)
            {
                if (c == '*' && i + 1 < normalized.Length && normalized[i + 1] == '/')
                {
                    inComment = false;
                    i++;
                    result.Append(' ');
                }
            }
            else if (quote != '\0')
            {
                result.Append(c);
                if (c == quote)
                {
                    // A doubled quote is copied whole and keeps the string open.
                    if (i + 1 < normalized.Length && normalized[i + 1] == quote) result.Append(normalized[++i]);
                    else quote = '\0';
                }
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                stringLine = currentLine;
                result.Append(c);
            }
            else if (c == '/' && i + 1 < normalized.Length && normalized[i + 1] == '*')
            {
                inComment = true;
                i++;
                result.Append(' ');
            }
            else result.Append(c);
        }
        // End of input inside a comment or a string fails.
        if (inComment) Fail("Unterminated Rexx comment.", currentLine);
        if (quote != '\0') Fail("Unterminated Rexx string literal.", stringLine);
        return result.ToString();
    }

    /// <summary>
    /// True only when both ends hold the same quote kind, so 'abc" does not count as quoted.
    /// </summary>
    private static bool IsQuoted(string value) => value.Length >= 2
        && value[0] is '"' or '\''
        && value[^1] == value[0];

    /// <summary>
    /// Drops the outer quotes and collapses each doubled quote of the same kind to one.
    /// </summary>
    private static string Unquote(string value) => value[1..^1].Replace(new string(value[0], 2), value[0].ToString(), StringComparison.Ordinal);

    /* REXX names are caseless. */
    private static string Normalize(string name) => name.ToUpperInvariant();

    /// <summary>
    /// Backslash is escaped first, so the backslashes added for quotes and control characters are
    /// not doubled again.
    /// </summary>
    private static string CQuote(string text) => '"' + text
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("\"", "\\\"", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal)
        .Replace("\r", "\\r", StringComparison.Ordinal)
        .Replace("\t", "\\t", StringComparison.Ordinal) + '"';

    /// <summary>
    /// The column is always 1, and the error is reported at the given one-based line.
    /// </summary>
    private static void Fail(string message, int line) => throw new LanguageSyntaxException(
        new LanguageDiagnostic(message, line, 1, "Error"));
}

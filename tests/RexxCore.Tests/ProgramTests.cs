/*
 * Drives Program.Main in-process with console streams captured. One test translates a REXX program
 * in a temporary directory, compiles the emitted C with cc there, and runs the binary to compare
 * its exit code and output. The other test checks the diagnostic line and the exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RexxCore.Tests;

/* Runs Main as the command line does, with standard output and error captured. */
public class ProgramTests
{
    /// <summary>
    /// The expected output shows what this source exercises: the TO bound is read once, so
    /// reassigning top still prints 1 2 3 and leaves j at 4, and an unset name prints as UNSET.
    /// </summary>
    private const string EveryConstruct = """
        /* every construct
           the translator parses */
        SAY 'It''s "REXX"'
        SAY
        greeting = "Hello"
        copy = greeting
        SAY copy 042 unset
        n = (2 + 3) * 4 / 8 - 1
        big = n > 1
        SAY n big
        IF n = 1.5 THEN SAY 'one and a half'
        IF n > 2 THEN DO
          SAY 'big'
        END
        ELSE DO
          SAY 'small'
        END
        IF n < 0 THEN SAY 'negative'
        ELSE
        DO
          SAY 'not negative'
        END
        i = 0
        DO WHILE i < 3
          i = i + 1
        END
        SAY i
        top = 3
        DO j = 1 TO top
          SAY j
          top = 1
        END
        SAY j
        DO k = 6 TO 1 BY -2
          SAY k
        END
        DO
          SAY 'in a block'
        END
        EXIT n * 2
        """;

    [Fact]
    public void TranslatesIntoCThatRunsLikeTheRexxProgram()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "all.rexx"), EveryConstruct);

        var (code, c, _) = RunMain(Path.Combine(dir, "all.rexx"));
        Assert.Equal(0, code);
        File.WriteAllText(Path.Combine(dir, "all.c"), c);
        Assert.Equal((0, ""), Run(dir, "cc", "-o all all.c"));

        // Exit code 3 comes from EXIT n * 2, with n = (2 + 3) * 4 / 8 - 1 = 20 / 8 - 1 = 1.5.
        Assert.Equal((3, "It's \"REXX\"\n\nHello 042 UNSET\n1.5 1\none and a half\nsmall\nnot negative\n3\n1\n2\n3\n4\n6\n4\n2\nin a block\n"),
            Run(dir, Path.Combine(dir, "all"), ""));
    }

    [Fact]
    public void ReportsASyntaxErrorOnStandardError()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "SAY 1\nEND\n");

        Assert.Equal((1, "", $"{path}(2,1): Error: END has no matching DO block.\n"), RunMain(path));
        // With no arguments Main takes the usage path and returns exit code 2.
        Assert.Equal(2, RunMain().Code);
    }

    private static (int Code, string Out, string Error) RunMain(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        // NewLine is set to \n so WriteLine output matches the expected strings on any platform.
        var (capturedOutput, capturedError) = (new StringWriter { NewLine = "\n" }, new StringWriter { NewLine = "\n" });
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            return (Program.Main(args), capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            // Restoring in finally leaves the global console usable by later tests even if Main
            // throws.
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    private static (int Code, string Out) Run(string dir, string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        // Output is read to the end before WaitForExit so a full pipe cannot block the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}

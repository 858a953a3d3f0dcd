using System;
using System.IO;
using LanguageCore;

namespace RexxCore;

/* Translates the REXX file named by the one argument and writes the C program to standard output. */
internal static class Program
{
    internal static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: RexxCore FILE.rexx");
            return 2;
        }
        try
        {
            Console.Out.Write(new RexxTranslator(File.ReadAllText(args[0])).Translate());
            return 0;
        }
        catch (LanguageSyntaxException e)
        {
            var d = e.Diagnostic;
            Console.Error.WriteLine($"{args[0]}({d.Line},{d.Column}): {d.Severity}: {d.Message}");
            return 1;
        }
    }
}

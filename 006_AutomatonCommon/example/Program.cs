/*
 * Parses an automaton file and prints its current state, then runs each event given, either from
 * the arguments or from standard input. A Left result is printed as text and the run stays as it
 * was. A Right result becomes the current run and is printed. Parse or read failures exit 1, and
 * missing arguments exit 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quaneren.UI.State;

namespace Quaneren.UI.State.Example
{
    // Runs events through an automaton file: AutomatonExample FILE [EVENT ...]
    // With no events given, reads them from standard input, one a line.
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: AutomatonExample FILE [EVENT ...]");
                return 2;
            }

            // RunAutomaton traces each step to Console.Out in a Debug build: send that to standard error.
            var output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            // The output writer was opened on the real standard output first, so results still go
            // there while Console.Out is redirected.
            Console.SetOut(Console.Error);

            RunAutomaton<string, string> run;
            try
            {
                var parser = new PersistentAutomatonParser();
                using (var reader = File.OpenText(args[0]))
                    parser.Parse(reader);
                run = parser.Run;
                Print(output, run);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
            {
                Console.Error.WriteLine(args[0] + ": " + ex.Message);
                return 1;
            }

            foreach (var e in args.Length > 1 ? args.Skip(1) : Lines(Console.In))
            {
                var next = run.Run(e);
                // A Left result leaves run unchanged, so the next event is tried from the same
                // state.
                if (next.IsLeft)
                {
                    output.WriteLine(next.Left);
                    continue;
                }
                run = next.Right;
                Print(output, run);
            }
            return 0;
        }

        static void Print(TextWriter output, RunAutomaton<string, string> run)
        {
            var state = run.Current;
            output.WriteLine("{0} \"{1}\"  events: {2}", state.Value, state.Annotation,
                string.Join(", ", run.CurrentEvents.Select(p => p.Key).Distinct()));
        }

        static IEnumerable<string> Lines(TextReader reader)
        {
            string line;
            // Reads lazily until end of input, trimming each line and skipping blank ones.
            while ((line = reader.ReadLine()) != null)
                if (line.Trim().Length > 0)
                    yield return line.Trim();
        }
    }
}

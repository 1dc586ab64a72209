using System;
using System.Diagnostics;
using System.Linq;
using OfficeEmbeddingTools;

namespace EmbeddingExample
{
    /// <summary>
    /// Does the COM client's part: creates Embedding and maps the command line onto its calls.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            Embedding embedding = new Embedding();
            Trace.Listeners.Add(new ConsoleTraceListener());
            if (args.Length == 6 && args[0] == "embed")
            {
                embedding.EmbedFile(args[1], args[2], args[3], args[4], args[5]);
            }
            else if (args.Length >= 3 && args[0] == "remove")
            {
                embedding.RemoveUnusedFiles(args[1], args[2], args.Skip(3).ToList());
            }
            else if (args.Length == 2 && args[0] == "log")
            {
                embedding.LogEmbeddedFiles(args[1]);
            }
            else
            {
                Console.WriteLine("usage: EmbeddingExample.exe embed <document> <partPath> <name> <extension> <sourceFile>");
                Console.WriteLine("       EmbeddingExample.exe remove <document> <partPath> [<nameToKeep>...]");
                Console.WriteLine("       EmbeddingExample.exe log <document>");
                return 1;
            }
            return 0;
        }
    }
}

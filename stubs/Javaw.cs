// Stand-in for the Java 21 runtime's javaw.exe, which can't be had here. It answers `-version` as
// a Java 21 does, and for `-jar FILE` records what was started and from where in launched.log.
using System;
using System.IO;

namespace FenneVan.Stubs
{
    static class Javaw
    {
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "-version")
            {
                Console.Error.WriteLine("openjdk version \"21.0.5\" 2024-10-15 LTS");
                Console.Error.WriteLine("OpenJDK Runtime Environment (build 21.0.5+11-LTS)");
                return 0;
            }
            if (args.Length == 2 && args[0] == "-jar" && File.Exists(args[1]))
            {
                string workDir = Directory.GetCurrentDirectory();
                File.AppendAllText(Path.Combine(workDir, "launched.log"),
                    Path.GetFullPath(args[1]) + " " + workDir + Environment.NewLine);
                return 0;
            }
            return 1;
        }
    }
}

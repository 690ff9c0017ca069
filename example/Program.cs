// Starts the example host: dotnet run --project example -- [GAME_DIR], commands on stdin.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var host = new GameHost(args.Length > 0 ? args[0] : "./game", Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null) host.Execute(line);
            return 0;
        }
    }
}

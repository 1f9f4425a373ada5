using System;
using System.IO;

namespace Host
{
    /// <summary>
    /// dotnet run --project example/Host -- [--lang pt|en] [--seed N] [--data DIR] [--script FILE]
    /// Starts a session and runs one command a line from standard input or FILE.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string lang = "pt", data = null, script = null;
            int seed = 1;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--lang": lang = args[i + 1]; break;
                    case "--seed": seed = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--script": script = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("usage: Host [--lang pt|en] [--seed N] [--data DIR] [--script FILE]");
                        return 2;
                }
            }
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            bool echo = script != null || Console.IsInputRedirected;
            using var session = new Session(lang, seed, data);
            var commands = new Commands(session);
            string line;
            while (!commands.Quit && (line = input.ReadLine()) != null)
            {
                if (echo && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                Console.Write(commands.Execute(line));
            }
            if (!commands.Quit) Console.Write(commands.Execute("quit"));
            return 0;
        }
    }
}

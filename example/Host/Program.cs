using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace Host
{
    /// <summary>
    /// dotnet run --project example/Host -- [--lang pt|en] [--seed N] [--data DIR] [--script FILE]
    ///     [--port N | --client 127.0.0.1:N] [--no-plugin | --other-version]
    /// Starts a session and runs one command a line from standard input or FILE. With --port (a host
    /// that takes remote clients) or --client (a remote client joining such a host), frames keep
    /// running in real time while no command is pending, so the network goes on between commands.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: Host [--lang pt|en] [--seed N] [--data DIR] [--script FILE] [--port N | --client 127.0.0.1:N] [--no-plugin | --other-version]";

        public static int Main(string[] args)
        {
            string lang = "pt", data = null, script = null, server = null;
            int seed = 1, port = 0;
            bool plugin = true, otherVersion = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--no-plugin" || args[i] == "--other-version")
                {
                    plugin = args[i] != "--no-plugin";
                    otherVersion = args[i] == "--other-version";
                    continue;
                }
                if (i + 1 >= args.Length)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                switch (args[i])
                {
                    case "--lang": lang = args[++i]; break;
                    case "--seed": seed = int.Parse(args[++i]); break;
                    case "--data": data = args[++i]; break;
                    case "--script": script = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--client": server = args[++i]; break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            bool echo = script != null || Console.IsInputRedirected;
            bool networked = port > 0 || server != null;
            using var session = new Session(lang, seed, data, port, server, plugin, otherVersion);
            var commands = new Commands(session);
            var lines = new BlockingCollection<string>();
            Task.Run(() =>
            {
                for (string read; (read = input.ReadLine()) != null;) lines.Add(read);
                lines.CompleteAdding();
            });
            while (!commands.Quit)
            {
                if (!lines.TryTake(out string line, networked ? (int)(Session.FrameSeconds * 1000) : -1))
                {
                    if (lines.IsCompleted) break;
                    session.Frames(1);
                    continue;
                }
                if (echo && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                Console.Write(commands.Execute(line));
            }
            if (!commands.Quit) Console.Write(commands.Execute("quit"));
            return 0;
        }
    }
}

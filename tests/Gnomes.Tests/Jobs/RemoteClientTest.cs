using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Gnomes.Server;
using Host;
using Mirror;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Jobs
{
    /// <summary>
    /// Job 26: a host session in this process takes remote clients on a free port; a second
    /// host-example process joins it with --client, gets the hello ack, spawns the fairy, stash and
    /// collector through the plug-in's spawn handlers, and takes a stack from the stash window.
    /// </summary>
    public class RemoteClientTest
    {
        [Fact]
        public void ClientJoinsSpawnsTheGnomeObjectsAndTakesFromTheStash()
        {
            int port = FreePort();
            using var session = new Session(port: port);
            StashInventory stash = GnomeDirector.Instance.Stash.Inventory;
            stash.Add("STONE", 5);
            Vector3 s = GnomeDirector.Instance.Stash.transform.position;
            string script = $"frames 30\nobjects Gnomes_\nplayer {s.x:0.##} 0 {s.z + 2f:0.##}\nlook {s.x:0.##} 0.5 {s.z:0.##}\n" +
                            "key E\nseconds 2\nclick 5\nseconds 2\nquit\n";

            string log = RunClient(session, port, script);
            Contains("Gnomes: o host confirmou o protocolo", log);
            foreach (string spawned in new[] { "Gnomes_Fairy", "Gnomes_Stash", "Gnomes_Gnome_Collector" })
                Matches(spawned + @" \(.*\) active net id \d+", log);
            Contains("clicked Label \"5\"", log);
            // The take reached the host: the stack went from the stash into the client's player there.
            Equal(0, stash.CountOf("STONE"));
        }

        /// <summary>A host whose plug-in speaks another protocol drops the hello: the client warns.</summary>
        [Fact]
        public void ClientOfAHostOfAnotherVersionWarns()
        {
            int port = FreePort();
            using var session = new Session(port: port, otherVersion: true);
            string log = RunClient(session, port, "seconds 12\nquit\n");
            Contains("o host não confirmou o protocolo do mod", log);
            DoesNotContain("o host confirmou o protocolo", log);
        }

        /// <summary>Runs a host-example client process against the session's port; the session runs
        /// its frames meanwhile. Returns what the client printed.</summary>
        private static string RunClient(Session session, int port, string script)
        {
            var output = new StringBuilder();
            string data = Path.Combine(Path.GetTempPath(), "GnomesRemoteClient" + port);
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in new[] { typeof(Session).Assembly.Location, "--client", "127.0.0.1:" + port, "--data", data })
                start.ArgumentList.Add(arg);
            using var client = new Process { StartInfo = start };
            client.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            client.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            client.Start();
            client.BeginOutputReadLine();
            client.BeginErrorReadLine();
            client.StandardInput.Write(script);
            client.StandardInput.Close();
            // The host runs its frames while the client plays its script.
            var clock = Stopwatch.StartNew();
            while (!client.WaitForExit((int)(Session.FrameSeconds * 1000)) && clock.Elapsed.TotalSeconds < 90) session.Frames(1);
            if (!client.HasExited) client.Kill(true);
            client.WaitForExit();
            if (Directory.Exists(data)) Directory.Delete(data, true);
            lock (output) return output.ToString();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Vallara.DecalPlugins.MiniMap.Tests {
    /// <summary>
    /// Runs the example host as the README starts it, on a new folder (so on the sample dungeon),
    /// with the script on its standard input.
    /// </summary>
    static class Game {
        internal static string[] Play(string script, NotesServer server = null) {
            ProcessStartInfo start = Program("Host.exe " + Temp());
            start.RedirectStandardInput = true;
            if (server != null) { start.EnvironmentVariables["MINIMAP_URL"] = server.Url; }
            using (Process host = Process.Start(start)) {
                host.StandardInput.Write(script);
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// The host's line after each action, the first after the plugin is loaded.
        /// </summary>
        internal static string[] Reports(string[] output) {
            return output.Where(line => line.StartsWith("lines: ")).ToArray();
        }

        internal static ProcessStartInfo Program(string arguments) {
            return new ProcessStartInfo("mono", arguments) {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
        }

        internal static string Temp() {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        internal static HashSet<int> Colours(string png) {
            HashSet<int> colours = new HashSet<int>();
            using (Bitmap map = new Bitmap(png)) {
                for (int y = 0; y < map.Height; y++) {
                    for (int x = 0; x < map.Width; x++) { colours.Add(map.GetPixel(x, y).ToArgb()); }
                }
            }
            return colours;
        }
    }

    /// <summary>
    /// The notes server stand-in, started on a free local port.
    /// </summary>
    sealed class NotesServer : IDisposable {
        private readonly Process server;

        internal NotesServer() {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Process.Start(Game.Program("NotesServer.exe " + port));
            server.StandardOutput.ReadLine();
            Url = "http://127.0.0.1:" + port + "/ac/minimap.php";
        }

        internal string Url { get; private set; }

        /// <summary>
        /// Stops the server and gives the requests it got, a line each.
        /// </summary>
        internal string[] Requests() {
            Dispose();
            return server.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose() {
            if (!server.HasExited) {
                server.Kill();
                server.WaitForExit();
            }
        }
    }
}

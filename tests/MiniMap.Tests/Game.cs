using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Vallara.DecalPlugins.MiniMap.Tests {
    /// <summary>
    /// Runs the example host as the README starts it, on a new folder (so on the sample dungeon),
    /// with the script on its standard input.
    /// </summary>
    static class Game {
        internal static string[] Play(string script, string url = null) {
            ProcessStartInfo start = new ProcessStartInfo("mono", "Host.exe " + Temp()) {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            if (url != null) { start.EnvironmentVariables["MINIMAP_URL"] = url; }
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
}

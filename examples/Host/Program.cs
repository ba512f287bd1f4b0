// The host's part: plays Decal and the game client on the stand-ins in stubs/. It loads the MiniMap
// plugin as Decal does, then takes one host action a line from standard input (see README.md). It
// prints the chat lines that the plugin writes and, after each action, what the radar holds and
// where the HUD is.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Filters;
using Vallara.DecalPlugins.RadarService;

namespace Vallara.DecalPlugins.MiniMap.Example {
    public static class Program {
        /// <summary>
        /// The player's id keys both the character and its world object, since HostActions finds
        /// the player as WorldFilter[CharacterFilter.Id].
        /// </summary>
        const int PlayerId = 0x50000001;
        const string PlayerName = "Tester";

        static readonly CoreManager core = CoreManager.Current;

        public static void Main(string[] args) {
            // The first argument is the data folder; when it is missing or empty, the sample
            // dungeon is written into it first.
            string dat = args[0];
            if (!Directory.Exists(dat) || Directory.GetFileSystemEntries(dat).Length == 0) {
                Sample.Write(dat);
            }
            // The folder is set before the plugin loads, since FileService reads every file from
            // it.
            core.Filter<FileService>().Folder = dat;
            core.CharacterFilter.Id = PlayerId;
            core.CharacterFilter.Name = PlayerName;
            core.CharacterFilter.Server = "Local";
            core.CharacterFilter.ServerPopulation = 1;
            // The player must be placed before anything reads HostActions.Landcell, such as
            // Radar's constructor, because an unplaced player is null there.
            core.WorldFilter.Place(PlayerId, PlayerName, 0x12340100, 5, 5, 0);

            // Startup runs first, then PluginInitComplete and LoginComplete fire, and one frame
            // lets the first due timers run before the first report.
            MiniMap plugin = new MiniMap();
            plugin.Load();
            core.CompletePluginInit();
            core.CharacterFilter.CompleteLogin();
            core.RunFrame();
            Report();

            string line;
            while ((line = Console.ReadLine()) != null) {
                // Words are split on spaces with empty entries dropped, so blank lines and lines
                // starting with # are skipped.
                string[] w = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) { continue; }
                switch (w[0]) {
                    case "move":
                    case "portal":
                        // For example, "portal 12340102 35 5 6" takes a hex landcell and three
                        // invariant-culture numbers; portal then also raises ChangePortalMode with
                        // Exit.
                        core.WorldFilter.Place(PlayerId, PlayerName, Convert.ToInt32(w[1], 16), Number(w[2]), Number(w[3]), Number(w[4]));
                        if (w[0] == "portal") { core.CharacterFilter.ExitPortal(); }
                        break;
                    case "place":
                        // The name is a single word, since the line is split on spaces.
                        core.WorldFilter.Place(Convert.ToInt32(w[1], 16), w[2], Convert.ToInt32(w[3], 16), Number(w[4]), Number(w[5]), Number(w[6]));
                        break;
                    case "select":
                        // "none" gives -1, the same value HostActions starts with.
                        core.Host.Actions.CurrentSelection = w[1] == "none" ? -1 : Convert.ToInt32(w[1], 16);
                        break;
                    case "hotkey":
                        core.HotkeySystem.Press(w[1]);
                        break;
                    case "chat":
                        // The text comes from the raw line, dropping the four letters of "chat",
                        // so inner spacing survives; text no plugin eats is echoed as said aloud.
                        string text = line.Trim().Substring(4).Trim();
                        if (!core.Type(text)) { Console.WriteLine("You say, \"" + text + "\""); }
                        break;
                    case "region":
                        core.ChangeRegion3D(Region(w));
                        break;
                    case "reset":
                        // This sets the region without raising RegionChange3D, then clears every
                        // HUD bitmap before raising the plugin's GraphicsReset.
                        if (w.Length > 1) { core.Host.Actions.Region3D = Region(w); }
                        core.Host.Render.Reset();
                        plugin.ResetGraphics();
                        break;
                    case "frames":
                        // As long in real time as in game time, so that the notes server can answer.
                        for (int i = 0; i < int.Parse(w[1]); i++) {
                            Thread.Sleep(16);
                            core.RunFrame();
                        }
                        break;
                    case "save":
                        // Only the first enabled HUD is saved, as a PNG at the path given.
                        Hud hud = core.Host.Render.Huds.FirstOrDefault(h => h.Enabled);
                        if (hud == null) {
                            Console.WriteLine("no HUD to save");
                        } else {
                            hud.Image.Save(w[1], ImageFormat.Png);
                        }
                        break;
                    case "logoff":
                        // Logoff is raised before Shutdown, and the loop ends without another
                        // frame.
                        core.CharacterFilter.LogOff();
                        plugin.Unload();
                        Report();
                        return;
                    default:
                        Console.WriteLine("unknown action: " + line);
                        break;
                }
                // Each action is followed by one frame, so due timers fire and Radar can notice a
                // new landcell before the report.
                core.RunFrame();
                Report();
            }
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same under any locale.
        /// </summary>
        static double Number(string text) {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        static Rectangle Region(string[] w) {
            return new Rectangle(int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3]), int.Parse(w[4]));
        }

        static void Report() {
            Radar radar = Radar.Instance;
            Hud hud = core.Host.Render.Huds.FirstOrDefault(h => h.Enabled);
            // Radar.Instance builds the radar on first use if nothing has yet.
            Console.WriteLine("lines: " + Count(radar.Lines.Select(l => l.Type.Name)) + " | blips: " + Count(radar.Blips.Select(b => b.Type.Name))
                + " | hud: " + (hud == null ? "none" : hud.Region.Width + "x" + hud.Region.Height + " at " + hud.Region.X + "," + hud.Region.Y));
        }

        static string Count(IEnumerable<string> names) {
            // Names are counted and sorted ordinally, so "b a a" gives "a=2 b=1"; no names gives
            // "none".
            string[] counts = names.GroupBy(n => n).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key + "=" + g.Count()).ToArray();
            return counts.Length == 0 ? "none" : string.Join(" ", counts);
        }
    }
}

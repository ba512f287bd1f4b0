// Stand-in for Decal's wrappers of the game client (Decal.Adapter.Wrappers): not the real Decal.
// It holds only what the MiniMap plugin calls, plus the host-side members, marked so, that let the
// example host and the tests play the game's part.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Decal.Adapter;

namespace Decal.Adapter.Wrappers {
    public class PluginHost {
        public HostActions Actions { get; } = new HostActions();
        public RenderService Render { get; } = new RenderService();
    }

    public class HostActions {
        private readonly Dictionary<int, IntPtr> physicsObjects = new Dictionary<int, IntPtr>();

        private WorldObject Player {
            get { return CoreManager.Current.WorldFilter[CoreManager.Current.CharacterFilter.Id]; }
        }

        public int Landcell { get { return Player.Landcell; } }
        public double LocationX { get { return Player.X; } }
        public double LocationY { get { return Player.Y; } }
        public double LocationZ { get { return Player.Z; } }

        // Host side: both are set by the game.
        public Rectangle Region3D { get; set; } = new Rectangle(0, 0, 800, 600);
        public int CurrentSelection { get; set; } = -1;

        /// <summary>
        /// The game's own memory of the object: its landcell at 0x4C and its position as three
        /// floats at 0x84. An object that is not in the world has none, and gives IntPtr.Zero.
        /// </summary>
        public IntPtr PhysicsObject(int id) {
            WorldObject o = CoreManager.Current.WorldFilter[id];
            if (o == null) { return IntPtr.Zero; }
            IntPtr memory;
            if (!physicsObjects.TryGetValue(id, out memory)) {
                memory = Marshal.AllocHGlobal(0x90);
                physicsObjects[id] = memory;
            }
            Marshal.WriteInt32(memory, 0x4C, o.Landcell);
            Marshal.Copy(new float[] { (float)o.X, (float)o.Y, (float)o.Z }, 0, memory + 0x84, 3);
            return memory;
        }

        /// <summary>
        /// The game's chat window is standard output.
        /// </summary>
        public void AddChatText(string text, int color) {
            Console.WriteLine(text);
        }
    }

    public class RenderService {
        // Host side: the HUDs the game draws over the 3D view.
        public List<Hud> Huds { get; } = new List<Hud>();

        public Hud CreateHud(Rectangle region) {
            Hud hud = new Hud(region);
            Huds.Add(hud);
            return hud;
        }

        public void RemoveHud(Hud hud) {
            Huds.Remove(hud);
        }

        // Host side: a reset of the graphics device loses what the HUDs showed.
        public void Reset() {
            foreach (Hud hud in Huds) { hud.Clear(); }
        }
    }

    /// <summary>
    /// Draws what it is given into a bitmap of its own, the size of its region.
    /// </summary>
    public class Hud : IDisposable {
        private Graphics graphics;

        internal Hud(Rectangle region) {
            Region = region;
            Image = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        }

        public Rectangle Region { get; private set; }

        // Host side: what the HUD shows.
        public Bitmap Image { get; private set; }

        public bool Enabled { get; set; }
        public int Alpha { get; set; }

        public void Clear() {
            using (Graphics g = Graphics.FromImage(Image)) {
                g.Clear(Color.Transparent);
            }
        }

        public void BeginRender() {
            graphics = Graphics.FromImage(Image);
        }

        public void DrawImage(Image image, Rectangle destination) {
            graphics.DrawImage(image, destination);
        }

        public void EndRender() {
            graphics.Dispose();
            graphics = null;
        }

        public void Dispose() {
            Image.Dispose();
        }
    }

    public enum PortalEventType { Exit }

    public class ChangePortalModeEventArgs : EventArgs {
        public ChangePortalModeEventArgs(PortalEventType type) {
            Type = type;
        }

        public PortalEventType Type { get; private set; }
    }

    public class LogoffEventArgs : EventArgs { }

    public class CharacterFilter {
        public event EventHandler LoginComplete;
        public event EventHandler<LogoffEventArgs> Logoff;
        public event EventHandler<ChangePortalModeEventArgs> ChangePortalMode;

        // Host side: the game sets the character.
        public int Id { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
        public int ServerPopulation { get; set; }

        public void CompleteLogin() {
            if (LoginComplete != null) { LoginComplete(this, EventArgs.Empty); }
        }

        public void LogOff() {
            if (Logoff != null) { Logoff(this, new LogoffEventArgs()); }
        }

        public void ExitPortal() {
            if (ChangePortalMode != null) { ChangePortalMode(this, new ChangePortalModeEventArgs(PortalEventType.Exit)); }
        }
    }

    public class HotkeyEventArgs : EventArgs {
        public HotkeyEventArgs(string title) {
            Title = title;
        }

        public string Title { get; private set; }
        public bool Eat { get; set; }
    }

    public class HotkeySystem {
        public event EventHandler<HotkeyEventArgs> Hotkey;

        // Host side: the descriptions by title; a new one for a title replaces the old.
        public Dictionary<string, string> Hotkeys { get; } = new Dictionary<string, string>();

        public bool Exists(string title) {
            return Hotkeys.ContainsKey(title);
        }

        public void AddHotkey(string plugin, string title, string description) {
            Hotkeys[title] = description;
        }

        // Host side: the player pressed the key bound to the hotkey.
        public void Press(string title) {
            if (Hotkey != null) { Hotkey(this, new HotkeyEventArgs(title)); }
        }
    }

    public class WorldObject {
        public string Name { get; internal set; }

        // Host side: where the object is.
        public int Landcell { get; internal set; }
        public double X { get; internal set; }
        public double Y { get; internal set; }
        public double Z { get; internal set; }
    }

    public class WorldFilter {
        private readonly Dictionary<int, WorldObject> objects = new Dictionary<int, WorldObject>();

        public WorldObject this[int id] {
            get {
                WorldObject o;
                objects.TryGetValue(id, out o);
                return o;
            }
        }

        // Host side: puts an object, the player among them, at a landcell and position.
        public void Place(int id, string name, int landcell, double x, double y, double z) {
            objects[id] = new WorldObject() { Name = name, Landcell = landcell, X = x, Y = y, Z = z };
        }
    }
}

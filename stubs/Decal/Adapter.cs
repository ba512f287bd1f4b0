// Stand-in for Decal's adapter (Decal.Adapter), the plugin host of the game client: not the real
// Decal. It holds only what the MiniMap plugin calls, plus the host-side members, marked so, that
// let the example host and the tests play the game's part.
using System;
using System.Drawing;
using Decal.Adapter.Wrappers;
using Decal.Filters;
using Decal.Interop.Input;

namespace Decal.Adapter {
    [AttributeUsage(AttributeTargets.Class)]
    public class FriendlyNameAttribute : Attribute {
        public FriendlyNameAttribute(string name) { }
    }

    public abstract class PluginBase {
        protected CoreManager Core { get { return CoreManager.Current; } }
        protected PluginHost Host { get { return CoreManager.Current.Host; } }

        protected event EventHandler GraphicsReset;

        protected abstract void Startup();
        protected abstract void Shutdown();

        // Host side: Decal loads and unloads the plugin, and tells it when the device was reset.
        public void Load() { Startup(); }
        public void Unload() { Shutdown(); }
        public void ResetGraphics() {
            if (GraphicsReset != null) { GraphicsReset(this, EventArgs.Empty); }
        }
    }

    public class ChatParserInterceptEventArgs : EventArgs {
        public ChatParserInterceptEventArgs(string text) {
            Text = text;
        }

        public string Text { get; private set; }
        public bool Eat { get; set; }
    }

    public class RegionChange3DEventArgs : EventArgs { }

    /// <summary>
    /// One per process, as in the game client.
    /// </summary>
    public class CoreManager {
        public static readonly CoreManager Current = new CoreManager();

        private readonly FileService fileService = new FileService();

        public event EventHandler<EventArgs> PluginInitComplete;
        public event EventHandler<RegionChange3DEventArgs> RegionChange3D;
        public event EventHandler<ChatParserInterceptEventArgs> CommandLineText;

        public CharacterFilter CharacterFilter { get; } = new CharacterFilter();
        public HotkeySystem HotkeySystem { get; } = new HotkeySystem();
        public WorldFilter WorldFilter { get; } = new WorldFilter();

        public T Filter<T>() where T : class {
            return fileService as T;
        }

        // Host side: the game's part.
        public PluginHost Host { get; } = new PluginHost();

        public void CompletePluginInit() {
            if (PluginInitComplete != null) { PluginInitComplete(this, EventArgs.Empty); }
        }

        public void ChangeRegion3D(Rectangle region) {
            Host.Actions.Region3D = region;
            if (RegionChange3D != null) { RegionChange3D(this, new RegionChange3DEventArgs()); }
        }

        /// <summary>
        /// The player typed a chat line; true when a plugin ate it, so the game does not send it.
        /// </summary>
        public bool Type(string text) {
            ChatParserInterceptEventArgs e = new ChatParserInterceptEventArgs(text);
            if (CommandLineText != null) { CommandLineText(this, e); }
            return e.Eat;
        }

        /// <summary>
        /// One frame of the game's loop: the timers that are due fire.
        /// </summary>
        public void RunFrame() {
            TimerClass.RunFrame();
        }
    }
}

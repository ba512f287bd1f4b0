/*
 * Draws a dungeon map. It follows the player's landcell, loads the dungeon's cells, copies their
 * outline edges and saved notes onto the radar, and can show a whole-level map bitmap in the
 * middle of the 3D view. Landcell changes and portal exits run RefreshMap. It clears everything
 * when the player leaves the dungeon or changes block, then loads the current and visible cells
 * and adds their lines. BuildMap renders the cells of the level at drawMapZ into bmpMap. DrawHud
 * copies that bitmap into a HUD, either directly on region or graphics changes or once through the
 * ticker after hotkey or landcell updates. Notes come from chat commands or a comms reply, and
 * chat-made notes are sent out through Comms.AddNote.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Interop.Input;

using Vallara.DecalPlugins.RadarService;

namespace Vallara.DecalPlugins.MiniMap {
    [FriendlyName("MiniMap")]
    public class MiniMap : PluginBase {
        /// <summary>
        /// A marked spot: a landcell plus world coordinates, its kind (note, quest, trap or a type
        /// received over comms) and its text. Blip stays null until a radar blip is placed for it.
        /// </summary>
        private class Note {
            internal uint LandCell { get; set; }
            internal double X { get; set; }
            internal double Y { get; set; }
            internal double Z { get; set; }
            internal String Type { get; set; }
            internal String Text { get; set; }
            internal RadarBlip Blip { get; set; }
        }

        /// <summary>
        /// Cells of the current dungeon. It is null outdoors, after ClearMap, or when the cell
        /// can't be found, and BuildMap and DrawHud do nothing while it is null.
        /// </summary>
        internal Dungeon Dungeon { get; set; }

        /// <summary>
        /// Starts with every bit set, so its 0xFF00 part reads as indoors; the first RefreshMap
        /// made outdoors therefore runs ClearMap.
        /// </summary>
        private uint landCellId = 0xFFFFFFFF;
        /// <summary>
        /// True while the overlay is shown; ShowMapWindow sets it and HideMapWindow clears it.
        /// </summary>
        private bool mapOpen = false;
        private Bitmap bmpMap;
        private Radar radar;
        private RadarLineType edgeType;
        private RadarLineType visitedType;

        private RadarBlipType noteBlipType;
        private RadarBlipType trapBlipType;
        private RadarBlipType questBlipType;

        /// <summary>
        /// Every radar line added for dungeon edges, kept so ClearMap can remove them all.
        /// </summary>
        List<RadarLine> mapLines;
        List<Note> notes = new List<Note>();

        /// <summary>
        /// Used as a one-shot delay: each Start leads to a single TickerTimeout, which draws the
        /// HUD and stops the ticker.
        /// </summary>
        private TimerClass ticker;

        /// <summary>
        /// Bottom of the level drawn in the overlay, kept a multiple of 6. The hotkeys step it by
        /// 6, and the other paths reset it to the player's level.
        /// </summary>
        float drawMapZ;

        private Hud hud;

        /// <summary>
        /// The body is empty, so the messages every catch block passes in are discarded.
        /// </summary>
        internal static void Debug(string text) {
        }

        /// <summary>
        /// Hooks the events the plugin reacts to. Radar setup waits for PluginInitComplete, and the
        /// radar landcell hook waits for login.
        /// </summary>
        protected override void Startup() {
            ticker = new TimerClass();
            ticker.Timeout += TickerTimeout;
            Core.PluginInitComplete += HandlePluginInitComplete;
            Core.CharacterFilter.LoginComplete += HandleLoginComplete;
            Core.CharacterFilter.Logoff += HandleLogoff;
            Core.CharacterFilter.ChangePortalMode += HandleChangePortalMode;
            Core.CommandLineText += HandleCommandLineText;
            Comms.Received += HandleCommsReceived;
        }

        /// <summary>
        /// Undoes the subscriptions and removes the overlay. radar is checked for null because it
        /// is only assigned in HandlePluginInitComplete.
        /// </summary>
        protected override void Shutdown() {
            Comms.Received -= HandleCommsReceived;
            Core.CharacterFilter.ChangePortalMode -= HandleChangePortalMode;
            Core.CommandLineText -= HandleCommandLineText;
            HideMapWindow();
            if (this.Core.HotkeySystem != null) { this.Core.HotkeySystem.Hotkey -= HandleHotkey; }
            if (radar != null) { radar.LandcellChanged -= HandleLandcellChanged; }
        }

        private void HandleChangePortalMode(object sender, ChangePortalModeEventArgs e) {
            // Only the exit from portal space refreshes, so the map follows the landcell the
            // player arrives in.
            if (e.Type == PortalEventType.Exit) {
                RefreshMap();
            }
        }

        private void HandleLoginComplete(object sender, EventArgs e) {
            // Unsubscribing first makes the rest run for the first login only.
            Core.CharacterFilter.LoginComplete -= HandleLoginComplete;
            Host.Actions.AddChatText("<MiniMap> V" + Assembly.GetExecutingAssembly().GetName().Version.ToString(4) + " started.", 0);
            Comms.Connect();
            // radar is assigned in HandlePluginInitComplete, so this relies on that having run
            // before login completes.
            radar.LandcellChanged += HandleLandcellChanged;
            try {
                RefreshMap();
                
                // When the overlay is already open, it is redrawn at the player's level; e.g.
                // LocationZ -13.2 gives Floor(-2.2)*6 = -18.
                if (mapOpen) {
                    drawMapZ = (float)(Math.Floor(Host.Actions.LocationZ / 6) * 6);
                    BuildMap();
                    ticker.Start(1);
                }
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        private void HandleCommsReceived(object sender, CommsReceivedEventArgs e) {
            try {
                switch (e.Data.Command) {
                    // Replaces all notes with the list in the reply. Records are split on ';' and
                    // fields on ','. The fields are landcell, X, Y, Z, type and base64 ASCII text.
                    // A record with fewer than six fields throws, which ends parsing and keeps the
                    // records read so far.
                    case "getnotes":
                        foreach (Note note in notes) {
                            radar.RemoveBlip(note.Blip);
                        }
                        notes.Clear();
                        string[] strNotes = e.Data.Content["notes"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string strNote in strNotes) {
                            string[] split = strNote.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            // Blip is left null here; RefreshMap adds the blip once the note's
                            // cell is present in Dungeon.
                            notes.Add(new Note() { LandCell = uint.Parse(split[0]), X = double.Parse(split[1]), Y = double.Parse(split[2]), Z = double.Parse(split[3]), Type = split[4], Text = Encoding.ASCII.GetString(Convert.FromBase64String(split[5])) });
                        }
                        break;
                    default:
                        Debug("Unknown comms received: " + e.Data.Command + " (" + e.Data.Command.Length + ")");
                        break;
                }
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        private void HandleCommandLineText(object sender, ChatParserInterceptEventArgs e) {
            // The prefix test ignores case; any other chat text is left alone.
            if (!e.Text.ToLowerInvariant().StartsWith("@minimap") && !e.Text.ToLowerInvariant().StartsWith("/minimap")) { return; }
            e.Eat = true;

            // Both prefixes are 8 characters, so this strips either one; e.g. '@minimap quest
            // Lever' leaves 'quest Lever'.
            string command = e.Text.Remove(0, 8).Trim();
            if (String.IsNullOrEmpty(command)) {
                Host.Actions.AddChatText("<MiniMap> Use '@minimap quest' to mark your currently selected object on the map. To mark a specific location, place your avatar at that location and select yourself.", 0);
                Host.Actions.AddChatText("<Minimap> Use '@minimap trap' to mark your current location as containing a trap. Yes, unfortunately this means you have to be standing in the trap.", 0);
                return;
            } else {
                // CurrentSelection is -1 with nothing selected. In that case, and always for trap,
                // the player's own character is marked.
                int wOID = Host.Actions.CurrentSelection;
                if (wOID == -1 || command.ToLowerInvariant().StartsWith("trap")) {
                    wOID = Core.CharacterFilter.Id;
                }
                
                IntPtr physicsObject = Host.Actions.PhysicsObject(wOID);
                // An object with no physics object, such as a carried item, has no place to mark.
                if (physicsObject == IntPtr.Zero) { return; }
                // Reads the position as three floats at offset 0x84 and the landcell at 0x4C from
                // the raw physics object; ToInt64 holds the address in a 32-bit or a 64-bit process.
                IntPtr pos = new IntPtr(physicsObject.ToInt64() + 0x84);
                byte[] posbytes = new byte[12]; Marshal.Copy(pos, posbytes, 0, 12);
                double x = BitConverter.ToSingle(posbytes, 0);
                double y = BitConverter.ToSingle(posbytes, 4);
                double z = BitConverter.ToSingle(posbytes, 8);
                uint landcell = (uint)Marshal.ReadInt32(physicsObject, 0x4C);
                // With no space, the marked object's name becomes the text; otherwise the words
                // after the first space do. For example, 'quest Lever room' gives text 'Lever
                // room' and command 'quest'.
                string text = command.IndexOf(' ') == -1 ? Core.WorldFilter[wOID].Name : command.Remove(0, command.IndexOf(' ')+1);
                command = (command.IndexOf(' ') == -1 ? command : command.Remove(command.IndexOf(' '))).ToLowerInvariant();
                // Other words are ignored without a message. The note is sent through Comms and
                // also kept locally with a blip at once. Any type other than note or quest gets
                // the trap blip, which here can only be trap.
                if (command.Equals("trap") || command.Equals("quest") || command.Equals("note")) {
                    Comms.AddNote(landcell, x, y, z, command, text);
                    notes.Add(new Note() { LandCell = landcell, X = x, Y = y, Z = z, Type = command, Text = text, Blip = radar.AddBlip(command.Equals("note") ? noteBlipType : (command.Equals("quest") ? questBlipType : trapBlipType), landcell, x, y, z) });
                }
            }
        }
        
        /// <summary>
        /// Unsubscribes itself, so it acts on the first logoff only.
        /// </summary>
        private void HandleLogoff(object sender, LogoffEventArgs e) {
            Comms.Disconnect();
            HideMapWindow();
            Core.CharacterFilter.Logoff -= HandleLogoff;
        }

        /// <summary>
        /// Creates the radar line and blip types used everywhere else, so it must run before any
        /// RefreshMap or chat command uses radar.
        /// </summary>
        private void HandlePluginInitComplete(object sender, EventArgs e) {
            try {
                Core.PluginInitComplete -= HandlePluginInitComplete;

                radar = Radar.Instance;
                mapLines = new List<RadarLine>();
                // Edges start with the grey type; RefreshMap later passes the blue visitedType to
                // the cell the player stands in.
                edgeType = radar.CreateLine("MapLine", Color.FromArgb(160, 160, 160));
                visitedType = radar.CreateLine("MapLineVisited", Color.FromArgb(0, 0, 255));
                noteBlipType = radar.CreateBlip("MapNote", 15255086, Color.Magenta);
                trapBlipType = radar.CreateType("MapTrap", 4329604, 127, Color.Magenta, Color.FromArgb(0, 192, 192));
                trapBlipType.Distant = false;
                questBlipType = radar.CreateType("MapQuest", 22511061, 2130440, Color.Gold, Color.Yellow);

                // Hotkeys are registered only when a hotkey system exists, and the Exists checks
                // keep each name from being added twice.
                if (this.Core.HotkeySystem != null) {
                    this.Core.HotkeySystem.Hotkey += HandleHotkey;
                    if (!this.Core.HotkeySystem.Exists("MiniMap:Toggle")) {
                        this.Core.HotkeySystem.AddHotkey("MiniMap", "MiniMap:Toggle", "Toggles the entire dungeon map on the screen");
                    }
                    if (!this.Core.HotkeySystem.Exists("MiniMap:Up")) {
                        this.Core.HotkeySystem.AddHotkey("MiniMap", "MiniMap:Up", "Go up a level on the on screen map");
                    }
                    if (!this.Core.HotkeySystem.Exists("MiniMap:Down")) {
                        this.Core.HotkeySystem.AddHotkey("MiniMap", "MiniMap:Down", "Go down a level on the on screen map");
                    }
                }
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        void HandleHotkey(object sender, HotkeyEventArgs e) {
            try {
                // Every title with the MiniMap prefix is eaten below, including titles the switch
                // doesn't match.
                if (!e.Title.StartsWith("MiniMap")) { return; }
                switch (e.Title) {
                    case "MiniMap:Toggle":
                        if (mapOpen) {
                            HideMapWindow();
                        } else {
                            ShowMapWindow();
                        }
                        break;
                    case "MiniMap:Up":
                        // Up and Down only act while the overlay is open. Each moves drawMapZ by
                        // one 6-unit level, rebuilds the bitmap, and lets the ticker push it to
                        // the HUD.
                        if (mapOpen) {
                            ticker.Start(1);
                            drawMapZ += 6;
                            BuildMap();
                        }
                        break;
                    case "MiniMap:Down":
                        if (mapOpen) {
                            ticker.Start(1);
                            drawMapZ -= 6;
                            BuildMap();
                        }
                        break;
                }
                e.Eat = true;
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        private void HandleLandcellChanged(object source, LandcellChangedEventArgs e) {
            try {
                // Same steps as at login: refresh the radar data, then, if the overlay is open,
                // reset it to the player's level and redraw.
                RefreshMap();
                if (mapOpen) {
                    drawMapZ = (float)(Math.Floor(Host.Actions.LocationZ / 6) * 6);
                    BuildMap();
                    ticker.Start(1);
                }
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        /// <summary>
        /// Keeps Dungeon in step with the player's landcell and adds radar lines for cells seen for
        /// the first time. A zero 0xFF00 part means outdoors; the map is cleared only when the
        /// previous cell was indoors.
        /// </summary>
        private void RefreshMap() {
            try {
                uint previousValue = landCellId;
                landCellId = (uint)Host.Actions.Landcell;
                if ((landCellId & 0xFF00) == 0) {
                    // We're outside. Clear everything and get outta here.
                    if ((previousValue & 0xFF00) != 0) {
                        ClearMap();
                    }
                    return;
                }

                // A change in the upper 16 bits means another dungeon, e.g. 0x01D90105 to
                // 0x01DA0105, so the old lines and notes are dropped before the new Dungeon is
                // built.
                if ((previousValue >> 0x10) != (landCellId >> 0x10)) {
                    ClearMap();
                }

                // We're in a dungeon now.
                if (Dungeon == null) {
                    // Building the Dungeon also asks Comms for its notes; the reply arrives later
                    // in HandleCommsReceived. If the cell is missing, Dungeon stays null and the
                    // method ends, so the next landcell change tries again.
                    try {
                        Dungeon = new Dungeon(landCellId);
                        Comms.GetNotes(landCellId);
                    } catch (NoSuchCellException) {
                        return;
                    }
                }

                // The current cell is loaded first because its VisibleCells drive the loop below.
                if (Dungeon[landCellId] == null) {
                    Dungeon.LoadCell(landCellId);
                }
                foreach (uint i in Dungeon[landCellId].VisibleCells) {
                    if (Dungeon[i] == null) {
                        // Builds a full id from the block in the upper 16 bits plus the visible
                        // cell's number; e.g. landcell 0x01D90123 with i 0x0125 gives 0x01D90125.
                        uint thisVisible = ((landCellId >> 0x10) << 0x10) + i;
                        Dungeon.LoadCell(thisVisible);
                        // GotRadarLines keeps a cell's edges from being added to the radar twice.
                        // Each line is also kept in mapLines for ClearMap and handed to the cell
                        // through AddRadarLine.
                        if (!Dungeon[thisVisible].GotRadarLines) {
                            foreach (Edge edge in Dungeon[thisVisible].Edges) {
                                RadarLine cached = radar.AddLine(edgeType, thisVisible, edge.Start.X, edge.Start.Y, edge.Start.Z, thisVisible, edge.End.X, edge.End.Y, edge.End.Z);
                                mapLines.Add(cached);
                                Dungeon[thisVisible].AddRadarLine(cached);
                            }
                        }
                    }
                }
                // Runs on each refresh, so every cell the player stands in gets the visited line
                // type and the Visited flag that BuildMap draws in blue.
                Dungeon[landCellId].SetRadarType(visitedType);
                Dungeon[landCellId].Visited = true;

                // Places blips for notes that arrived from comms without one, once their cell is
                // present in Dungeon.
                foreach (Note note in notes) {
                    if (note.Blip == null && Dungeon[note.LandCell] != null) {
                        note.Blip = radar.AddBlip(note.Type.Equals("note") ? noteBlipType : (note.Type.Equals("quest") ? questBlipType : trapBlipType), note.LandCell, note.X, note.Y, note.Z);
                    }
                }
                
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        /// <summary>
        /// Drops every line, blip and note, closes the overlay, and sets Dungeon to null so the
        /// next indoor RefreshMap builds a fresh one.
        /// </summary>
        private void ClearMap() {
            try {
                foreach (RadarLine seg in mapLines) {
                    radar.RemoveLine(seg);
                }
                mapLines.Clear();
                foreach (Note note in notes) {
                    radar.RemoveBlip(note.Blip);
                }
                notes.Clear();
                HideMapWindow();
                Dungeon = null;
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        private void ShowMapWindow() {
            try {
                // Subscribes to region and graphics changes so the HUD follows them, and starts
                // the one-shot ticker that draws the first HUD.
                this.Core.RegionChange3D += new EventHandler<RegionChange3DEventArgs>(OnRegionChange3D);
                this.GraphicsReset += new EventHandler(OnGraphicsReset);
                ticker.Start(1);
                drawMapZ = (float)(Math.Floor(Host.Actions.LocationZ / 6) * 6);
                // Without a Dungeon no bitmap is built, and DrawHud returns early as well.
                if (this.Dungeon != null) {
                    BuildMap();
                }
                mapOpen = true;
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        private void HideMapWindow() {
            try {
                // Removing a newly made delegate works because delegates compare equal by target
                // and method, so this detaches the ones added in ShowMapWindow. Removing a handler
                // that isn't attached has no effect.
                this.Core.RegionChange3D -= new EventHandler<RegionChange3DEventArgs>(OnRegionChange3D);
                this.GraphicsReset -= new EventHandler(OnGraphicsReset);
                ticker.Stop();
                DestroyHud();
                mapOpen = false;
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        /// <summary>
        /// Renders the cells visible from the player's cell into a new bmpMap, sized to the 3D
        /// region less 100 pixels each way while keeping the map's aspect ratio. Only cells on the
        /// drawMapZ level are drawn: ramps as shaded polygons, and edges blue when visited and grey
        /// otherwise. Notes and the player's dot on that level are drawn last.
        /// </summary>
        private void BuildMap() {
            try {
                if (this.Dungeon == null) { return; }

                this.Dungeon.LoadAll();

                IList<LandCell> playerCells = this.Dungeon.VisibleCells((uint)Host.Actions.Landcell);

                // Bounds come from all visible cells, not only those on the current level, so the
                // scale stays the same while stepping between levels.
                float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
                Pen blue, green;
                foreach (LandCell lc in playerCells) {
                    foreach (Edge edge in lc.Edges) {
                        minx = Math.Min(minx, Math.Min(edge.Start.X, edge.End.X));
                        maxx = Math.Max(maxx, Math.Max(edge.Start.X, edge.End.X));
                        miny = Math.Min(miny, Math.Min(edge.Start.Y, edge.End.Y));
                        maxy = Math.Max(maxy, Math.Max(edge.Start.Y, edge.End.Y));
                    }
                }


                blue = new Pen(Color.FromArgb(0, 0, 255)) { Width = 0 };
                green = new Pen(Color.FromArgb(160, 160, 160)) { Width = 0 };

                int width = Host.Actions.Region3D.Width - 100;
                int height = Host.Actions.Region3D.Height - 100;
                // Shrinks whichever side is too long for the map's shape. For example, a 900x700
                // region gives 800x600 (r1 1.33). A map 40 wide and 20 high (r2 2) takes the else
                // branch, so height becomes 20*800/40 = 400 and the bitmap is 800x400.
                double r1 = (double)width / height;
                double r2 = (maxx - minx) / (maxy - miny);
                if (r1 > r2) {
                    width = (int)((maxx - minx) * height / (maxy - miny));
                } else {
                    height = (int)((maxy - miny) * width / (maxx - minx));
                }
                
                // The new bitmap is made before the old one is disposed, so bmpMap never refers to
                // a disposed image.
                Bitmap previous = bmpMap;
                bmpMap = new Bitmap(width, height);
                if (previous != null) { previous.Dispose(); }

                Graphics g = Graphics.FromImage(bmpMap);

                g.Clear(Color.Black);
                g.DrawRectangle(new Pen(Color.Yellow) { Width = 0 }, new Rectangle(0, 0, bmpMap.Width - 1, bmpMap.Height - 1));
                
                // Maps world units to pixels with a 3-pixel margin. X runs left to right from
                // minx, and the negative Y scale puts maxy at the top, so larger Y is drawn
                // higher.
                g.TranslateTransform(3, 3);
                g.ScaleTransform((float)(width - 7) / (float)(maxx - minx), (float)-(height - 7) / (float)(maxy - miny));
                g.TranslateTransform(-minx, -maxy);

                foreach (LandCell lc in playerCells) {
                    // A cell belongs to the level when its Z range overlaps drawMapZ to
                    // drawMapZ+5.5, or when its highest floor lies in that band. For example, with
                    // drawMapZ -18, a cell spanning -24 to -17 qualifies.
                    if ((lc.MaxZ > drawMapZ && lc.MinZ <= drawMapZ + 5.5) || ((lc.MaxFloor >= drawMapZ && lc.MaxFloor <= drawMapZ + 5.5))) {
                        foreach (Surface surface in lc.Surfaces) {
                            // Only ramps of up to four vertices are shaded. The X and Y parts of
                            // the normal, from the cross product of two edges, give theta, the
                            // horizontal direction of the slope. Projecting each vertex onto it
                            // finds tMin and tMax, the vertices at either end of the slope.
                            if (surface.IsRamp && surface.Vertices.Count <= 4) {
                                Vertex v1 = surface.Vertices[0];
                                Vertex v2 = surface.Vertices[1];
                                Vertex v3 = surface.Vertices[2];
                                float n1 = (v2.Y - v1.Y) * (v3.Z - v2.Z) - (v2.Z - v1.Z) * (v3.Y - v2.Y);
                                float n2 = (v2.Z - v1.Z) * (v3.X - v2.X) - (v2.X - v1.X) * (v3.Z - v2.Z);
                                double theta = Math.Atan2(n2, n1);
                                float cosT = (float)Math.Cos(theta), sinT = (float)Math.Sin(theta);

                                Vertex tMin = null, tMax = null;

                                float minT = float.MaxValue, maxT = float.MinValue;

                                PointF[] polyPoints = new PointF[surface.Vertices.Count];

                                foreach (Vertex v in surface.Vertices) {
                                    polyPoints[surface.Vertices.IndexOf(v)] = new PointF(v.X, v.Y);
                                    float thisT = (cosT * v.X) + (sinT * v.Y);
                                    if (thisT < minT) { minT = thisT; tMin = v; }
                                    if (thisT > maxT) { maxT = thisT; tMax = v; }
                                }

                                // p1 and p2 are tMin and tMax in a frame rotated by theta, widened
                                // by 0.1 along the slope. p4 takes p2's along-slope value and p1's
                                // across value and is rotated back to world coordinates, so the
                                // gradient runs from tMin straight along the slope.
                                PointF p1 = new PointF((tMin.X * cosT) + (tMin.Y * sinT) - 0.1f, (tMin.X * -sinT) + (tMin.Y * cosT));
                                PointF p2 = new PointF((tMax.X * cosT) + (tMax.Y * sinT) + 0.1f, (tMax.X * -sinT) + (tMax.Y * cosT));
                                PointF p4 = new PointF((p2.X * cosT) + (p1.Y * -sinT), (p2.X * sinT) + (p1.Y * cosT));

                                // Each shade is that end's height as a fraction of the 6-unit
                                // level holding tMax. With tMin.Z -15 and tMax.Z -12.6,
                                // Floor(-12.6/6) is -3, so shadeA is -2.5+3 = 0.5 and shadeB is
                                // -2.1+3 = 0.9. That gives colours from (55,14,14) to (99,25,25).
                                // A difference over 1 sets shadeA to 1 and shadeB to 0.
                                float shadeA = (float)Math.Round((tMin.Z / 6) - (float)Math.Floor(Math.Round(tMax.Z, 1) / 6.0), 1), shadeB = (float)Math.Round((tMax.Z / 6) - (float)Math.Floor(Math.Round(tMax.Z, 1) / 6.0), 1);
                                if (shadeA - shadeB > 1) { shadeB = 0; shadeA = 1; }
                                g.FillPolygon(new System.Drawing.Drawing2D.LinearGradientBrush(new PointF((float)Math.Round(tMin.X, 1), (float)Math.Round(tMin.Y, 1)), new PointF((float)Math.Round(p4.X, 1), (float)Math.Round(p4.Y, 1)), Color.FromArgb((int)(110 * shadeA), (int)(28 * shadeA), (int)(28 * shadeA)), Color.FromArgb((int)(110 * shadeB), (int)(28 * shadeB), (int)(28 * shadeB))), polyPoints);
                            }
                        }
                        // Edges are drawn after the cell's ramps, so the lines sit on top of the
                        // shading.
                        foreach (Edge edge in lc.Edges) {
                            g.DrawLine(lc.Visited ? blue : green, edge.Start.X, edge.Start.Y, edge.End.X, edge.End.Y);
                        }
                    }
                }

                // A note shows when its cell's ZOffset, rounded down to a multiple of 6, falls in
                // the band. Since drawMapZ only takes multiples of 6, this means the two are
                // equal.
                foreach (Note note in notes) {
                    float z = (float)Math.Floor((double)Dungeon[note.LandCell].ZOffset / 6) * 6;
                    if (z > (drawMapZ - 6) && z < drawMapZ + 5.5f) {
                        // Sizes are in world units because of the transform; a type not listed
                        // here is not drawn.
                        switch (note.Type) {
                            case "note":
                                g.DrawEllipse(new Pen(Color.Magenta) { Width = 0.05f }, (float)note.X - 0.4f, (float)note.Y - 0.4f, 0.8f, 0.8f);
                                break;
                            case "trap":
                                g.DrawLine(new Pen(Color.FromArgb(255, 0, 255)) { Width = 0.05f }, (float)note.X, (float)note.Y - 0.4f, (float)note.X, (float)note.Y + 0.4f);
                                g.DrawLine(new Pen(Color.FromArgb(0, 192, 192)) { Width = 0.05f }, (float)note.X - 0.4f, (float)note.Y + 0.4f, (float)note.X + 0.4f, (float)note.Y + 0.4f);
                                break;
                            case "portal":
                                g.FillEllipse(new System.Drawing.SolidBrush(Color.Purple), (float)note.X - 0.6f, (float)note.Y - 0.6f, 1.2f, 1.2f);
                                break;
                            case "quest":
                                g.DrawLine(new Pen(Color.Yellow) { Width = 0.05f }, (float)note.X, (float)note.Y - 0.8f, (float)note.X, (float)note.Y + 0.8f);
                                g.DrawLine(new Pen(Color.Yellow) { Width = 0.05f }, (float)note.X - 0.8f, (float)note.Y, (float)note.X + 0.8f, (float)note.Y);
                                g.DrawLine(new Pen(Color.Gold) { Width = 0.05f }, (float)note.X - 0.6f, (float)note.Y - 0.6f, (float)note.X + 0.6f, (float)note.Y + 0.6f);
                                g.DrawLine(new Pen(Color.Gold) { Width = 0.05f }, (float)note.X - 0.6f, (float)note.Y + 0.6f, (float)note.X + 0.6f, (float)note.Y - 0.6f);
                                break;
                        }
                    }
                }

                // The player's position is drawn as a red dot under the same level test as the
                // notes.
                float playerz = (float)Math.Floor(Host.Actions.LocationZ / 6) * 6;
                if (playerz > drawMapZ - 6 && playerz < drawMapZ + 5.5f) {
                    g.FillEllipse(new System.Drawing.SolidBrush(Color.Red), (float)Host.Actions.LocationX - 0.8f, (float)Host.Actions.LocationY - 0.8f, 1.6f, 1.6f);
                }
                g.Dispose();
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }

        /// <summary>
        /// Draws the HUD once and then stops, so each ticker Start yields one redraw.
        /// </summary>
        private void TickerTimeout(Timer source) {
            DrawHud();

            ticker.Stop();
        }

        /// <summary>
        /// A graphics reset needs a new HUD; the existing bitmap is reused.
        /// </summary>
        internal void OnGraphicsReset(object sender, EventArgs e) {
            DestroyHud();
            DrawHud();
        }
        /// <summary>
        /// A region change alters the bitmap size, so the map is rebuilt before the HUD is made
        /// again.
        /// </summary>
        internal void OnRegionChange3D(object sender, RegionChange3DEventArgs e) {
            DestroyHud();
            BuildMap();
            DrawHud();
        }

        /// <summary>
        /// Disables the HUD and removes it from the renderer before disposing it; hud is set to
        /// null so the next DrawHud creates a new one.
        /// </summary>
        private void DestroyHud() {
            if (hud != null) {
                hud.Enabled = false;
                Host.Render.RemoveHud(hud);
                hud.Dispose();
                hud = null;
            }
        }

        private void DrawHud() {
            try {
                if (this.Dungeon == null) { return; }
                // Centres the bitmap in the 3D region; e.g. a 900x700 region at (0,0) and an
                // 800x400 bitmap give a rectangle at (50,150).
                Rectangle b = new Rectangle((Host.Actions.Region3D.Width - bmpMap.Width) / 2 + Host.Actions.Region3D.Left, (Host.Actions.Region3D.Height - bmpMap.Height) / 2 + Host.Actions.Region3D.Top, bmpMap.Width, bmpMap.Height);

                // A map of another size, such as one built in another cell, needs a HUD of its size.
                if (hud == null || hud.Region != b) {
                    DestroyHud();
                    hud = Host.Render.CreateHud(b);
                }

                hud.Clear();
                hud.BeginRender();
                try {
                    hud.DrawImage(bmpMap, new Rectangle(0, 0, bmpMap.Width, bmpMap.Height));
                } finally {
                    hud.EndRender();
                    hud.Alpha = 192;
                    hud.Enabled = true;
                }
            } catch (Exception ex) { Debug(ex.Message + "\n" + ex.StackTrace); }
        }


    }
}

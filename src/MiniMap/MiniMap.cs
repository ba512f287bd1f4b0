/*
 * Draws a dungeon map two ways: as coloured lines handed to the radar service, and as a
 * half-transparent bitmap HUD centred over the 3D view. On each landcell change the current cell's
 * geometry is read from the file service's cell and portal data, radar lines are added for newly
 * loaded neighbour cells, and the current cell is marked visited. LandCell turns one cell's
 * polygons into world-space vertices, classes them as floor or wall, and keeps wall sides whose
 * two ends touch floor as map edges, while Dungeon caches those cells by full id for one
 * landblock. While the map is open, BuildMap renders a Z band of cells to a bitmap and a timer
 * keeps copying it into the HUD; moving outside or to another landblock clears the lines and the
 * Dungeon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Interop.Input;
using Decal.Filters;
using RadarService;

namespace MiniMap
{
    [FriendlyName("MiniMap")]
    public class MiniMap : PluginBase
    {

        /// <summary>
        /// Last landcell id seen by RefreshMap; it starts at -1, which has bits 8–15 set and upper
        /// bits unlike any real landblock, so the first refresh outdoors clears the map and the
        /// first one indoors starts a new Dungeon.
        /// </summary>
        private int _landCellId = -1;

        private Radar _radar;

        /// <summary>
        /// Line types for unvisited and visited cells, created once in OnPluginInitComplete;
        /// SetRadarType swaps a cell's lines from the first to the second.
        /// </summary>
        private RadarLineType _edge;
        private RadarLineType _visited;

        /// <summary>
        /// Every radar line added for the current Dungeon, kept so ClearMap can remove them all
        /// from the radar.
        /// </summary>
        private List<RadarLine> _mapLines;

        private Dungeon _dungeon = null;
        /// <summary>
        /// Setting this raises DungeonCleared for null and DungeonLoaded otherwise, so even
        /// re-assigning the same Dungeon raises DungeonLoaded again.
        /// </summary>
        internal Dungeon Dungeon
        {
            get
            {
                return _dungeon;
            }
            set
            {
                _dungeon = value;
                if (_dungeon == null)
                {
                    if (DungeonCleared != null)
                        DungeonCleared(this, EventArgs.Empty);
                }
                else
                {
                    if (DungeonLoaded != null)
                        DungeonLoaded(this, EventArgs.Empty);
                }

            }
        }

        internal event EventHandler DungeonCleared;

        internal event EventHandler DungeonLoaded;

        private TimerClass _ticker = null;
        private Hud _hud = null;
        private bool _mapOpen = false;
        /// <summary>
        /// Opening or closing the on-screen map; the early return keeps the region-change and
        /// graphics-reset handlers from being added twice.
        /// </summary>
        private bool ShowMapWindow
        {
            get { return _mapOpen; }
            set
            {               
                if (_mapOpen == value)
                    return;

                if (value == true) //show
                {
                    this.Core.RegionChange3D += new EventHandler<RegionChange3DEventArgs>(this.OnRegionChange3D);
                    this.GraphicsReset += new EventHandler(this.OnGraphicsReset);
                    _ticker.Start(1);
                    // The drawn level starts at the player's own height, and the Up and Down
                    // hotkeys move it from there.
                    _drawMapZ = (float)Host.Actions.LocationZ;
                    if (_dungeon != null)
                        BuildMap();
                }
                else
                {
                    // Removing with a new delegate works because delegates for the same target and
                    // method compare equal.
                    this.Core.RegionChange3D -= new EventHandler<RegionChange3DEventArgs>(this.OnRegionChange3D);
                    this.GraphicsReset -= new EventHandler(this.OnGraphicsReset);
                    _ticker.Stop();
                    this.DestroyHud();
                }
                _mapOpen = value;
            }
        }

        /// <summary>
        /// Handles only titles starting with "MiniMap", and eats every such hotkey, including a
        /// title none of the cases match.
        /// </summary>
        private void HotkeySystem_Hotkey(object sender, Decal.Adapter.Wrappers.HotkeyEventArgs e)
        {
            if (!e.Title.StartsWith("MiniMap"))
                return;

            switch (e.Title)
            {
                case "MiniMap:Toggle":
                    ShowMapWindow = !ShowMapWindow;
                    break;
                case "MiniMap:Up":
                    if (_mapOpen)
                    {
                        // The drawn band is _drawMapZ ± 3, so a step of 6 moves to the next band
                        // without overlap; for example 10 shows cells with ZOffset 7 to 13, and Up
                        // then shows 13 to 19.
                        _drawMapZ += 6;
                        BuildMap();
                    }
                    break;
                case "MiniMap:Down":
                    if (_mapOpen)
                    {
                        _drawMapZ -= 6;
                        BuildMap();
                    }
                    break;
                default: break;
            }
            e.Eat = true;
        }

        private void CharacterFilter_Logoff(object sender, LogoffEventArgs e)
        {
            ShowMapWindow = false;
            Instance = null;
        }

        private void OnPluginInitComplete(object sender, EventArgs e)
        {
            // Setup runs once, so the handler removes itself; the radar service and hotkey system
            // are used here rather than at construction.
            this.Core.PluginInitComplete -= new System.EventHandler<EventArgs>(this.OnPluginInitComplete);
            _radar = Radar.Instance;
            _mapLines = new List<RadarLine>();

            _edge = _radar.CreateLine("MapLine", Color.FromArgb(160, 160, 160));
            _visited = _radar.CreateLine("MapLineVisited", Color.FromArgb(0, 0, 255));

            _radar.LandcellChanged += new LandcellChangedEventHandler(this.OnLandcellChanged);
            
            if(Core.HotkeySystem != null)
            {
                Core.HotkeySystem.Hotkey += new EventHandler<HotkeyEventArgs>(HotkeySystem_Hotkey);
                // Hotkeys are registered only if absent, so a second load keeps the existing ones
                // and their bindings.
                if(!Core.HotkeySystem.Exists("MiniMap:Toggle"))
                    Core.HotkeySystem.AddHotkey("MiniMap", "MiniMap:Toggle", "Toggles the entire dungeon map on the screen");
                if (!Core.HotkeySystem.Exists("MiniMap:Up"))
                    Core.HotkeySystem.AddHotkey("MiniMap", "MiniMap:Up", "Go up a level on the on screen map");
                if (!Core.HotkeySystem.Exists("MiniMap:Down"))
                    Core.HotkeySystem.AddHotkey("MiniMap", "MiniMap:Down", "Go down a level on the on screen map");
            }
        }
        protected override void Shutdown()
        {
        }

        private void OnLandcellChanged(object source, LandcellChangedEventArgs e)
        {
            // RefreshMap runs first so the Dungeon and the visited flag are current before the HUD
            // bitmap is rebuilt from them.
            RefreshMap();
            // The map can change size, or go with the dungeon, so the HUD is made again from it.
            if (_mapOpen)
            {
                DestroyHud();
                BuildMap();
            }
        }

        /// <summary>
        /// Keeps the Dungeon and radar lines in step with the player's landcell; the code treats an
        /// id whose bits 8–15 are all zero as outside a dungeon.
        /// </summary>
        private void RefreshMap()
        {
            int previous = _landCellId;
            _landCellId = Host.Actions.Landcell;

            // Still outside, so there is nothing to load or clear.
            if ((previous & 0xFF00) == 0 && (_landCellId & 0xFF00) == 0)
                return;

            if ((previous & 0xFF00) != 0 && (_landCellId & 0xFF00) == 0)
            {
                //Currently one above and was in a dungeon, so clear it
                ClearMap();
                return;
            }

            //If we're in a new dungeon, clear the map
            if (previous >> 16 != _landCellId >> 16)
                ClearMap();

            // A missing cell file leaves _dungeon null, so the next landcell change tries again.
            if (_dungeon == null)
            {
                try
                {
                    Dungeon = new Dungeon(_landCellId);
                }
                catch (NoSuchCellException)
                {
                    return;
                }
            }

            // The cell may be absent when the Dungeon was built from another cell whose neighbour
            // list did not include this one.
            if (_dungeon[_landCellId] == null)
                _dungeon.LoadCell(_landCellId);

            // Radar lines are added only for neighbours not yet in the Dungeon; cells loaded
            // earlier, including those the Dungeon constructor loads, get none here.
            foreach (int lc in _dungeon[_landCellId].VisibleCells)
            {
                if (_dungeon[lc] == null)
                {
                    // Neighbour lists hold only the low 16 bits, so the landblock is put back on
                    // top; for 0x01D90105 and lc 0x0107 this gives 0x01D90107.
                    int lcRef = ((_landCellId >> 16) << 16) + lc;
                    _dungeon.LoadCell(lcRef);
                    if (!_dungeon[lcRef].GotRadarLines)
                    {
                        foreach (Edge e in _dungeon[lcRef].Edges)
                        {
                            RadarLine temp = _radar.AddLine(_edge, lcRef, e.Start.X, e.Start.Y, e.Start.Z, lcRef, e.End.X, e.End.Y, e.End.Z);
                            _mapLines.Add(temp);
                            _dungeon[lcRef].AddRadarLine(temp);
                        }
                    }
                }
            }
            // Recolours the current cell's lines, and the Visited flag makes BuildMap draw it with
            // the blue pen.
            _dungeon[_landCellId].SetRadarType(_visited);
            _dungeon[_landCellId].Visited = true;
        }

        /// <summary>
        /// Removes every line this plugin added to the radar before dropping the Dungeon, which
        /// raises DungeonCleared.
        /// </summary>
        private void ClearMap()
        {
            foreach (RadarLine line in _mapLines)
                _radar.RemoveLine(line);
            _mapLines.Clear();
            Dungeon = null;
        }

        /// <summary>
        /// Height of the level shown in the HUD bitmap; _bmpMap is the last rendered bitmap,
        /// replaced on each build.
        /// </summary>
        private float _drawMapZ;
        private Bitmap _bmpMap;

        /// <summary>
        /// Loads every cell in the landblock, gathers the cells reachable from the player's cell,
        /// fits their XY bounds to the 3D view less 100 pixels while keeping the aspect ratio, and
        /// draws the cells whose ZOffset lies within 3 of _drawMapZ.
        /// </summary>
        private void BuildMap()
        {
            if (_dungeon == null)
                return;

            // LoadAll adds cells beyond the ones RefreshMap has met, so the search below can reach
            // them.
            _dungeon.LoadAll();

            // Bounds below are taken over every reachable cell, not just the drawn band, so the
            // scale stays the same when Up or Down changes level.
            IList<LandCell> searchTree = _dungeon.VisibleCells(Host.Actions.Landcell);

            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;

            Pen edgePen = new Pen(Color.FromArgb(160,160,160)); edgePen.Width = 0;
            Pen visitedPen = new Pen(Color.FromArgb(0, 0, 255)); visitedPen.Width = 0; ;
            foreach (LandCell lc in searchTree)
            {
                foreach (Edge e in lc.Edges)
                {
                    if (e.Start.X < minX)
                        minX = (float)e.Start.X;
                    if (e.Start.X > maxX)
                        maxX = (float)e.Start.X;
                    if (e.Start.Y < minY)
                        minY = (float)e.Start.Y;
                    if (e.Start.Y > maxY)
                        maxY = (float)e.Start.Y;
                    if (e.End.X < minX)
                        minX = (float)e.End.X;
                    if (e.End.X > maxX)
                        maxX = (float)e.End.X;
                    if (e.End.Y < minY)
                        minY = (float)e.End.Y;
                    if (e.End.Y > maxY)
                        maxY = (float)e.End.Y;
                }
            }

            //3D region size
            int width = Host.Actions.Region3D.Width - 100;
            int height = Host.Actions.Region3D.Height - 100;

            float a = width;
            float b = height;
            float c = maxX - minX;
            float d = maxY - minY;

            //preserve aspect ratio
            if ((a / b) > (c / d))
                width = (int)(c * b / d);
            else
                height = (int)(d * a / c);

            Size sizeInMeters = new Size((int)(Math.Round(maxX) - Math.Round(minX)) + 2, (int)(Math.Round(maxY) - Math.Round(minY)) + 2);
            Bitmap previous = _bmpMap;
            _bmpMap = new Bitmap(width, height);
            if (previous != null)
                previous.Dispose();
            // Replaces the old bitmap first, so DrawHud never sees a disposed one.
            Graphics gMap = Graphics.FromImage(_bmpMap);

            gMap.Clear(Color.Black);

            Pen rectPen = new Pen(Color.Yellow);
            rectPen.Width = 0;
            gMap.DrawRectangle(rectPen, new Rectangle(0, 0, _bmpMap.Width - 1, _bmpMap.Height - 1));
            // Maps world X from minX and world Y from maxY into a 3-pixel inset with Y flipped;
            // with the 800×400 example, (0,50) lands at (3,3) and (100,0) at (796,396).
            gMap.TranslateTransform(3, 3);
            gMap.ScaleTransform((float)(width - 7) / (maxX - minX), (float)-(height - 7) / (maxY - minY));
            gMap.TranslateTransform(-minX, -maxY);

            
            foreach (LandCell lc in searchTree)
            {
                // Only cells whose ZOffset lies in the chosen band are drawn.
                if (lc.ZOffset < this._drawMapZ - 3 || lc.ZOffset > this._drawMapZ + 3)
                    continue;
                foreach (Edge e in lc.Edges)
                {
                    gMap.DrawLine(lc.Visited ? visitedPen : edgePen, (float)e.Start.X, (float)e.Start.Y, (float)e.End.X, (float)e.End.Y);
                }
            }

            // The player dot, 1.6 world units wide, is drawn only when the player stands within
            // the shown band.
            if (Host.Actions.LocationZ >= (_drawMapZ - 3) && Host.Actions.LocationZ <= (_drawMapZ + 3))
                using (SolidBrush playerBrush = new SolidBrush(Color.Red))
                    gMap.FillEllipse(playerBrush, (float)Host.Actions.LocationX - 0.8f, (float)Host.Actions.LocationY - 0.8f, 1.6f, 1.6f);

            gMap.Dispose();
            edgePen.Dispose(); visitedPen.Dispose(); rectPen.Dispose();
        }

        /// <summary>
        /// Centres the bitmap in the 3D region and creates the HUD only when a Dungeon exists; an
        /// existing HUD is repainted on each call, keeping its first position and size until
        /// DestroyHud removes it.
        /// </summary>
        private void DrawHud()
        {
            if (_bmpMap == null)
                return;

            Rectangle r;
            Rectangle vd = Host.Actions.Region3D;

            r = new Rectangle(((vd.Width - _bmpMap.Width) / 2) + Host.Actions.Region3D.Left, ((Host.Actions.Region3D.Height - _bmpMap.Height) / 2) + Host.Actions.Region3D.Top, _bmpMap.Width, _bmpMap.Height);

            if (_hud == null && Instance.Dungeon != null)
            {
                _hud = Host.Render.CreateHud(r);
            }

            if (_hud == null)
                return;

            _hud.Clear();
            _hud.BeginRender();
            _hud.DrawImage(_bmpMap, new Rectangle(0, 0, _bmpMap.Width, _bmpMap.Height));
            _hud.EndRender();
            // Half transparency, so the game stays visible under the map.
            _hud.Alpha = 128;

            _hud.Enabled = true;
        }

        /// <summary>
        /// Drops the HUD and creates it again from the current bitmap.
        /// </summary>
        internal void OnGraphicsReset(object sender, EventArgs e)
        {
            DestroyHud();
            DrawHud();
        }

        /// <summary>
        /// Timer tick while the map is open; it repaints the HUD from the last bitmap without
        /// rebuilding it.
        /// </summary>
        private void ticker_Timeout(Decal.Interop.Input.Timer Source)
        {
            DrawHud();
        }

        /// <summary>
        /// The bitmap size depends on the 3D region, so the map is rebuilt before the HUD is
        /// recreated.
        /// </summary>
        internal void OnRegionChange3D(object sender, RegionChange3DEventArgs e)
        {
            DestroyHud();
            BuildMap();
            DrawHud();
        }

        /// <summary>
        /// Disables and unregisters the HUD before disposing it, and nulls the field so DrawHud
        /// will create a fresh one.
        /// </summary>
        private void DestroyHud()
        {
            if (_hud != null)
            {
                _hud.Enabled = false;
                Host.Render.RemoveHud(_hud);
                _hud.Dispose();
                _hud = null;
            }
        }

        internal static MiniMap Instance;
    }

    /// <summary>
    /// Cache of one landblock's cells keyed by full landcell id, built from the starting cell and
    /// its neighbours and grown by LoadCell, LoadAll and VisibleCells.
    /// </summary>
    class Dungeon
    {
        private int _landblock;
        private Dictionary<int, LandCell> _cells;

        internal Dungeon(int cell)
        {
            try
            {
                _cells = new Dictionary<int, LandCell>();
                // Keeps only the upper 16 bits, so adding a 16-bit neighbour id gives a full
                // landcell id.
                _landblock = (cell >> 16) << 16;
                _cells.Add(cell, new LandCell(cell));
                foreach (int lc in _cells[cell].VisibleCells)
                {
                    // Skips the starting cell if it lists itself, since Dictionary.Add would throw
                    // on a duplicate key.
                    if (_landblock + lc != cell)
                        _cells.Add(_landblock + lc, new LandCell(_landblock + lc));
                }
            }
            catch (NoSuchCellException nsce)
            {
                throw nsce;
            }
        }

        /// <summary>
        /// Reads a cell count at offset 4 of the landblock's data and loads cells numbered from
        /// 0x100 up; a count of 3 loads low ids 0x100, 0x101 and 0x102, skipping those already
        /// present.
        /// </summary>
        internal void LoadAll()
        {
            byte[] data = Dungeon.fs.GetCellFile(0xFFFE + _landblock);
            int numStructsWord179100 = System.BitConverter.ToInt32(data, 4);
            for (int i = 0; i < numStructsWord179100; i++)
            {
                int lc = i + _landblock + 256;
                if(!_cells.ContainsKey(lc))
                    _cells.Add(lc, new LandCell(lc));
            }
        }

        /// <summary>
        /// Loading the same id twice is a no-op, so callers need not check first.
        /// </summary>
        internal void LoadCell(int cell)
        {
            if (!_cells.ContainsKey(cell))
                _cells.Add(cell, new LandCell(cell));
        }

        internal int CellCount { get { return _cells.Count; } }

        /// <summary>
        /// Returns null rather than throwing for an id not loaded, which RefreshMap uses to find
        /// cells that still need radar lines.
        /// </summary>
        internal LandCell this[int cellId]
        {
            get 
            {
                if (_cells.ContainsKey(cellId))
                    return _cells[cellId];
                return null;
            }
        }

        internal System.Collections.ObjectModel.ReadOnlyCollection<int> LandcellIDs
        {
            // A new list built from the keys, so cells loaded later do not show up in a collection
            // already handed out.
            get { return new System.Collections.ObjectModel.ReadOnlyCollection<int>(new List<int>(_cells.Keys)); }
        }

        internal System.Collections.ObjectModel.ReadOnlyCollection<LandCell> Landcells
        {
            get { return new System.Collections.ObjectModel.ReadOnlyCollection<LandCell>(new List<LandCell>(_cells.Values)); }
        }

        /// <summary>
        /// Breadth-first search over the neighbour lists, starting at fromHere. It returns every
        /// reachable cell once, and loads a reached cell that is not already in _cells.
        /// </summary>
        internal System.Collections.ObjectModel.ReadOnlyCollection<LandCell> VisibleCells(int fromHere)
        {
            List<int> checkedCells = new List<int>();

            Queue<int> cellsToCheck = new Queue<int>();
            cellsToCheck.Enqueue(fromHere);
            while (cellsToCheck.Count > 0)
            {
                int current = cellsToCheck.Dequeue();
                checkedCells.Add(current);
                int temp;
                // The starting cell must already be loaded, since this[current] is null for an
                // unknown id; each neighbour is loaded before it is queued, so every later
                // dequeued id is present.
                foreach (int i in this[current].VisibleCells)
                {
                    temp = _landblock + i;
                    LoadCell(temp);
                    // The two checks keep a cell from being queued twice, so each id appears once
                    // in checkedCells.
                    if (!cellsToCheck.Contains(temp) && !checkedCells.Contains(temp))
                        cellsToCheck.Enqueue(temp);
                }
            }

            List<LandCell> tempList = new List<LandCell>();
            foreach (int i in checkedCells)
            {
                tempList.Add(_cells[i]);
            }

            return new System.Collections.ObjectModel.ReadOnlyCollection<LandCell>(tempList);
        }

        /// <summary>
        /// File service filter used by LoadAll, fetched once from the current core.
        /// </summary>
        internal static FileService fs = CoreManager.Current.Filter<FileService>();
    }

    /// <summary>
    /// A world-space point with floor and wall flags that can only be set, never cleared, so a
    /// vertex shared by several surfaces keeps every flag any of them gave it.
    /// </summary>
    class Vertex
    {
        private double _x;
        private double _y;
        private double _z;
        private bool _isFloor;
        private bool _isWall;

        internal Vertex(double x, double y, double z)
        {
            _x = x;
            _y = y;
            _z = z;
            _isFloor = false;
            _isWall = false;
        }

        internal double X { get { return _x; } }
        internal double Y { get { return _y; } }
        internal double Z { get { return _z; } }

        internal bool IsFloor { get { return _isFloor; } set { if(value == true) _isFloor = value; } }
        internal bool IsWall { get { return _isWall; } set { if (value == true) _isWall = value; } }
    }

    /// <summary>
    /// A map line between two vertices shared with the cell's vertex list.
    /// </summary>
    class Edge
    {
        internal Vertex Start;
        internal Vertex End;

        internal Edge(Vertex start, Vertex end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// A polygon that classes itself from its first three vertices and passes its class on to each
    /// vertex it holds.
    /// </summary>
    class Surface
    {
        internal List<Vertex> vertices;
        private bool _isWall;
        private bool _isFloor;
        private bool _isCeiling;

        internal Surface()
        {
            vertices = new List<Vertex>();
            _isWall = false;
            _isFloor = false;
            _isCeiling = false;
        }

        internal void AddVertex(Vertex toAdd)
        {
            vertices.Add(toAdd);
            // Takes the cross product of (v1 − v0) and (v2 − v0) as the normal; (tx²+ty²)/tz²
            // grows as the normal tilts away from Z, and a surface at or beyond the fixed
            // threshold, or with tz of zero, is a wall.
            if (vertices.Count == 3)
            {
                double tx, ty, tz;
                tx = ((vertices[1].Y - vertices[0].Y) * (vertices[2].Z - vertices[0].Z)) - ((vertices[2].Y - vertices[0].Y)*(vertices[1].Z - vertices[0].Z));
                ty = ((vertices[1].Z - vertices[0].Z) * (vertices[2].X - vertices[0].X)) - ((vertices[2].Z - vertices[0].Z)*(vertices[1].X - vertices[0].X));
                tz = ((vertices[1].X - vertices[0].X) * (vertices[2].Y - vertices[0].Y)) - ((vertices[2].X - vertices[0].X)*(vertices[1].Y - vertices[0].Y));

                _isWall = (tz == 0) || (((tx * tx) + (ty * ty)) / (tz * tz)) >= 1.265625;

                // Non-walls are split by which way the normal points: tz < 0 gives a ceiling and
                // tz > 0 a floor, so a level triangle with normal (0,0,1) is a floor.
                if (!_isWall)
                {
                    if (tz < 0)
                        _isCeiling = true;
                    else
                        _isFloor = true;
                }

                for (int i = 0; i < 3; i++)
                {
                    if(_isFloor)
                        vertices[i].IsFloor = true;
                    if (_isWall)
                        vertices[i].IsWall = true;
                }
            }

            // Vertices after the third take the class already decided; setting false has no effect
            // because the vertex setters ignore it.
            if (vertices.Count > 3)
            {
                toAdd.IsFloor = _isFloor;
                toAdd.IsWall = _isWall;
            }
        }

        internal bool IsWall { get { return _isWall; } }
        internal bool IsFloor { get { return _isFloor; } }
        internal bool IsCeiling { get { return _isCeiling; } }

        /// <summary>
        /// True when the point equals a vertex, lies within 0.01 of one on each axis, or lies on
        /// any side of the polygon; side tests need near-zero cross product, no opposite signs, and
        /// each offset component no longer than the side's.
        /// </summary>
        internal bool OnSurface(Vertex checkThis)
        {
            if (vertices.Contains(checkThis))
                return true;

            double x1, y1, z1, x2, y2, z2;

            for (int i = 0; i < vertices.Count; i++)
            { 
                x2 = (checkThis.X - vertices[i].X);
                y2 = (checkThis.Y - vertices[i].Y);
                z2 = (checkThis.Z - vertices[i].Z);
                
                if((Math.Abs(x2) <= 0.01) && (Math.Abs(y2) <= 0.01) && (Math.Abs(z2) <= 0.01))
                    return true;

                x1 = (vertices[(i + 1) % vertices.Count].X - vertices[i].X);
                y1 = (vertices[(i + 1) % vertices.Count].Y - vertices[i].Y);
                z1 = (vertices[(i + 1) % vertices.Count].Z - vertices[i].Z);

                if(Math.Abs((y1*z2 - y2*z1)) > 0.01)
                    continue;
                if(Math.Abs((x1*z2 - x2*z1)) > 0.01)
                    continue;
                if(Math.Abs((x1*y2 - x2*y1)) > 0.01)
                    continue;

                // Rules out points on the side's line but behind its start vertex; a point past
                // the far end fails the length checks below.
                if(((x1*x2) < -0.01) || ((y1*y2) < -0.01) || ((z1*z2) < -0.01))
                    continue;

                // For a side from (0,0,0) to (2,0,0) and the point (1,0,0), the cross terms are 0,
                // 2·1 is positive and 2 − 1 > −0.01 on X, so the point is on the side.
                if ((Math.Abs(x1) - Math.Abs(x2)) > -0.01)
                    if ((Math.Abs(y1) - Math.Abs(y2)) > -0.01)
                        if ((Math.Abs(z1) - Math.Abs(z2)) > -0.01)
                            return true;
            }

            return false;
        }
    }

    /// <summary>
    /// One dungeon cell read from its cell file and the matching part of a portal file, giving its
    /// neighbour ids, world offset, rotated vertices, surfaces, map edges and radar lines.
    /// </summary>
    class LandCell
    {
        private List<Vertex> _vertices;
        private List<Surface> _surfaces;
        private List<Edge> _lines;
        private List<RadarLine> _radarLines;
        private List<int> _visibleCells;

        private double _xOffset;
        private double _yOffset;
        private double _zOffset;

        private int _dungeonRef;
        private int _dungeonPart;

        private int _landCellId;

        private bool _visited;

        /// <summary>
        /// Recursion depth kept by ParseBSP.
        /// </summary>
        private static int depth = 0;

        internal static FileService fs = CoreManager.Current.Filter<FileService>();

        internal LandCell(int cellId)
        {
            _landCellId = cellId;

            _vertices = new List<Vertex>();
            _surfaces = new List<Surface>();
            _lines = new List<Edge>();
            _radarLines = new List<RadarLine>();
            _visibleCells = new List<int>();

            int ptr = 8;
            int dungeonPartId = -1;
            Vertex v;
            Surface temp;

            int typeSpecificCellCount;
            int commonBSPCellCount;
            int numVertsForSurfaces;


            bool stop = false;

            // A null read means the id has no cell, which Dungeon and RefreshMap catch to give up
            // on this cell.
            byte[] data = LandCell.fs.GetCellFile(cellId);

            if (data == null)
                throw new NoSuchCellException();

            byte numPortals = data[12];
            // Start of the neighbour id list; for numPortals 3 and data[13] of 2 it is 3·2 + 2·8 +
            // 48 = 70.
            int offsetIntoCell = (numPortals * 2) + (data[13] * 8) + 48;

            // The list starts with the 16-bit value at offset 0, then takes as many 16-bit entries
            // as the count at offset 14 gives.
            _visibleCells.Add((int)BitConverter.ToInt16(data, 0));

            for (int i = 0; i < BitConverter.ToInt16(data, 14); i++)
            {
                _visibleCells.Add((int)BitConverter.ToInt16(data, offsetIntoCell + (i * 2)));
            }

            _dungeonRef = (int)BitConverter.ToInt16(data, 16 + (numPortals * 2));
            _dungeonPart = (int)BitConverter.ToInt16(data, 18 + (numPortals * 2));

            float w, x, y, z;

            // w, x, y and z are read as a quaternion that rotates the part's vertices; the offsets
            // after them place the part in the world.
            w = BitConverter.ToSingle(data, 0 + 32 + (numPortals * 2));
            x = BitConverter.ToSingle(data, 4 + 32 + (numPortals * 2));
            y = BitConverter.ToSingle(data, 8 + 32 + (numPortals * 2));
            z = BitConverter.ToSingle(data, 12 + 32 + (numPortals * 2));

            _xOffset = BitConverter.ToSingle(data, 20 + (numPortals * 2));
            _yOffset = BitConverter.ToSingle(data, 24 + (numPortals * 2));
            _zOffset = BitConverter.ToSingle(data, 28 + (numPortals * 2));
            
            
            // Part records are read in sequence until the one numbered _dungeonPart; ptr starts at
            // 8 and is moved past each earlier record in full.
            data = LandCell.fs.GetPortalFile(0xD000000 + _dungeonRef);

            while (stop != true)
            {
                dungeonPartId = System.BitConverter.ToInt32(data, ptr);
                if (dungeonPartId == _dungeonPart)
                    stop = true;
                commonBSPCellCount = System.BitConverter.ToInt32(data, ptr + 4);
                typeSpecificCellCount = System.BitConverter.ToInt32(data, ptr + 8);
                numVertsForSurfaces = System.BitConverter.ToInt16(data, ptr + 12);
                int vertexArraySize = System.BitConverter.ToInt32(data, ptr + 20);
                ptr = ptr + 24;
                // Each vertex record is 28 bytes plus 8 per count stored at its offset 2, and only
                // the matching part's vertices are kept.
                for (int i = 0; i < vertexArraySize; i++)
                {
                    if (dungeonPartId == _dungeonPart)
                    {
                        double x1 = BitConverter.ToSingle(data, 4 + ptr);
                        double y1 = BitConverter.ToSingle(data, 8 + ptr);
                        double z1 = BitConverter.ToSingle(data, 12 + ptr);

                        //This does the calculation for us without using the Quaternion class
                        double xx = x1 * (1f - (2f * (y * y)) - (2f * (z * z))) + y1 * (2f * x * y - 2f * w * z);
                        // Applies only the X and Y rows of the quaternion's rotation matrix to x1
                        // and y1, leaving z unrotated; for a 90° turn about Z (w = z ≈ 0.707) this
                        // gives xx = −y1 and yy = x1, so (1,0) becomes (0,1).
                        double yy = x1 * (2f * x * y + 2f * w * z) + y1 * (1f - (2f * (x * x)) - 2f * (z * z));

                        //Add the vertex to the global array
                        v = new Vertex(_xOffset + xx, _yOffset + yy, _zOffset + z1);
                        _vertices.Add(v);
                    }
                    ptr += 28 + (int)(BitConverter.ToInt16(data, ptr + 2) * 8);
                }

                for (int i = 0; i < commonBSPCellCount; i++)
                {
                    
                    // Each polygon has a 12-byte header with its vertex count at offset 2 and a
                    // type at offset 3, then 2 bytes per vertex index, plus one byte per vertex
                    // unless the type is 4.
                    int numOfVerts = (int)data[ptr + 2];
                    int type = (int)data[ptr + 3];
                    ptr += 12;
                    if (_dungeonPart == dungeonPartId && type != 4)
                    {
                        temp = new Surface();
                        for (int j = 0; j < numOfVerts; j++)
                        {
                            // Indices point into _vertices, which holds only the matching part's
                            // vertices since earlier parts add none.
                            temp.AddVertex(_vertices[(int)BitConverter.ToInt16(data, ptr)]);
                            ptr += 2;
                        }
                        _surfaces.Add(temp);
                    }
                    else
                        ptr += 2 * numOfVerts;
                    if (type != 4)
                        ptr += numOfVerts;
                }
                // Marks vertices lying on any floor surface as floor, so wall sides meeting the
                // floor at points that are not floor corners still qualify as edges; before the
                // matching part _vertices is empty and this does nothing.
                for (int i = 0; i < _vertices.Count; i++)
                {
                    if (!_vertices[i].IsFloor)
                    {
                        foreach (Surface s in _surfaces)
                        {
                            if (s.IsFloor)
                                if (s.OnSurface(_vertices[i]))
                                {
                                    _vertices[i].IsFloor = true;
                                    break;
                                }
                        }
                    }
                }

                ptr += numVertsForSurfaces * 2;

                // The matching part ends the loop here, so its trees and trailing data are never
                // read.
                if (_dungeonPart == dungeonPartId)
                    break;

                // Parts are aligned to 4 bytes before the trees are walked.
                while (ptr % 4 != 0)
                    ptr++;

                // ParseBSP is called only to move ptr past each tree; the type argument selects
                // which optional blocks the nodes carry.
                ParseBSP(data, ref ptr, 2);

                for (int i = 0; i < typeSpecificCellCount; i++)
                {
                    int numOfVerts = data[ptr + 2];
                    int type = data[ptr + 3];
                    ptr += 12;
                    ptr += numOfVerts * 2;
                    if (type != 4)
                        ptr += numOfVerts;
                }

                ParseBSP(data, ref ptr, 1);

                // A zero here means no third tree follows, so only the 4-byte marker is skipped.
                if (BitConverter.ToInt32(data, ptr) != 0)
                {
                    ptr += 4;
                    ParseBSP(data, ref ptr, 0);
                }
                else
                    ptr += 4;

                while (ptr % 4 != 0)
                    ptr++;
            }

            
            // An edge is kept only where a wall side's two ends both carry floor and wall flags,
            // the outline where walls meet floor.
            foreach(Surface s in _surfaces)
            {
                if (s.IsWall)
                {
                    for (int i = 0; i < s.vertices.Count; i++)
                    {
                        if (s.vertices[i].IsFloor && s.vertices[(i + 1) % s.vertices.Count].IsFloor && s.vertices[i].IsWall && s.vertices[(i + 1) % s.vertices.Count].IsWall)
                            _lines.Add(new Edge(s.vertices[i], s.vertices[(i + 1) % s.vertices.Count]));
                    }
                }
            }
        }

        /// <summary>
        /// Moves ptr past one tree node and its children recursively; PORT nodes carry two children
        /// and a list, LEAF nodes end the branch with extra data only for type 1, listed node kinds
        /// carry one or two children, and any other value is taken as a 20-byte node without
        /// children.
        /// </summary>
        private void ParseBSP(byte[] data, ref int ptr, int type)
        {
            depth++;
            uint b = BitConverter.ToUInt32(data, ptr);
            int numStructs;
            switch (b)
            {
                case 0x504F5254: //PORT
                    ptr += 20;
                    ParseBSP(data, ref ptr, type);
                    ParseBSP(data, ref ptr, type);
                    // Types 1 and 2 carry 16 more bytes on PORT nodes before the two counts that
                    // size the trailing 2-byte and 4-byte lists.
                    if (type == 1 || type == 2)
                        ptr += 16;
                    numStructs = BitConverter.ToInt32(data, ptr);
                    int hertz2184 = BitConverter.ToInt32(data, ptr + 4);
                    ptr += (8 + (numStructs * 2) + (hertz2184 * 4));
                    depth--;
                    return;
                case 0x4C454146: //LEAF
                    ptr += 8;
                    if (type != 1)
                    {
                        depth--;
                        return;
                    }
                    numStructs = BitConverter.ToInt32(data, ptr + 20);
                    ptr += (24 + (numStructs * 2));
                    depth--;
                    return;
                case 0x4250496E:
                case 0x42506E6E:
                case 0x4270494E:
                case 0x42706E4E:
                    ptr += 20;
                    ParseBSP(data, ref ptr, type);
                    break;
                case 0x4250494E:
                case 0x42506E4E:
                    ptr += 20;
                    ParseBSP(data, ref ptr, type);
                    ParseBSP(data, ref ptr, type);
                    break;
                default:
                    ptr += 20;
                    break;
            }
            // Types 0 and 1 carry 16 extra bytes after each non-leaf, non-PORT node, and type 0
            // then a 2-byte list prefixed by its count.
            if (type == 0 || type == 1)
                ptr += 16;
            if (type == 0)
            {
                numStructs = BitConverter.ToInt32(data, ptr);
                ptr += (4 + (numStructs * 2));
            }
            depth--;
        }

        /// <summary>
        /// These wrap the live lists, so they reflect later changes but cannot change them.
        /// </summary>
        internal System.Collections.ObjectModel.ReadOnlyCollection<Vertex> Vertices { get { return new System.Collections.ObjectModel.ReadOnlyCollection<Vertex>(_vertices); } }
        internal System.Collections.ObjectModel.ReadOnlyCollection<Surface> Surfaces { get { return new System.Collections.ObjectModel.ReadOnlyCollection<Surface>(_surfaces); } }
        internal System.Collections.ObjectModel.ReadOnlyCollection<Edge> Edges { get { return new System.Collections.ObjectModel.ReadOnlyCollection<Edge>(_lines); } }
        internal System.Collections.ObjectModel.ReadOnlyCollection<int> VisibleCells { get { return new System.Collections.ObjectModel.ReadOnlyCollection<int>(_visibleCells); } }

        internal int ID { get { return _landCellId; } }
        internal int DungeonReference { get { return _dungeonRef; } }
        internal int DungeonPart { get { return _dungeonPart; } }

        internal double XOffset { get { return _xOffset; } }
        internal double YOffset { get { return _yOffset; } }
        internal double ZOffset { get { return _zOffset; } }

        /// <summary>
        /// Duplicates are ignored, so SetRadarType touches each line once.
        /// </summary>
        internal void AddRadarLine(RadarLine thisLine)
        {
            if (!_radarLines.Contains(thisLine))
                _radarLines.Add(thisLine);
        }

        internal bool Visited { get { return _visited; } set { _visited = value; } }

        internal void SetRadarType(RadarLineType newType)
        {
            foreach (RadarLine line in _radarLines)
                line.Type = newType;
        }

        /// <summary>
        /// RefreshMap uses this to skip cells whose lines were already added.
        /// </summary>
        internal bool GotRadarLines { get { return _radarLines.Count > 0; } }
    }

    class NoSuchCellException : Exception
    {
        public NoSuchCellException()
        {
        }
    }
}

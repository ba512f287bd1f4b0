/*
 * Talks to a remote minimap server and reads dungeon cell geometry for the radar. Comms turns each
 * request into a queued command with key/value fields. For each request it starts one thread,
 * which dequeues the next item, POSTs it form-encoded and passes the reply text to
 * CommsReceivedEventArgs; that class splits the reply into a command line and colon-separated
 * fields before Received is raised. LandCell loads a cell's header through the Decal file service
 * and finds its dungeon part in the matching portal file. It rebuilds that part's vertices in
 * world position and its surfaces, marks vertices that lie on floor surfaces, and collects wall
 * edges whose ends are flagged both floor and wall. Vertex holds one transformed point whose floor
 * and wall flags can be set but never cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;
using System.Threading;
using System.Web;

using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Vallara.DecalPlugins.RadarService;


namespace Vallara.DecalPlugins.MiniMap
{
    class RadarHandler
    {
        public RadarHandler()
        {
        }
    }


    /// <summary>
    /// Thrown by the LandCell constructor when the file service returns no data for the requested
    /// cell id.
    /// </summary>
    class NoSuchCellException : Exception { }

    // This class stores the data that is transferred over the Communicator.
    public class CommsReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The first line of the reply becomes Command, and each later line is split at its first
        /// colon, so "sNote:a:b" yields key sNote and value "a:b". A line with no colon, or one
        /// that starts with a colon, is stored whole as a key with a null value. An empty reply
        /// leaves Command null and Content empty, and a repeated key makes Dictionary.Add throw.
        /// </summary>
        internal CommsReceivedEventArgs(string commsData)
        {
            StringReader sr = new StringReader(commsData);

            string Line;

            CommsData data = new CommsData();
            data.Command = sr.ReadLine();
            data.Content = new Dictionary<string, string>();
            // Raw keeps the whole reply, including the command line, alongside the parsed form.
            data.Raw = commsData;
            // Data is assigned before the loop because the loop adds entries through Data.Content,
            // the dictionary created just above.
            Data = data;

            Line = sr.ReadLine();
            while (Line != null)
            {
                // Requiring index 1 or more means a stored key split at a colon is never empty.
                if (Line.IndexOf(':') >= 1)
                {
                    Data.Content.Add(
                        Line.Remove(Line.IndexOf(':')),
                        Line.Remove(0, Line.IndexOf(':') + 1));
                }
                else
                {
                    Data.Content.Add(Line, null);
                }
                Line = sr.ReadLine();
            }
        }

        public CommsData Data { get; private set; }
    }

    // Handles the low level bits of communication with the server
    static internal class Comms
    {
        // MINIMAP_URL, where it is set, points the plugin at another server.
        private static readonly string Url = Environment.GetEnvironmentVariable("MINIMAP_URL") ?? "http://www.minimap-server.example/ac/minimap.php";

        /// <summary>
        /// Raised on the worker thread that made the request, not the caller's thread, with a null
        /// sender, and only for requests whose reply was read and parsed without an exception.
        /// </summary>
        static public event EventHandler<CommsReceivedEventArgs> Received;

        // Stores communications waiting to be sent
        private readonly static Queue<CommsData> PendingUpload = new Queue<CommsData>();

        // Adds a piece of text to the upload queue
        internal static void Upload(string text)
        {
            string command;
            Dictionary<string, string> content;

            command = "upload";
            content = new Dictionary<string, string>();
            content.Add("content", text);

            Send(command, content);
        }

        internal static void Connect()
        {
            string command;
            Dictionary<string, string> content;

            command = "connect";
            content = new Dictionary<string, string>();
            // Name and server are read from the CharacterFilter at call time; every request except
            // upload carries sName and sServer.
            content.Add("sName", CoreManager.Current.CharacterFilter.Name);
            content.Add("sServer", CoreManager.Current.CharacterFilter.Server);
            content.Add("iPopulation", CoreManager.Current.CharacterFilter.ServerPopulation.ToString());
            // ToString(4) renders all four version parts, for example 1.2.0.0.
            content.Add("sVersion", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4));

            Send(command, content);
        }

        internal static void Disconnect()
        {
            string command;
            Dictionary<string, string> content;

            command = "disconnect";
            content = new Dictionary<string, string>();

            content.Add("sName", CoreManager.Current.CharacterFilter.Name);
            content.Add("sServer", CoreManager.Current.CharacterFilter.Server);

            Send(command, content);
        }

        internal static void GetNotes(uint landcell)
        {
            string command;
            Dictionary<string, string> content;

            command = "getnotes";
            content = new Dictionary<string, string>();

            content.Add("sName", CoreManager.Current.CharacterFilter.Name);
            content.Add("sServer", CoreManager.Current.CharacterFilter.Server);
            // The landcell id is sent as an unsigned decimal, so 0x01D90108 travels as 30998792.
            content.Add("iLandcell", landcell.ToString());

            Send(command, content);
        }

        internal static void AddNote(uint landcell, double x, double y, double z, string type, string note)
        {
            string command;
            Dictionary<string, string> content;

            command = "addnote";
            content = new Dictionary<string, string>();
            content.Add("sName", CoreManager.Current.CharacterFilter.Name);
            content.Add("sServer", CoreManager.Current.CharacterFilter.Server);
            content.Add("iLandcell", landcell.ToString());
            // double.ToString uses the current culture, so the decimal separator follows the
            // user's locale.
            content.Add("dX", x.ToString());
            content.Add("dY", y.ToString());
            content.Add("dZ", z.ToString());
            content.Add("sType", type);
            content.Add("sNote", note);

            Send(command, content);
        }


        // Sends a communication to the server
        private static void Send(string command, Dictionary<string, string> content)
        {
            CommsData newData;

            newData = new CommsData();
            newData.Command = command;
            newData.Content = content;
            // The queue is locked because posting threads dequeue from it concurrently with later
            // Send calls.
            lock (PendingUpload) { PendingUpload.Enqueue(newData); }

            ThreadStart start;
            Thread thread;

            // Each thread dequeues whatever is at the head of the queue, so the thread started
            // here may post an earlier request, and requests can reach the server in any order.
            start = new ThreadStart(ThreadPost);
            thread = new Thread(start);
            thread.Start();
        }

        // Handles the posting, on a seperate thread
        private static void ThreadPost()
        {
            Stream dataOut;
            System.Net.WebRequest request;
            System.Net.WebResponse response;
            byte[] out_Bytes;
            CommsData thisPost;

            // Any exception in dequeueing, the HTTP exchange, parsing or a Received handler ends
            // this thread without a further signal, so that request raises no event.
            try
            {
                // Each thread takes exactly one item; one thread per Send keeps enqueues and
                // dequeues matched.
                lock (PendingUpload) { thisPost = PendingUpload.Dequeue(); }
                // The command rides in the query string, for example ?addnote, while the fields go
                // in the POST body.
                request = System.Net.WebRequest.Create(Url + "?" + thisPost.Command);
                request.Method = "POST";
                StringBuilder content = new StringBuilder();
                foreach (string key in thisPost.Content.Keys)
                {
                    // Keys and values are URL-encoded, and each pair is prefixed with an
                    // ampersand, so {content: "a b"} builds "&content=a+b".
                    content.Append("&" + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(thisPost.Content[key]));
                }
                // Dropping the first character removes the leading ampersand, giving
                // "content=a+b".
                string sout = content.ToString().Remove(0, 1);
                out_Bytes = System.Text.Encoding.UTF8.GetBytes(sout);
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the UTF-8 byte count, not the character count, and it is set
                // before the request stream is opened.
                request.ContentLength = out_Bytes.Length;
                dataOut = request.GetRequestStream();
                dataOut.Write(out_Bytes, 0, out_Bytes.Length);
                dataOut.Close();

                // GetResponse blocks this worker thread until the server replies; the whole reply
                // is then read as one string.
                response = request.GetResponse();
                dataOut = response.GetResponseStream();

                StreamReader reader = new StreamReader(dataOut);

                string ret = reader.ReadToEnd();

                reader.Close();
                dataOut.Close();
                response.Close();

                // Copying the delegate first means a handler unsubscribing between the null check
                // and the call cannot cause a null invocation.
                EventHandler<CommsReceivedEventArgs> handler = Received;
                if (handler != null)
                {
                    handler(null, new CommsReceivedEventArgs(ret));
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// LandCell passes the same Vertex objects from its list to each Surface it builds.
    /// </summary>
    class Vertex
    {
        internal Vertex(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
            isFloor = false;
            isWall = false;
        }

        internal float X { get; private set; }
        internal float Y { get; private set; }
        internal float Z { get; private set; }

        bool isFloor;
        /// <summary>
        /// The setter only turns the flag on, so assigning false leaves a flag that is already set
        /// unchanged; the same holds for IsWall.
        /// </summary>
        internal bool IsFloor { get { return isFloor; } set { if (value) { isFloor = true; } } }

        bool isWall;
        internal bool IsWall { get { return isWall; } set { if (value) { isWall = true; } } }

        public override string ToString()
        {
            // Rounds each coordinate to three places and shows F or W when a flag is set and f or
            // w when it is not, so a floor-only point at (1.23456, 2, 3) prints "1.235,2,3 (Fw)".
            return (Math.Round(this.X, 3) + "," + Math.Round(this.Y, 3) + "," + Math.Round(this.Z, 3) + " (" + (isFloor ? "F" : "f") + (isWall ? "W" : "w") + ")");
        }
    }

   
    /// <summary>
    /// All geometry is built in the constructor; the collection properties afterward give read-only
    /// views over the lists this class keeps.
    /// </summary>
    class LandCell
    {
        static internal Decal.Filters.FileService fs = CoreManager.Current.Filter<Decal.Filters.FileService>();

        /// <summary>
        /// Tracks ParseBSP recursion; every exit path undoes its increment, so it returns to its
        /// prior value after each top-level call.
        /// </summary>
        static private int depth = 0;

        List<Vertex> _vertices;
        List<Surface> _surfaces;
        List<Edge> _lines;
        List<RadarLine> _radarLines;
        List<uint> _visibleCells;

        /// <summary>
        /// Min and max heights are kept in part-local units before _zOffset is added; MaxZ and MinZ
        /// add the offset back.
        /// </summary>
        float _maxZ = float.MinValue;
        float _minZ = float.MaxValue;
        float _maxFloor = float.MinValue;

        float _xOffset;
        float _yOffset;
        float _zOffset;
        int _dungeonRef;
        int _dungeonPart;
        uint _landCellId;
        bool _visited;

        internal LandCell(uint cellId)
        {
            _landCellId = cellId;

            _vertices = new List<Vertex>();
            _surfaces = new List<Surface>();
            _lines = new List<Edge>();
            _radarLines = new List<RadarLine>();
            _visibleCells = new List<uint>();

            Vertex v_temp;
            Surface surface;
            int _startPointer = 8;
            int _cellId = -1;
            int _vertexCount, _polyCount, _portalCount;
            float Rx, Ry;
            int textures;
            int verts;
            bool _nextLandblock = false;

            byte[] _cellData = fs.GetCellFile((int)cellId);
            if (_cellData == null)
            {
                throw new NoSuchCellException();
            }

            // Count byte at 12 and flags byte at 13; the visible-cell list starts after 48 bytes
            // plus 2 per counted entry and 8 per flag value, so count 3 and flags 1 give 6 + 8 +
            // 48 = 62.
            byte byFlags = _cellData[13];
            int NumCells = _cellData[12];
            int _startCell = NumCells * 2 + byFlags * 8 + 48;

            // The short at offset 0 comes first, followed by as many shorts from _startCell as the
            // short at offset 14 gives.
            _visibleCells.Add((uint)BitConverter.ToInt16(_cellData, 0));
            for (int i = 0; i < BitConverter.ToInt16(_cellData, 14); i++)
            {
                _visibleCells.Add((uint)BitConverter.ToInt16(_cellData, _startCell + i * 2));
            }

            // Every later header field shifts by two bytes per counted entry.
            _dungeonRef = BitConverter.ToInt16(_cellData, 16 + NumCells * 2);
            _dungeonPart = BitConverter.ToInt16(_cellData, 18 + NumCells * 2);

            _xOffset = BitConverter.ToSingle(_cellData, 20 + NumCells * 2);
            _yOffset = BitConverter.ToSingle(_cellData, 24 + NumCells * 2);
            _zOffset = BitConverter.ToSingle(_cellData, 28 + NumCells * 2);

            // These four floats act below as a rotation quaternion with nx1 as the scalar part and
            // nx2 to nx4 as the vector part.
            float nx1 = BitConverter.ToSingle(_cellData, 32 + NumCells * 2);
            float nx2 = BitConverter.ToSingle(_cellData, 36 + NumCells * 2);
            float nx3 = BitConverter.ToSingle(_cellData, 40 + NumCells * 2);
            float nx4 = BitConverter.ToSingle(_cellData, 44 + NumCells * 2);

            /*
             * Second part
             */

            _cellData = fs.GetPortalFile(0x0D000000 + _dungeonRef);

            int orientationType;

            while (!_nextLandblock)
            {
                // Parts are read in order from byte 8 up to and including the one whose id matches
                // _dungeonPart; earlier parts are parsed only to find where the next one starts.
                _cellId = BitConverter.ToInt32(_cellData, _startPointer);

                if (_cellId == _dungeonPart)
                {
                    _nextLandblock = true;
                }

                _polyCount = BitConverter.ToInt32(_cellData, _startPointer + 4);
                _portalCount = BitConverter.ToInt32(_cellData, _startPointer + 8);
                
                orientationType = BitConverter.ToInt16(_cellData, _startPointer + 12);
                _vertexCount = BitConverter.ToInt32(_cellData, _startPointer + 20);
                _startPointer += 24;

                for (int j = 0; j < _vertexCount; j++)
                {
                    if (_cellId == _dungeonPart)
                    {
                        float sx = BitConverter.ToSingle(_cellData, _startPointer + 4);
                        float sy = BitConverter.ToSingle(_cellData, _startPointer + 8);
                        float sz = BitConverter.ToSingle(_cellData, _startPointer + 12);

                        if (sz < _minZ)
                        {
                            _minZ = sz;
                        }

                        if (sz > _maxZ)
                        {
                            _maxZ = sz;
                        }

                        // Uses the first two rows of the quaternion's rotation matrix on sx and sy
                        // only; sz adds nothing to X or Y and is just shifted. Identity (1,0,0,0)
                        // keeps (sx, sy), while nx1 = nx4 = √½ turns it into (-sy, sx), a quarter
                        // turn.
                        Rx = sx * (1 - 2 * nx3 * nx3 - 2 * nx4 * nx4) + sy * (2 * nx2 * nx3 - 2 * nx1 * nx4);
                        Ry = sx * (2 * nx2 * nx3 + 2 * nx1 * nx4) + sy * (1 - 2 * nx2 * nx2 - 2 * nx4 * nx4);
                        v_temp = new Vertex(
                            _xOffset + Rx,
                            _yOffset + Ry,
                            _zOffset + sz
                            );

                        _vertices.Add(v_temp);
                    }

                    // Every vertex record, kept or not, spans 28 bytes plus 8 per entry counted by
                    // its short at +2, so the pointer stays on record boundaries.
                    _startPointer += 28 + BitConverter.ToInt16(_cellData, _startPointer + 2) * 8;
                }
                for (int i = 0; i < _polyCount; i++)
                {
                    // Each polygon has a 12-byte header with the vertex count at +2 and a value at
                    // +3, then one 2-byte index per vertex, plus one more byte per vertex when
                    // that value is not 4.
                    verts = (int)_cellData[_startPointer + 2];
                    textures = (int)_cellData[_startPointer + 3];
                    _startPointer += 12;
                    // Indices point into _vertices, which holds only the matching part's vertices.
                    // A 4-vertex polygon with value 2 spans 12 + 8 + 4 = 24 bytes; with value 4 it
                    // spans 20 and yields no surface.
                    if (_dungeonPart == _cellId && textures != 4)
                    {
                        surface = new Surface();
                        for (int j = 0; j < verts; j++)
                        {
                            surface.AddVertex(_vertices[BitConverter.ToInt16(_cellData, _startPointer)]);
                            _startPointer += 2;
                        }
                        _surfaces.Add(surface);
                    }
                    else
                    {
                        _startPointer += 2 * verts;
                    }

                    if (textures != 4)
                    {
                        _startPointer += verts;
                    }
                }
                // Marks a vertex as floor when any floor surface reports it lies on it; vertices
                // already marked are skipped, and the flag cannot be unset later.
                for (int i = 0; i < _vertices.Count; i++)
                {
                    if (!_vertices[i].IsFloor)
                    {
                        foreach (Surface s in _surfaces)
                        {
                            if (s.IsFloor && s.OnSurface(_vertices[i]))
                            {
                                _vertices[i].IsFloor = true;
                                break;
                            }
                        }
                    }
                }
                _startPointer += orientationType * 2;

                // Only parts before the target need their trees and portals skipped; reaching the
                // matching part ends the loop, since its data is already read.
                if (_dungeonPart != _cellId)
                {
                    // Trees start on a 4-byte boundary, so the pointer rounds up, for example from
                    // 45 to 48.
                    while (_startPointer % 4 != 0)
                    {
                        _startPointer++;
                    }

                    // Trees follow with type 2, then portal polygons in the polygon layout, a type
                    // 1 tree, and a type 0 tree only when the int after it is nonzero.
                    ParseBSP(_cellData, ref _startPointer, 2);

                    for (int i = 0; i < _portalCount; i++)
                    {
                        verts = (int)_cellData[_startPointer + 2];
                        textures = (int)_cellData[_startPointer + 3];
                        _startPointer += 12;

                        _startPointer += verts * 2;
                        if (textures != 4)
                        {
                            _startPointer += verts;
                        }
                    }

                    ParseBSP(_cellData, ref _startPointer, 1);

                    if (BitConverter.ToInt32(_cellData, _startPointer) != 0)
                    {
                        _startPointer += 4;
                        ParseBSP(_cellData, ref _startPointer, 0);
                    }
                    else
                    {
                        _startPointer += 4;
                    }

                    while (_startPointer % 4 != 0)
                    {
                        _startPointer++;
                    }
                }
                else
                {
                    break;
                }
            }

            // Now find the floor->wall lines

            foreach(Surface s1 in _surfaces)
            {
                // The modulo wraps the last vertex back to the first, so in a four-vertex wall li
                // = 3 pairs vertex 3 with vertex 0.
                if (s1.IsWall)
                {
                    for (int li = 0; li < s1.Vertices.Count; li++)
                    {
                        if(s1.Vertices[li].IsFloor
                        && s1.Vertices[(li + 1) % s1.Vertices.Count].IsFloor
                        && s1.Vertices[li].IsWall
                        && s1.Vertices[(li + 1) % s1.Vertices.Count].IsWall )
                        {
                            _lines.Add(new Edge(s1.Vertices[li], s1.Vertices[(li + 1) % s1.Vertices.Count]));
                        }
                    }
                }
            }

            // Vertex Z already includes _zOffset, so MaxFloor starts at the offset lowest height,
            // rises to the highest floor vertex and needs no further offset, unlike MaxZ and MinZ.
            _maxFloor = _minZ + ZOffset;
            foreach (Vertex v in _vertices)
            {
                if (v.IsFloor && v.Z > _maxFloor)
                {
                    _maxFloor = v.Z;
                }
            }
        }

        /// <summary>
        /// Each call wraps the live list in a new read-only view, which reflects later changes to
        /// that list.
        /// </summary>
        internal ReadOnlyCollection<Vertex> Vertices
        {
            get
            {
                return new ReadOnlyCollection<Vertex>(_vertices);
            }
        }

        internal ReadOnlyCollection<Surface> Surfaces
        {
            get
            {
                return new ReadOnlyCollection<Surface>(_surfaces);
            }
        }

        internal ReadOnlyCollection<Edge> Edges
        {
            get
            {
                return new ReadOnlyCollection<Edge>(_lines);
            }
        }

        internal ReadOnlyCollection<uint> VisibleCells
        {
            get
            {
                return new ReadOnlyCollection<uint>(_visibleCells);
            }
        }

        internal uint ID
        {
            get { return _landCellId; }
        }

        internal int DungeonReference
        {
            get
            {
                return _dungeonRef;
            }
        }

        internal int DungeonPart
        {
            get
            {
                return _dungeonPart;
            }
        }

        internal float XOffset
        {
            get
            {
                return _xOffset;
            }
        }

        internal float YOffset
        {
            get
            {
                return _yOffset;
            }
        }

        internal float ZOffset
        {
            get
            {
                return _zOffset;
            }
        }

        internal float MaxZ
        {
            get
            {
                return _maxZ + _zOffset;
            }
        }

        internal float MinZ
        {
            get
            {
                return _minZ + _zOffset;
            }
        }

        internal float MaxFloor
        {
            get
            {
                return _maxFloor;
            }
        }

        internal void AddRadarLine(RadarLine thisLine)
        {
            // List.Contains compares with RadarLine's equality, so adding an equal line again
            // leaves one copy.
            if (!_radarLines.Contains(thisLine))
            {
                _radarLines.Add(thisLine);
            }
        }

        internal bool Visited
        {
            get
            {
                return _visited;
            }
            set
            {
                _visited = value;
            }
        }

        internal void SetRadarType(RadarLineType newType)
        {
            foreach (RadarLine l in _radarLines)
            {
                l.Type = newType;
            }
        }

        internal bool GotRadarLines
        {
            get
            {
                return _radarLines.Count > 0;
            }
        }

        /// <summary>
        /// Advances ptr past one tree node and its children, keeping nothing. The type argument
        /// picks which extra blocks nodes carry and is passed unchanged to every child.
        /// </summary>
        void ParseBSP(byte[] data, ref int ptr, int type)
        {
            depth++;
            uint node = BitConverter.ToUInt32(data, ptr);
            int _weenie;

            switch (node)
            {
                // Two children, an extra 16 bytes for types 1 and 2, then two counts whose arrays
                // take 2 and 4 bytes per entry; returning here bypasses the trailing blocks at the
                // end of the method.
                case 0x504F5254:
                    {
                        ptr += 20;
                        ParseBSP(data, ref ptr, type);
                        ParseBSP(data, ref ptr, type);
                        if (type == 1 || type == 2)
                        {
                            ptr += 16;
                        }
                        Int32 numPolySplitting = BitConverter.ToInt32(data, ptr);
                        Int32 numSphere = BitConverter.ToInt32(data, ptr + 4);
                        ptr += 8 + numPolySplitting * 2 + numSphere * 4;
                        depth--;
                        return;
                    }
                // Leaves take 8 bytes, except in type 1, where a count at +20 adds 24 more bytes
                // plus 2 per entry, so count 5 spans 8 + 24 + 10 = 42.
                case 0x4C454146:
                    {
                        ptr += 8;
                        if (type != 1)
                        {
                            depth--;
                            return;
                        }
                        _weenie = BitConverter.ToInt32(data, ptr + 20);
                        ptr += 24 + _weenie * 2;
                        depth--;
                        return;
                    }
                // These tags carry one child after their 20 bytes; the two tags below carry two.
                case 0x4250496E:
                case 0x42506E6E:
                case 0x4270494E:
                case 0x42706E4E:
                    {
                        ptr += 20;
                        ParseBSP(data, ref ptr, type);
                        break;
                    }
                case 0x4250494E:
                case 0x42506E4E:
                    {
                        ptr += 20;
                        ParseBSP(data, ref ptr, type);
                        ParseBSP(data, ref ptr, type);
                        break;
                    }
                // Any other tag is read as a childless 20-byte node.
                default:
                    {
                        ptr += 20;
                        break;
                    }
            }
            // Nodes that reach this point end with 16 bytes for types 0 and 1, and type 0 adds a
            // count with 2 bytes per entry, so a childless type 0 node with count 3 spans 20 + 16
            // + 4 + 6 = 46 bytes.
            if (type == 0 || type == 1)
            {
                ptr += 16;
            }
            if (type == 0)
            {
                Int32 numPoints = BitConverter.ToInt32(data, ptr);
                ptr += 4 + numPoints * 2;
            }
            depth--;
        }
    }
}

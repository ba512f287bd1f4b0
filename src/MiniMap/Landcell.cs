/*
 * Loads one cell's geometry from two binary files fetched through FileService. The cell file
 * supplies a visible-cell list, a part reference, a position offset and a rotation. The portal
 * file is then walked part by part until that part is found, and the recursive ParseBSP skips the
 * tree data of each earlier part. The matching part's vertices are rotated in x and y and then
 * offset. They are grouped into Surface polygons and marked as floor when they lie on a floor
 * surface. Wall sides whose two ends are both floor and wall vertices become Edge lines, and radar
 * lines attached later are kept per cell.
 */
using System;
using System.Collections.Generic;
using Decal.Filters;
using Decal.Adapter;

namespace MiniMap
{
    class Landcell
    {
        private List<Vertex> vertices;
        private List<Surface> surfaces;
        private List<Edge> lines;
        /// <summary>
        /// Duplicates are rejected by AddRadarLine, and SetRadarType updates every entry at once.
        /// </summary>
        private List<RadarService.RadarLine> radarLines;
        /// <summary>
        /// The first entry is the 16-bit value at offset 0 of the cell file, followed by the listed
        /// visible cells.
        /// </summary>
        private List<int> visibleCells;

        /// <summary>
        /// Translation added to each rotated vertex, read from the cell file.
        /// </summary>
        private double xOffset, yOffset, zOffset;

        private int dungeonRef;
        private int dungeonPart;
        private int landCell;
        private bool visited;

        /// <summary>
        /// Resolved once for the type and shared by every instance; each constructor call reads its
        /// files through it.
        /// </summary>
        static internal FileService fs = CoreManager.Current.Filter<FileService>();
        /// <summary>
        /// Static recursion counter shared by all instances. ParseBSP raises it on entry and lowers
        /// it on every exit path.
        /// </summary>
        private static int depth = 0;

        internal Landcell(int cellId)
        {
            landCell = cellId;
            vertices = new List<Vertex>();
            surfaces = new List<Surface>();
            lines = new List<Edge>();
            radarLines = new List<RadarService.RadarLine>();
            visibleCells = new List<int>();
            int ptr = 8;
            int currentPart = -1;
            Vertex tempVer;
            Surface tempSur;
            int numOfStandardGraphics, numOfDetailedGraphics, numOfVertices, numOfPortals;
            double x, y, z, xOut, yOut;
            int numOfVertex, type;
            bool finished = false;
            byte[] cell = fs.GetCellFile(cellId);

            if (cell == null)
            {
                // Reached when FileService returns null for the id, so no Landcell is ever built
                // without cell data.
                throw new NoSuchCellException();
            }

            byte drawingBSP = cell[12];
            // Each unit of cell[12] adds 2 bytes and each unit of cell[13] adds 8 bytes before the
            // visible-cell list. For example, 1 and 2 give 2 + 16 + 48 = 66.
            int visbleCellsStart = drawingBSP * 2 + cell[13] * 8 + 48;
            visibleCells.Add((int)BitConverter.ToInt16(cell, 0));
            // The count is the Int16 at offset 14 and is reread on every pass; a zero or negative
            // count adds nothing.
            for (int x1 = 0; x1 < (int)BitConverter.ToInt16(cell, 14); x1++)
            {
                visibleCells.Add((int)BitConverter.ToInt16(cell, visbleCellsStart + x1 * 2));
            }

            // Every field from offset 16 on shifts by 2 bytes per unit of drawingBSP, just like
            // the list start.
            dungeonRef = BitConverter.ToInt16(cell, 16 + drawingBSP * 2);
            dungeonPart = BitConverter.ToInt16(cell, 18 + drawingBSP * 2);
            float rw = BitConverter.ToSingle(cell, 32 + drawingBSP * 2);
            float rx = BitConverter.ToSingle(cell, 36 + drawingBSP * 2);
            float ry = BitConverter.ToSingle(cell, 40 + drawingBSP * 2);
            float rz = BitConverter.ToSingle(cell, 44 + drawingBSP * 2);
            xOffset = BitConverter.ToSingle(cell, 20 + drawingBSP * 2);
            yOffset = BitConverter.ToSingle(cell, 24 + drawingBSP * 2);
            zOffset = BitConverter.ToSingle(cell, 28 + drawingBSP * 2);
            byte[] portalFile = fs.GetPortalFile(0x0D000000 + dungeonRef);
            // Parts are laid out one after another from offset 8. If none matches, reading runs
            // past the array end and BitConverter throws.
            while (!finished)
            {
                currentPart = BitConverter.ToInt32(portalFile, ptr);
                if (currentPart == dungeonPart)
                {
                    finished = true;
                }
                numOfStandardGraphics = BitConverter.ToInt32(portalFile, ptr + 4);
                numOfDetailedGraphics = BitConverter.ToInt32(portalFile, ptr + 8);
                numOfPortals = BitConverter.ToInt16(portalFile, ptr + 12);
                numOfVertices = BitConverter.ToInt32(portalFile, ptr + 20);
                ptr += 24;

                //Vertices
                for (int i = 0; i < numOfVertices; i++)
                {
                    if (currentPart == dungeonPart)
                    {
                        x = BitConverter.ToSingle(portalFile, ptr + 4);
                        y = BitConverter.ToSingle(portalFile, ptr + 8);
                        z = BitConverter.ToSingle(portalFile, ptr + 12);
                        // Only the x/y block of the quaternion's rotation matrix is applied, and z
                        // passes through unrotated. With w=1 and the rest 0 the point is
                        // unchanged; with w=0 and rz=1 it becomes (-x, -y).
                        xOut = x * (1 - 2 * ry * ry - 2 * rz * rz) + y * (0 + 2 * rx * ry - 2 * rw * rz);
                        yOut = x * (0 + 2 * rx * ry + 2 * rw * rz) + y * (1 - 2 * rx * rx - 2 * rz * rz);
                        tempVer = new Vertex(xOffset + xOut, yOffset + yOut, zOffset + z);
                        vertices.Add(tempVer);
                    }
                    // Every vertex record is skipped whatever its part. A record whose Int16 at +2
                    // is 2 takes 28 + 16 = 44 bytes.
                    ptr += 28 + BitConverter.ToInt16(portalFile, ptr + 2) * 8;
                }

                //StandardObject
                for (int i = 0; i < numOfStandardGraphics; i++)
                {
                    numOfVertex = (int)portalFile[ptr + 2];
                    type = portalFile[ptr + 3];
                    ptr += 12;
                    // Type 4 polygons are never turned into surfaces.
                    if (dungeonPart == currentPart && type != 4)
                    {
                        tempSur = new Surface();
                        for (int j = 0; j < numOfVertex; j++)
                        {
                            tempSur.AddVertex(vertices[(int)BitConverter.ToInt16(portalFile, ptr)]);
                            ptr += 2;
                        }
                        surfaces.Add(tempSur);
                    }
                    else
                    {
                        ptr += 2 * numOfVertex;
                    }
                    // Only non-type-4 polygons carry one extra byte per vertex. Four vertices of
                    // type 0 take 12 + 8 + 4 = 24 bytes.
                    if (type != 4)
                    {
                        ptr += numOfVertex;
                    }
                }
                // A vertex becomes Floor if it lies on any floor surface. Vertices already flagged
                // are skipped, and the scan stops at the first hit.
                for (int i = 0; i < vertices.Count; i++)
                {
                    if (!vertices[i].Floor)
                    {
                        foreach (Surface su in surfaces)
                        {
                            if (su.Floor)
                            {
                                if (su.OnSurface(vertices[i]))
                                {
                                    vertices[i].Floor = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                //CellPortal
                ptr += numOfPortals * 2;

                // The loop ends here for the matching part, so its BSP data is never read;
                // everything below only skips earlier parts.
                if (dungeonPart == currentPart)
                {
                    break;
                }

                //Align
                while (ptr % 4 != 0)
                {
                    ptr++;
                }
                
                // The three trees are read in mode 2, then 1, then 0, and each mode selects a
                // different node layout in ParseBSP.
                ParseBSP(portalFile, ref ptr, 2);

                //DetailedObject
                for (int i = 0; i < numOfDetailedGraphics; i++)
                {
                    numOfVertex = (int)portalFile[ptr + 2];
                    type = portalFile[ptr + 3];
                    ptr += 12;
                    ptr += numOfVertex * 2;
                    if (type != 4)
                    {
                        ptr += numOfVertex;
                    }
                }

                ParseBSP(portalFile, ref ptr, 1);

                // A nonzero Int32 flag means a third tree follows; either way the 4-byte flag is
                // consumed.
                if (BitConverter.ToInt32(portalFile, ptr) != 0)
                {
                    ptr += 4;
                    ParseBSP(portalFile, ref ptr, 0);
                }
                else
                {
                    ptr += 4;
                }

                //Align
                while (ptr % 4 != 0)
                {
                    ptr++;
                }
            }

            foreach (Surface su in surfaces)
            {
                if (su.Wall)
                {
                    for (int i = 0; i < su.vertices.Count; i++)
                    {
                        // Each side runs from vertex i to the next one, wrapping at the end, so in
                        // a 4-vertex surface i=3 pairs with 0. A side is kept only if both ends
                        // are Floor and Wall.
                        if (su.vertices[i].Floor && su.vertices[(i + 1) % su.vertices.Count].Floor && su.vertices[i].Wall && su.vertices[(i + 1) % su.vertices.Count].Wall)
                        {
                            lines.Add(new Edge(su.vertices[i], su.vertices[(i + 1) % su.vertices.Count]));
                        }
                    }
                }
            }
        }

        #region PROPERTIES

        internal List<Vertex> Vertices
        {
            get
            {
                // Returns a new list each time, so callers can add or remove items without
                // changing the cell.
                return new List<Vertex>(vertices);
            }
        }

        internal List<Surface> Surfaces
        {
            get
            {
                return new List<Surface>(surfaces);
            }
        }

        internal List<Edge> Edges
        {
            get
            {
                return new List<Edge>(lines);
            }
        }

        internal List<int> VisibleCells
        {
            get
            {
                return new List<int>(visibleCells);
            }
        }

        internal int ID
        {
            get
            {
                return landCell;
            }
        }

        internal int DungeonReference
        {
            get
            {
                return dungeonRef;
            }
        }

        internal int DungeonPart
        {
            get
            {
                return dungeonPart;
            }
        }

        internal double XOffset
        {
            get
            {
                return xOffset;
            }
        }

        internal double YOffset
        {
            get
            {
                return yOffset;
            }
        }

        internal double ZOffset
        {
            get
            {
                return zOffset;
            }
        }

        internal void AddRadarLine(RadarService.RadarLine thisLine)
        {
            // Uses Contains, so a line equal to one already stored is ignored.
            if (!radarLines.Contains(thisLine))
            {
                radarLines.Add(thisLine);
            }
        }

        internal bool Visited
        {
            set
            {
                visited = value;
            }
            get
            {
                return visited;
            }
        }

        internal void SetRadarType(RadarService.RadarLineType newType)
        {
            foreach (RadarService.RadarLine temp in radarLines)
            {
                temp.Type = newType;
            }
        }

        internal bool GotRadarLines
        {
            get
            {
                // True once at least one radar line has been added.
                return radarLines.Count > 0;
            }
        }
        #endregion

        private void ParseBSP(byte[] data, ref int ptr, int type)
        {
            depth++;

            int numOfVertex;
            int count;
            // Each node starts with a 4-byte tag read as a little-endian UInt32 and compared
            // against the tags named in the case comments.
            switch (BitConverter.ToUInt32(data, ptr))
            {
                //PORT
                case 0x504F5254:
                    ptr += 20;
                    ParseBSP(data, ref ptr, type);
                    ParseBSP(data, ref ptr, type);
                    if (type == 2 || type == 1)
                    {
                        ptr += 16;
                    }
                    numOfVertex = BitConverter.ToInt32(data, ptr);
                    count = BitConverter.ToInt32(data, ptr + 4);
                    ptr += 8 + numOfVertex * 2 + count * 4;
                    depth--;
                    return;
                //LEAF
                case 0x4C454146:
                    ptr += 8;
                    // LEAF has 8 bytes in modes 0 and 2. In mode 1 it has 24 more plus 2 per count
                    // entry, with the count read at +20.
                    if (type != 1)
                    {
                        depth--;
                        return;
                    }
                    count = BitConverter.ToInt32(data, ptr + 20);
                    ptr += 24 + count * 2;
                    depth--;
                    return;
                //BPIn
                case 0x4250496E:
                //BPnn
                case 0x42506E6E:
                //BpIN
                case 0x4270494E:
                //BpnN
                case 0x42706E4E:
                    // These four tags have one child subtree after a 20-byte header.
                    ptr += 20;
                    ParseBSP(data, ref ptr, type);
                    break;
                //BPIN
                case 0x4250494E:
                //BPnN
                case 0x42506E4E:
                    ptr += 20;
                    ParseBSP(data, ref ptr, type);
                    ParseBSP(data, ref ptr, type);
                    break;
                //Unknown
                default:
                    // An unrecognised tag is skipped as a bare 20-byte header with no children.
                    ptr += 20;
                    break;
            }
            // After any node other than PORT or LEAF, modes 0 and 1 skip 16 more bytes. Mode 0
            // then also skips a counted Int16 list.
            if (type == 0 || type == 1)
            {
                ptr += 16;
            }

            if (type == 0)
            {
                count = BitConverter.ToInt32(data, ptr);
                ptr += 4 + count * 2;
            }
            depth--;
        }
    }
}

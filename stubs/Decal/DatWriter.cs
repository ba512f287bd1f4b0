// Host side of the FileService stand-in: writes cell and portal files into its folder in the layout
// that the plugin reads, for the example host and the tests. Not part of Decal.
using System.IO;

namespace Decal.Filters {
    /// <summary>
    /// A part of a portal file: vertices as x, y, z and polygons as lists of vertex indices.
    /// </summary>
    public class Part {
        public Part(int id, float[][] vertices, int[][] polygons) {
            Id = id;
            Vertices = vertices;
            Polygons = polygons;
        }

        public int Id { get; private set; }
        public float[][] Vertices { get; private set; }
        public int[][] Polygons { get; private set; }

        /// <summary>
        /// A room from (0, 0) to (length, width): floor, ceiling and four walls. The floor rises by
        /// rise along x, which makes it a ramp.
        /// </summary>
        public static Part Box(int id, float length, float width, float height, float rise) {
            return new Part(id, new float[][] {
                new float[] { 0, 0, 0 }, new float[] { length, 0, rise }, new float[] { length, width, rise }, new float[] { 0, width, 0 },
                new float[] { 0, 0, height }, new float[] { length, 0, rise + height }, new float[] { length, width, rise + height }, new float[] { 0, width, height }
            }, new int[][] {
                new int[] { 0, 1, 2, 3 }, new int[] { 4, 7, 6, 5 },
                new int[] { 0, 1, 5, 4 }, new int[] { 1, 2, 6, 5 }, new int[] { 2, 3, 7, 6 }, new int[] { 3, 0, 4, 7 }
            });
        }
    }

    public class DatWriter {
        private readonly string folder;

        public DatWriter(string folder) {
            this.folder = folder;
            Directory.CreateDirectory(Path.Combine(folder, "cell"));
            Directory.CreateDirectory(Path.Combine(folder, "portal"));
        }

        /// <summary>
        /// The landblock's info file: its cells are numbered from 0x0100.
        /// </summary>
        public void Landblock(uint landblock, int cellCount) {
            Write("cell", landblock + 0xFFFE, w => { w.Write(landblock + 0xFFFE); w.Write(cellCount); });
        }

        /// <summary>
        /// A dungeon cell: the part of a portal file it is built of, placed at offset (x, y, z) and
        /// turned by rotation (w, x, y, z), and the cells it sees besides itself. It gets one texture,
        /// and a portal for each cell it sees.
        /// </summary>
        public void Cell(uint id, ushort portalFile, ushort part, float[] offset, float[] rotation, params ushort[] visible) {
            Write("cell", id, w => {
                w.Write((ushort)id);
                w.Write(new byte[10]);
                w.Write((byte)1);
                w.Write((byte)visible.Length);
                w.Write((short)visible.Length);
                w.Write((short)0);
                w.Write(portalFile);
                w.Write(part);
                foreach (float f in offset) { w.Write(f); }
                foreach (float f in rotation) { w.Write(f); }
                w.Write(new byte[8 * visible.Length]);
                foreach (ushort cell in visible) { w.Write(cell); }
            });
        }

        /// <summary>
        /// Portal file 0x0D000000 + id with its parts in the order given, each followed by its BSP
        /// trees.
        /// </summary>
        public void PortalFile(ushort id, params Part[] parts) {
            Write("portal", 0x0D000000u + id, w => {
                w.Write(0x0D000000 + id);
                w.Write(parts.Length);
                foreach (Part part in parts) {
                    w.Write(part.Id);
                    w.Write(part.Polygons.Length);
                    w.Write(0);
                    w.Write(new byte[8]);
                    w.Write(part.Vertices.Length);
                    for (int i = 0; i < part.Vertices.Length; i++) {
                        // Index, one texture coordinate, position, normal, the coordinate.
                        w.Write((short)i);
                        w.Write((short)1);
                        foreach (float f in part.Vertices[i]) { w.Write(f); }
                        w.Write(new byte[12 + 8]);
                    }
                    for (int i = 0; i < part.Polygons.Length; i++) {
                        w.Write((short)i);
                        w.Write((byte)part.Polygons[i].Length);
                        w.Write((byte)0);
                        w.Write(new byte[8]);
                        foreach (int v in part.Polygons[i]) { w.Write((short)v); }
                        w.Write(new byte[part.Polygons[i].Length]);
                    }
                    Align(w);
                    Tree(w, 2);
                    Tree(w, 1);
                    w.Write(1);
                    Tree(w, 0);
                    Align(w);
                }
            });
        }

        /// <summary>
        /// A node that splits into two leaves, in the form of the tree type.
        /// </summary>
        private static void Tree(BinaryWriter w, int type) {
            w.Write(0x4250494E);
            w.Write(new byte[16]);
            for (int leaf = 0; leaf < 2; leaf++) {
                w.Write(0x4C454146);
                w.Write(leaf);
                if (type == 1) {
                    w.Write(new byte[20]);
                    w.Write(1);
                    w.Write((short)0);
                }
            }
            if (type == 0 || type == 1) { w.Write(new byte[16]); }
            if (type == 0) { w.Write(0); }
        }

        private static void Align(BinaryWriter w) {
            while (w.BaseStream.Position % 4 != 0) { w.Write((byte)0); }
        }

        private void Write(string kind, uint id, System.Action<BinaryWriter> body) {
            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(Path.Combine(folder, kind), id.ToString("X8"))))) {
                body(w);
            }
        }
    }
}

/*
 * Tests loading cells and dungeons from the example's sample dungeon, and how a surface is classed
 * from its vertices. The SampleFolder fixture writes the sample into a new temporary folder and
 * points the process's FileService at it before these tests run. Test parallelization is off for
 * the assembly because that folder setting is shared process-wide.
 */
using System.IO;
using System.Linq;
using Decal.Adapter;
using Decal.Filters;
using Vallara.DecalPlugins.MiniMap.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vallara.DecalPlugins.MiniMap.Tests {
    /// <summary>
    /// The example's sample dungeon, served by the one FileService of this process.
    /// </summary>
    public class SampleFolder {
        /// <summary>
        /// A random name gives each fixture its own folder, so files from earlier runs are not
        /// read.
        /// </summary>
        public SampleFolder() {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Sample.Write(folder);
            CoreManager.Current.Filter<FileService>().Folder = folder;
        }
    }

    public class DungeonTests : IClassFixture<SampleFolder> {
        /// <summary>
        /// The fixture is taken only so that xUnit builds it, and sets the folder, before these
        /// tests run.
        /// </summary>
        public DungeonTests(SampleFolder sample) { }

        /// <summary>
        /// Each edge becomes "start end" in its vertices' text form, so whole outlines compare as
        /// string arrays.
        /// </summary>
        static string[] Edges(LandCell cell) {
            return cell.Edges.Select(e => e.Start + " " + e.End).ToArray();
        }

        [Fact]
        public void ACellOfALaterPartGivesItsWallToFloorEdgesOffsetsAndVisibleCells() {
            LandCell ramp = new LandCell(0x12340101);
            // Visible cells are given by their low 16 bits, with the cell's own number first.
            Assert.Equal(new uint[] { 0x0101, 0x0100, 0x0102 }, ramp.VisibleCells);
            Assert.Equal(new float[] { 10, 0, 0 }, new[] { ramp.XOffset, ramp.YOffset, ramp.ZOffset });
            // The outline already includes the part's x offset of 10, and the floor rises from z 0
            // at x 10 to z 6 at x 20.
            Assert.Equal(new[] { "10,0,0 (FW) 20,0,6 (FW)", "20,0,6 (FW) 20,10,6 (FW)", "20,10,6 (FW) 10,10,0 (FW)", "10,10,0 (FW) 10,0,0 (FW)" }, Edges(ramp));
            // MaxFloor is the highest floor point, 6, while MinZ and MaxZ span 0 to 10.
            Assert.Equal(new[] { 0f, 10f, 6f }, new[] { ramp.MinZ, ramp.MaxZ, ramp.MaxFloor });

            // The upper room is part 1 turned a quarter round about its offset.
            LandCell turned = new LandCell(0x12340102);
            Assert.Equal(new[] { "30,0,6 (FW) 30,10,6 (FW)", "30,10,6 (FW) 20,10,6 (FW)", "20,10,6 (FW) 20,0,6 (FW)", "20,0,6 (FW) 30,0,6 (FW)" }, Edges(turned));
        }

        [Fact]
        public void TheDungeonLoadsWhatItsFirstCellSeesAndLoadAllTheWholeLandblock() {
            Dungeon dungeon = new Dungeon(0x12340100);
            // At first only the first cell and the cells it sees are loaded, so room 0x0102, seen
            // from the ramp, gives null.
            Assert.Equal(new uint[] { 0x12340100, 0x12340101 }, dungeon.LandcellIDs);
            Assert.Null(dungeon[0x12340102]);

            dungeon.LoadAll();
            // The IDs are sorted so that the check does not depend on load order.
            Assert.Equal(new uint[] { 0x12340100, 0x12340101, 0x12340102, 0x12340103 }, dungeon.LandcellIDs.OrderBy(id => id));
        }

        [Fact]
        public void VisibleCellsReachesEachLinkedCellOnceLoadedOrNot() {
            Dungeon dungeon = new Dungeon(0x12340100);
            dungeon.LoadAll();
            Assert.Equal(new uint[] { 0x12340100, 0x12340101, 0x12340102 }, dungeon.VisibleCells(0x12340100).Select(c => c.ID));
            // Before LoadAll, room C is seen from the ramp but not loaded.
            Assert.Equal(new uint[] { 0x12340100, 0x12340101, 0x12340102 }, new Dungeon(0x12340100).VisibleCells(0x12340100).Select(c => c.ID));
        }

        [Fact]
        public void AMissingCellThrowsNoSuchCell() {
            // Both a cell number the landblock lacks and a landblock absent from the sample throw.
            Assert.Throws<NoSuchCellException>(() => new LandCell(0x12340105));
            Assert.Throws<NoSuchCellException>(() => new Dungeon(0x43210100));
        }

        /// <summary>
        /// Each three numbers are one vertex's x, y and z.
        /// </summary>
        static Surface Polygon(params float[] xyz) {
            Surface surface = new Surface();
            for (int i = 0; i < xyz.Length; i += 3) {
                surface.AddVertex(new Vertex(xyz[i], xyz[i + 1], xyz[i + 2]));
            }
            return surface;
        }

        [Fact]
        public void SurfaceTellsWallsFloorsCeilingsAndRampsApart() {
            Surface floor = Polygon(0, 0, 0, 10, 0, 0, 10, 10, 0, 0, 10, 0);
            Assert.True(floor.IsFloor && !floor.IsWall && !floor.IsCeiling && !floor.IsRamp);
            Assert.True(floor.Vertices.All(v => v.IsFloor && !v.IsWall));

            // Level like the floor, but its vertices go round the other way.
            Surface ceiling = Polygon(0, 0, 4, 0, 10, 4, 10, 10, 4);
            Assert.True(ceiling.IsCeiling && !ceiling.IsFloor && !ceiling.IsWall);

            Surface wall = Polygon(0, 0, 0, 10, 0, 0, 10, 0, 4, 0, 0, 4);
            Assert.True(wall.IsWall && !wall.IsFloor && !wall.IsCeiling && !wall.IsRamp);
            Assert.True(wall.Vertices.All(v => v.IsWall));

            // A floor that rises 6 over 10 is a ramp; one that rises 12 over 10 is too steep and a wall.
            Surface ramp = Polygon(0, 0, 0, 10, 0, 6, 10, 10, 6, 0, 10, 0);
            Assert.True(ramp.IsFloor && ramp.IsRamp);
            Surface steep = Polygon(0, 0, 0, 10, 0, 12, 10, 10, 12);
            Assert.True(steep.IsWall && !steep.IsRamp);
            Surface slopedCeiling = Polygon(0, 0, 4, 0, 10, 4, 10, 10, 10);
            // A sloped ceiling stays a ceiling and is not a ramp.
            Assert.True(slopedCeiling.IsCeiling && !slopedCeiling.IsRamp);
        }
    }
}

using Decal.Filters;

namespace Vallara.DecalPlugins.MiniMap.Example {
    /// <summary>
    /// The sample dungeon. Landblock 0x1234: room A (0x0100) and ramp B (0x0101) on the ground
    /// floor, B rising to room C (0x0102) a floor up, turned a quarter round, and apart from them
    /// the small room D (0x0103), which sees no other cell. Landblock 0x5678: another dungeon of
    /// one room. Rooms are part 1 and the ramp part 2 of portal file 0x0234, and room D part 0.
    /// </summary>
    public static class Sample {
        public static void Write(string folder) {
            DatWriter dat = new DatWriter(folder);
            dat.PortalFile(0x0234, Part.Box(0, 4, 4, 4, 0), Part.Box(1, 10, 10, 4, 0), Part.Box(2, 10, 10, 4, 6));
            float[] straight = { 1, 0, 0, 0 }, quarter = { 0.70710678f, 0, 0, 0.70710678f };
            dat.Landblock(0x12340000, 4);
            dat.Cell(0x12340100, 0x0234, 1, new float[] { 0, 0, 0 }, straight, 0x0101);
            dat.Cell(0x12340101, 0x0234, 2, new float[] { 10, 0, 0 }, straight, 0x0100, 0x0102);
            dat.Cell(0x12340102, 0x0234, 1, new float[] { 30, 0, 6 }, quarter, 0x0101);
            dat.Cell(0x12340103, 0x0234, 0, new float[] { 0, 20, 0 }, straight);
            dat.Landblock(0x56780000, 1);
            dat.Cell(0x56780100, 0x0234, 1, new float[] { 0, 0, 0 }, straight);
        }
    }
}

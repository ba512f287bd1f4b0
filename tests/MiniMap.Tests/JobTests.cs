using System.Drawing;
using System.Linq;
using Decal.Adapter;
using Vallara.DecalPlugins.RadarService;
using Xunit;

namespace Vallara.DecalPlugins.MiniMap.Tests {
    /// <summary>
    /// The jobs of shared/JOBS.md, each played through the example host but the first.
    /// </summary>
    public class JobTests {
        static readonly int Red = Color.Red.ToArgb(), Grey = Color.FromArgb(160, 160, 160).ToArgb(), Blue = Color.FromArgb(0, 0, 255).ToArgb();

        /// <summary>
        /// The one plugin that this process loads itself, as Decal does, with a hotkey of the same
        /// title already bound.
        /// </summary>
        [Fact]
        public void LoadCreatesTheRadarTypesAndRegistersTheHotkeysKeepingThoseThatExist() {
            CoreManager core = CoreManager.Current;
            core.WorldFilter.Place(core.CharacterFilter.Id, "Tester", 0x12340001, 0, 0, 0);
            core.HotkeySystem.AddHotkey("Player", "MiniMap:Up", "bound by the player");

            new MiniMap().Load();
            core.CompletePluginInit();

            Radar radar = Radar.Instance;
            Assert.Equal(new[] { "MapLine", "MapLineVisited" }, radar.LineTypes.Select(t => t.Name));
            Assert.Equal(new[] { "MapNote True", "MapTrap False", "MapQuest True" }, radar.BlipTypes.Select(t => t.Name + " " + t.Distant));
            Assert.Equal("Toggles the entire dungeon map on the screen", core.HotkeySystem.Hotkeys["MiniMap:Toggle"]);
            Assert.Equal("bound by the player", core.HotkeySystem.Hotkeys["MiniMap:Up"]);
            Assert.Equal("Go down a level on the on screen map", core.HotkeySystem.Hotkeys["MiniMap:Down"]);
        }

        [Fact]
        public void LoginWritesStartedAndRefreshesTheMapForThePlayersCell() {
            string[] output = Game.Play("move 0x12340101 15 5 3\n");
            Assert.Matches(@"^<MiniMap> V\d+\.\d+\.\d+\.\d+ started\.$", output[0]);
            Assert.Equal(new[] {
                "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: none",
                "lines: MapLine=4 MapLineVisited=8 | blips: none | hud: none"
            }, Game.Reports(output));
        }

        [Fact]
        public void InADungeonEachCellSeenGetsItsLinesOnceAndTheCurrentCellTurnsVisited() {
            string[] reports = Game.Reports(Game.Play("move 0x12340101 15 5 3\nmove 0x12340100 5 5 0\nmove 0x12340102 25 5 6\n"));
            Assert.Equal(new[] { "MapLine=4 MapLineVisited=4", "MapLine=4 MapLineVisited=8", "MapLine=4 MapLineVisited=8", "MapLineVisited=12" },
                reports.Select(r => r.Split('|')[0].Substring(7).Trim()));
        }

        [Fact]
        public void LeavingForOutdoorsOrAnotherDungeonClearsTheMapAndAPortalExitRefreshesIt() {
            string[] reports = Game.Reports(Game.Play(
                "hotkey MiniMap:Toggle\nmove 0x12340001 50 50 0\nmove 0x12340100 5 5 0\nhotkey MiniMap:Toggle\nmove 0x56780100 5 5 0\nportal 0x12340101 15 5 3\n"));
            Assert.Equal(new[] {
                "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: none",
                "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: 700x233 at 50,183",
                "lines: none | blips: none | hud: none",
                "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: none",
                "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: 700x233 at 50,183",
                "lines: MapLineVisited=4 | blips: none | hud: none",
                "lines: MapLine=8 MapLineVisited=4 | blips: none | hud: none"
            }, reports);
        }

        [Fact]
        public void TheMapShowsTheFloorWithItsWallsAndThePlayerAndGoesWhenToggledAgain() {
            string png = Game.Temp() + ".png";
            string[] reports = Game.Reports(Game.Play("hotkey MiniMap:Toggle\nsave " + png + "\nhotkey MiniMap:Toggle\n"));
            Assert.EndsWith("hud: 700x233 at 50,183", reports[1]);
            Assert.EndsWith("hud: none", reports[3]);
            Assert.Superset(new[] { Red, Grey, Blue }.ToHashSet(), Game.Colours(png));
        }

        [Fact]
        public void UpAndDownMoveTheDrawnFloorOnlyWhileTheMapIsOpen() {
            string up = Game.Temp() + ".png", down = Game.Temp() + ".png";
            string[] reports = Game.Reports(Game.Play("hotkey MiniMap:Toggle\nhotkey MiniMap:Up\nsave " + up + "\nhotkey MiniMap:Down\nsave " + down
                + "\nhotkey MiniMap:Toggle\nhotkey MiniMap:Up\n"));
            // A floor up: the ramp and the room above it, both unvisited, and not the player.
            Assert.DoesNotContain(Red, Game.Colours(up));
            Assert.DoesNotContain(Blue, Game.Colours(up));
            Assert.Contains(Grey, Game.Colours(up));
            Assert.Superset(new[] { Red, Blue }.ToHashSet(), Game.Colours(down));
            Assert.EndsWith("hud: none", reports.Last());
        }

        [Fact]
        public void ARegionChangeOrAGraphicsResetRebuildsTheOpenMap() {
            string png = Game.Temp() + ".png";
            string[] reports = Game.Reports(Game.Play("hotkey MiniMap:Toggle\nregion 0 0 1000 400\nreset 100 100 800 600\nsave " + png + "\n"));
            Assert.EndsWith("hud: 900x300 at 50,50", reports[2]);
            Assert.EndsWith("hud: 900x300 at 50,250", reports[3]);
            Assert.Contains(Red, Game.Colours(png));
        }

        [Fact]
        public void LogoffHidesTheMap() {
            string[] reports = Game.Reports(Game.Play("hotkey MiniMap:Toggle\nlogoff\n"));
            Assert.EndsWith("hud: none", reports.Last());
        }
    }
}

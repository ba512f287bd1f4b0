using System.Collections.Generic;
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
        public void LoginWritesStartedConnectsAndRefreshesTheMapForThePlayersCell() {
            using (NotesServer server = new NotesServer()) {
                string[] output = Game.Play("move 0x12340101 15 5 3\n", server);
                Assert.Matches(@"^<MiniMap> V\d+\.\d+\.\d+\.\d+ started\.$", output[0]);
                Assert.Equal(new[] {
                    "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: none",
                    "lines: MapLine=4 MapLineVisited=8 | blips: none | hud: none"
                }, Game.Reports(output));
                Assert.Contains(server.Requests(), r => r.StartsWith("connect sName=Tester sServer=Local iPopulation=1 sVersion="));
            }
        }

        [Fact]
        public void InADungeonEachCellSeenGetsItsLinesOnceTheCurrentCellTurnsVisitedAndNotesAreAskedForOnce() {
            using (NotesServer server = new NotesServer()) {
                string[] reports = Game.Reports(Game.Play("move 0x12340101 15 5 3\nmove 0x12340100 5 5 0\nmove 0x12340102 25 5 6\n", server));
                Assert.Equal(new[] { "MapLine=4 MapLineVisited=4", "MapLine=4 MapLineVisited=8", "MapLine=4 MapLineVisited=8", "MapLineVisited=12" },
                    reports.Select(r => r.Split('|')[0].Substring(7).Trim()));
                Assert.Equal(new[] { "getnotes sName=Tester sServer=Local iLandcell=" + 0x12340100 }, server.Requests().Where(r => r.StartsWith("getnotes")));
            }
        }

        [Fact]
        public void LeavingForOutdoorsOrAnotherDungeonClearsTheLinesBlipsAndMap() {
            string[] reports = Game.Reports(Game.Play("chat @minimap trap\nhotkey MiniMap:Toggle\nmove 0x12340001 50 50 0\nmove 0x12340100 5 5 0\n"
                + "hotkey MiniMap:Toggle\nmove 0x56780100 5 5 0\nmove 0x12340101 15 5 3\n"));
            Assert.Equal(new[] {
                "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: none",
                "lines: MapLine=4 MapLineVisited=4 | blips: MapTrap=1 | hud: none",
                "lines: MapLine=4 MapLineVisited=4 | blips: MapTrap=1 | hud: 700x233 at 50,183",
                "lines: none | blips: none | hud: none",
                "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: none",
                "lines: MapLine=4 MapLineVisited=4 | blips: none | hud: 700x233 at 50,183",
                "lines: MapLineVisited=4 | blips: none | hud: none",
                "lines: MapLine=8 MapLineVisited=4 | blips: none | hud: none"
            }, reports);
        }

        /// <summary>
        /// Room D, apart from the rest, makes a map of another size.
        /// </summary>
        [Fact]
        public void TheMapShowsTheFloorWithItsWallsAndThePlayerFitsTheCellsSeenAndGoesWhenToggledAgain() {
            string png = Game.Temp() + ".png";
            string[] reports = Game.Reports(Game.Play("hotkey MiniMap:Toggle\nsave " + png + "\nportal 0x12340103 2 22 0\nframes 1\nhotkey MiniMap:Toggle\n"));
            Assert.EndsWith("hud: 700x233 at 50,183", reports[1]);
            Assert.EndsWith("hud: 500x500 at 150,50", reports[4]);
            Assert.EndsWith("hud: none", reports[5]);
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

        /// <summary>
        /// Once the login's getnotes is answered (the answer replaces the notes): a quest on the
        /// selected statue, a trap (at the player, though the statue is selected) and a note with
        /// nothing selected, after the player moved on to the ramp.
        /// </summary>
        [Fact]
        public void MarkingPostsTheNoteAddsABlipAndDrawsTheMarker() {
            string png = Game.Temp() + ".png";
            using (NotesServer server = new NotesServer()) {
                string[] reports = Game.Reports(Game.Play("frames 60\nplace 0x70000001 Statue 0x12340100 3 3 0\nselect 0x70000001\nchat @minimap quest\n"
                    + "chat @minimap trap\nselect none\nmove 0x12340101 15 5 3\nchat @minimap note the ramp goes up\nhotkey MiniMap:Toggle\nsave " + png + "\n", server));
                Assert.Equal(new[] { "none", "none", "none", "none", "MapQuest=1", "MapQuest=1 MapTrap=1", "MapQuest=1 MapTrap=1", "MapQuest=1 MapTrap=1",
                    "MapNote=1 MapQuest=1 MapTrap=1", "MapNote=1 MapQuest=1 MapTrap=1", "MapNote=1 MapQuest=1 MapTrap=1" },
                    reports.Select(r => r.Split('|')[1].Substring(8).Trim()));
                Assert.Equal(new[] {
                    "addnote sName=Tester sServer=Local iLandcell=" + 0x12340101 + " dX=15 dY=5 dZ=3 sType=note sNote=the ramp goes up",
                    "addnote sName=Tester sServer=Local iLandcell=" + 0x12340100 + " dX=3 dY=3 dZ=0 sType=quest sNote=Statue",
                    "addnote sName=Tester sServer=Local iLandcell=" + 0x12340100 + " dX=5 dY=5 dZ=0 sType=trap sNote=Tester"
                }, server.Requests().Where(r => r.StartsWith("addnote")).OrderBy(r => r.Substring(r.IndexOf(" sType="))));
            }
            HashSet<int> colours = Game.Colours(png);
            Assert.Superset(new[] { Color.Yellow.ToArgb(), Color.Magenta.ToArgb(), Color.FromArgb(0, 192, 192).ToArgb() }.ToHashSet(), colours);
        }

        /// <summary>
        /// The selected 0x70000009 is not in the world (as a carried item), so it has no physics
        /// object and no place to mark.
        /// </summary>
        [Fact]
        public void TheCommandAloneGivesHelpOtherWordsOrAnObjectOutOfTheWorldAddNothingAndOtherChatIsNotEaten() {
            string[] output = Game.Play("chat @minimap\nchat /MiniMap\nchat @minimap dance\nselect 0x70000009\nchat @minimap quest\nchat hello there\n");
            string[] help = output.Where(line => line.StartsWith("<MiniMap> Use") || line.StartsWith("<Minimap> Use")).ToArray();
            Assert.Equal(4, help.Length);
            Assert.Equal(new[] { "You say, \"hello there\"" }, output.Where(line => line.StartsWith("You say")));
            Assert.All(Game.Reports(output), r => Assert.Contains("blips: none", r));
        }

        /// <summary>
        /// The reply to the login's getnotes is let in first, as it replaces the notes. They come
        /// back when the player re-enters the dungeon: a portal exit into the same cell, which the
        /// radar does not see as a change, refreshes the map and gives the statue's quest its blip;
        /// the chest's note in the room above gets its blip once the ramp that sees that room is
        /// entered.
        /// </summary>
        [Fact]
        public void SharedNotesReturnFromTheServerAsBlipsOnceTheirCellsAreLoadedAndAsMarkers() {
            string png = Game.Temp() + ".png";
            using (NotesServer server = new NotesServer()) {
                string[] reports = Game.Reports(Game.Play("frames 60\nplace 0x70000001 Statue 0x12340100 3 3 0\nplace 0x70000002 Chest 0x12340102 25 5 6\n"
                    + "select 0x70000001\nchat @minimap quest\nselect 0x70000002\nchat @minimap note\nframes 60\nmove 0x12340001 50 50 0\n"
                    + "move 0x12340100 5 5 0\nframes 60\nportal 0x12340100 5 5 0\nmove 0x12340101 15 5 3\nhotkey MiniMap:Toggle\nsave " + png + "\n", server));
                Assert.Equal(new[] { "MapNote=1 MapQuest=1", "none", "none", "none", "MapQuest=1", "MapNote=1 MapQuest=1" },
                    reports.Skip(8).Take(6).Select(r => r.Split('|')[1].Substring(8).Trim()));
            }
            Assert.Contains(Color.Yellow.ToArgb(), Game.Colours(png));
        }

        [Fact]
        public void LogoffDisconnectsAndHidesTheMap() {
            using (NotesServer server = new NotesServer()) {
                string[] reports = Game.Reports(Game.Play("hotkey MiniMap:Toggle\nlogoff\n", server));
                Assert.EndsWith("hud: 700x233 at 50,183", reports[1]);
                Assert.EndsWith("hud: none", reports.Last());
                Assert.Contains("disconnect sName=Tester sServer=Local", server.Requests());
            }
        }
    }
}

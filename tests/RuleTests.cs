/*
 * Tests the rules and edge cases behind the portrait features: image loading and cropping, random
 * assignment and cleanup on the map, loading saves that lack collections, box selection over head
 * icons, head icon zoom limits and where the window reopens. Most tests start from Game() and
 * drive it with scripted commands through S().
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PortraitMod.Core;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace PortraitMod.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : Harness
    {
        [Fact]
        public void Cache_MissingOrBadFilesGiveNothing()
        {
            Game();
            string bad = Path.Combine(Settings.folderPath, "bad.png");
            File.WriteAllText(bad, "not an image");
            // A missing file, a file that is not an image and a folder that does not exist all
            // give null or an empty list instead of throwing.
            Assert.Null(PortraitCache.GetOrLoad(Path.Combine(Settings.folderPath, "gone.png")));
            Assert.Null(PortraitCache.GetOrLoad(bad));
            Assert.Empty(PortraitCache.GetImageFiles(Path.Combine(Root, "no such folder")));
        }

        [Fact]
        public void Cache_DrawPortraitCropsToFiveBySeven()
        {
            GuiState.Logging = true;
            GuiState.Lines.Clear();
            PortraitCache.DrawPortrait(new Rect(0, 0, 50, 70), new Texture2D(700, 700));
            PortraitCache.DrawPortrait(new Rect(0, 0, 50, 70), new Texture2D(100, 200), 0.5f, 0f);
            GuiState.Logging = false;
            // The 50x70 rect is 5:7, so the square 700x700 texture keeps 5/7 ≈ 0.71 of its width,
            // centred: (1 − 0.71) / 2 ≈ 0.14 is cut from each side.
            Assert.Contains(GuiState.Lines, l => l.Contains("uv(0.14,0 0.71x1)"));
            // The 100x200 texture is narrower than 5:7, so height is cut to 100 / (5/7) = 140 of
            // 200 pixels, a 0.7 band; the extra arguments put its start at 0.3.
            Assert.Contains(GuiState.Lines, l => l.Contains("uv(0,0.3 1x0.7)"));
        }

        [Fact]
        public void MapComponent_RollsEachPawnOnceAndOnlyWithAChanceAndImages()
        {
            Game();
            Settings.randomAssignEnabled = true;
            // A chance of 0 and then an image folder with no files must each assign nothing, so
            // only the third tick gives Alice a portrait.
            Settings.randomAssignChance = 0f;
            S("tick 60");
            Settings.randomAssignChance = 1f;
            Settings.folderPath = Path.Combine(Root, "empty");
            S("tick 60");
            Settings.folderPath = Path.Combine(Root, "images");
            S("tick 60");
            Assert.True(PM.HasPortrait(P("Alice")));
            PM.RemovePortrait(P("Alice").thingIDNumber);
            // Alice was already rolled, and that survives the save and load, so she does not get a
            // new portrait; newly added Cara is rolled and gets one.
            S("save g.xml", "load g.xml", "pawn Cara at 700 500", "tick 60");
            Assert.False(PM.HasPortrait(P("Alice")));
            Assert.True(PM.HasPortrait(P("Cara")));
        }

        [Fact]
        public void MapComponent_CleanupDropsPortraitsOfGonePawns()
        {
            Game();
            Settings.randomAssignEnabled = true;
            Settings.randomAssignChance = 1f;
            S("tick 60");
            Find.CurrentMap.mapPawns.Remove(P("Alice"));
            // 60 + 863939 ticks ends one tick short of cleanup; the next tick, at 864000, drops
            // Alice, who left the map, and keeps Bob.
            S("tick 863939");
            Assert.True(PM.HasPortrait(P("Alice")));
            S("tick 1");
            Assert.False(PM.HasPortrait(P("Alice")));
            Assert.True(PM.HasPortrait(P("Bob")));
        }

        [Fact]
        public void Manager_CollectionsMissingFromTheSaveLoadEmpty()
        {
            Game();
            S("save g.xml");
            string file = Path.Combine(GenFilePaths.SaveDataFolderPath, "g.xml");
            XDocument doc = XDocument.Load(file);
            // Strips both collections so the load sees a save without them; they must come back
            // empty.
            doc.Descendants().Where(e => e.Name == "headNotes" || e.Name == "hiddenApparelDefs").Remove();
            doc.Save(file);
            S("load g.xml");
            Assert.Empty(PM.headNotes);
            Assert.False(PM.IsApparelHidden(P("Alice"), P("Alice").apparel.WornApparel[0].def));
        }

        [Fact]
        public void Selector_BoxOverHeadsSkipsWorldPawnsAndEmptyBoxSelectsTheMap()
        {
            Game();
            S("pawn Finn caravan", "pawn Gus at 394 290", "tick 300");
            Frame();
            // The box around Gus's spot selects nobody and clears Alice, even though Finn, who is
            // away with a caravan, has a head icon centre recorded.
            S("select Alice", "dragbox 384 280 404 300");
            Assert.True(PM.headIconCenters.ContainsKey(P("Finn").thingIDNumber));
            Assert.Empty(Find.Selector.SelectedPawns);
            // A box touching no head icon falls through to normal map selection, which picks Alice
            // and Bob.
            S("dragbox 480 480 620 530");
            Assert.Equal(new[] { P("Alice"), P("Bob") }, Find.Selector.SelectedPawns);
        }

        [Fact]
        public void HeadZoom_StaysWithinItsLimitsAndNeedsUnlocking()
        {
            GameWithHeads();
            // Without unlocking, scrolling leaves the size at 48.
            S("scroll 231 294 -1");
            Assert.Equal(48f, PM.headIconSize);
            // After the click unlocks zoom, a large scroll is clamped to MinSize.
            S("click 1125 376", "scroll 231 294 10");
            Assert.Equal(HeadIconRenderer.MinSize, PM.headIconSize);
        }

        [Fact]
        public void Window_SavedPlaceIsKeptOnScreenAndNegativeCentres()
        {
            Game();
            S("tick 1");
            Find.WindowStack.TryRemove(Open<PortraitWindow>());
            (PM.windowX, PM.windowY) = (1700f, -1f);
            var window = new PortraitWindow();
            Find.WindowStack.Add(window);
            Frame();
            // An x of 1700 is pulled back so the window stays on screen, and the negative y
            // centres it vertically.
            Assert.Equal((1520f, 365f), (window.windowRect.x, window.windowRect.y));
        }
    }
}

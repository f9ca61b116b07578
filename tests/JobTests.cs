/*
 * Each test plays the mod the way a player would. Harness steps build a scripted game, S feeds
 * script lines (ticks, clicks, drags, typed text) to the runner, and Frame runs one GUI pass and
 * keeps its draw log for Logged to search. The asserts then read PortraitManager, the mod settings
 * and the selector directly. The click coordinates assume the stub's fixed 1920x1080 screen, on
 * which windows open centred, so moving or resizing a window or one of its controls breaks the
 * tests that click it.
 */
using System.IO;
using System.Linq;
using PortraitMod.Core;
using PortraitMod.UI;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace PortraitMod.Tests
{
    /// <summary>One test a job of shared/PLAN.md, from the mod's start through the game's windows and input.</summary>
    public class JobTests : Harness
    {
        [Fact]
        public void Job01_SettingsPageIsWrittenOnCloseAndReadOnRestart()
        {
            S("settings open", "click 1000 260", "type /portraits", "click 1176 295", "settings close");
            // Restart builds a new runner over the same Root, so both values must come back from
            // the settings written on close, not from memory.
            Restart();
            Assert.Equal("/portraits", Settings.folderPath);
            Assert.Equal(0.55f, Settings.portraitHeightPercent, 2);
        }

        [Fact]
        public void Job02_PortraitDataComesBackWithTheSavedGame()
        {
            Game();
            S("tick 1");
            Frame();
            PM.SetPortraitUV(P("Alice"), "a.png", 0f, 1f, 0.1f, 0.9f);
            PM.headNotes[P("Alice").thingIDNumber] = "Cook";
            PM.SetCustomColor("NameTextColor", Color.red);
            PM.windowX = 100f;
            // Loading replaces the manager instance, so the later asserts read the restored copy
            // and not the object written to above.
            PortraitManager before = PM;
            S("save g.xml", "load g.xml", "tick 1");
            Frame();
            Assert.NotSame(before, PM);
            Assert.True(PM.TryGetPortraitUV(P("Alice"), out string path, out _, out _, out float vMin, out _));
            Assert.Equal(("a.png", 0.1f), (path, vMin));
            Assert.Equal("Cook", PM.headNotes[P("Alice").thingIDNumber]);
            Assert.Equal(Color.red, PM.GetCustomColor("NameTextColor", Color.white));
            Assert.Equal(100f, Find.WindowStack.Windows.OfType<PortraitWindow>().Single().windowRect.x);
        }

        [Fact]
        public void Job03_MapComponentOpensTheWindowAndAssignsRandomPortraits()
        {
            Game();
            Settings.randomAssignEnabled = true;
            Settings.randomAssignChance = 1f;
            // After 59 ticks the window is already open but no portrait is assigned yet; the 60th
            // tick makes the assignment, and a chance of 1 means both colonists get one.
            S("tick 59");
            Assert.NotNull(Open<PortraitWindow>());
            Assert.False(PM.HasPortrait(P("Alice")));
            S("tick 1");
            Assert.True(PM.HasPortrait(P("Alice")) && PM.HasPortrait(P("Bob")));
        }

        [Fact]
        public void Job04_PortraitWindowShowsTheSelectedPortraitAndKeepsItsPlace()
        {
            Game();
            PM.SetPortraitUV(P("Alice"), Path.Combine(Settings.folderPath, "alice.png"), 0f, 1f, 0.2f, 0.8f);
            S("tick 1");
            Frame();
            Assert.True(Logged("Portrait (no colonist selected)"));
            S("select Alice");
            Frame();
            // The logged uv height 0.6 is vMax 0.8 minus vMin 0.2 as set above.
            Assert.True(Logged("[300x420] uv(0,0.2 1x0.6)"));
            S("click 1125 376", "click 1103 376");
            Assert.False(PM.headLocked);
            Assert.False(PM.patchesLocked);
            S("down 800 370", "drag 700 300", "up 700 300");
            // The drag moves the pointer 100 px left and 70 px up, so reaching 660,295 means the
            // window started at 760,365.
            Assert.Equal((660f, 295f), (PM.windowX, PM.windowY));
        }

        [Fact]
        public void Job05_HeadsAreDrawnZoomedDraggedAndDoubleClickJumps()
        {
            GameWithHeads();
            Assert.True(Logged("render of Alice"));
            S("click 1125 376", "scroll 231 294 -1");
            // One wheel step down over Alice's head changes the head size to 54 and moves Bob's
            // head from x 285 to 291.75.
            Assert.Equal(54f, PM.headIconSize);
            Assert.Equal(291.75f, PM.headIconCenters[P("Bob").thingIDNumber].x);
            // The double click at 291 lands on Bob's head as it is after the zoom, not at its old
            // x of 285.
            S("doubleclick 291 294");
            Assert.Same(P("Bob"), CameraJumper.LastTarget);
            Assert.Equal(new[] { P("Bob") }, Find.Selector.SelectedPawns);
            S("down 231 294", "drag 400 500", "up 400 500");
            Assert.NotEqual(new Vector2(231, 294), PM.headIconCenters[P("Alice").thingIDNumber]);
        }

        [Fact]
        public void Job06_DragBoxOverAHeadSelectsItsColonist()
        {
            GameWithHeads();
            // The box from 200,250 to 250,330 holds Alice's head at 231,294 but not Bob's at
            // 285,294, so only Alice is selected.
            S("dragbox 200 250 250 330");
            Assert.Equal(new[] { P("Alice") }, Find.Selector.SelectedPawns);
        }

        [Fact]
        public void Job07_PortraitSettingsWindowTogglesAndOpensItsDialogs()
        {
            Game();
            S("tick 1", "click 1081 376");
            Assert.NotNull(Open<PortraitSettingsWindow>());
            // The two clicks switch showName off and random assignment on; each dialog below is
            // closed before the next button is clicked, so the next click reaches the settings
            // window.
            S("click 1070 355", "click 1070 717");
            Assert.False(PM.showName);
            Assert.True(Settings.randomAssignEnabled);
            S("click 960 621");
            Assert.NotNull(Open<Dialog_NoteEditor>());
            S("close Dialog_NoteEditor", "click 960 651");
            Assert.NotNull(Open<Dialog_ColorPicker>());
            S("close Dialog_ColorPicker", "click 960 681");
            Assert.NotNull(Open<Dialog_PerformanceSettings>());
        }

        [Fact]
        public void Job08_NoteEditorStoresTypedNotes()
        {
            Game();
            Find.WindowStack.Add(new Dialog_NoteEditor());
            // The click focuses the note field, and the typed text is stored under Alice's
            // thingIDNumber.
            S("click 900 320", "type Cook");
            Assert.Equal("Cook", PM.headNotes[P("Alice").thingIDNumber]);
        }

        [Fact]
        public void Job09_ColourPickerStoresThePickedColour()
        {
            Game();
            Find.WindowStack.Add(new Dialog_ColorPicker());
            S("click 920 560", "click 700 330");
            // NameTextColor no longer returns the white fallback, so a colour was stored.
            Assert.NotEqual(Color.white, PM.GetCustomColor("NameTextColor", Color.white));
        }

        [Fact]
        public void Job10_PerformanceSlidersChangeAndResetIntervals()
        {
            Game();
            Find.WindowStack.Add(new Dialog_PerformanceSettings());
            S("down 1000 417", "drag 1083 417", "up 1083 417");
            Assert.Equal(600, Settings.pawnListRefreshInterval);
            S("click 960 681");
            Assert.Equal(240, Settings.pawnListRefreshInterval);
        }

        /// <summary>The tab from the MainButtonDef: thumbnails made, Alice chosen, her image clicked.</summary>
        void OpenCropDialogs()
        {
            Game();
            S("tab");
            Frame();
            S("click 500 450", "click 720 470");
        }

        [Fact]
        public void Job11_TabMakesThumbnailsAssignsImagesAndSetsTheChance()
        {
            OpenCropDialogs();
            Assert.NotNull(PortraitCache.GetThumbnail(Path.Combine(Settings.folderPath, "alice.png")));
            Assert.NotNull(Open<Dialog_CropPortrait>());
            Assert.NotNull(Open<Dialog_CropHead>());
            Assert.NotNull(Open<Dialog_CropBody>());
            // The dialogs are closed from the top down so that the last click reaches the tab
            // underneath and sets the chance to 1.
            S("close Dialog_CropBody", "close Dialog_CropHead", "close Dialog_CropPortrait", "click 1390 968");
            Assert.Equal(1f, Settings.randomAssignChance);
        }

        [Fact]
        public void Job12_CropPortraitConfirmStoresTheCrop()
        {
            OpenCropDialogs();
            S("click 120 503", "click 522 538");
            Assert.True(PM.TryGetPortraitUV(P("Alice"), out string path, out _, out _, out float vMin, out float vMax));
            Assert.EndsWith("alice.png", path);
            // A span of 300/420 (about 0.714) means the crop covers 300 of the image's 420 rows,
            // as tall as the image is wide.
            Assert.Equal(300f / 420f, vMax - vMin, 3);
        }

        [Fact]
        public void Job13_CropHeadConfirmStoresTheHeadImage()
        {
            OpenCropDialogs();
            S("click 1092 538");
            Assert.True(PM.TryGetHeadPortraitUV(P("Alice"), out string path, out _, out _, out _, out _));
            Assert.EndsWith("alice.png", path);
        }

        [Fact]
        public void Job14_CropBodyHidesHatAndApparel()
        {
            OpenCropDialogs();
            // Judged by the asserts, these clicks hide Alice's hat, hide her parka and confirm,
            // and confirming closes the body dialog.
            S("click 1420 569", "click 1804 686", "click 1660 569");
            Assert.True(PM.headHideHats[P("Alice").thingIDNumber]);
            Assert.Equal(new[] { "Apparel_Parka" }, PM.hiddenApparelDefs[P("Alice").thingIDNumber]);
            Assert.Null(Open<Dialog_CropBody>());
            // The body render leaves hidden apparel out and Alice still wears it all, in order.
            var worn = P("Alice").apparel.WornApparel.ToList();
            // The first worn item is set hidden and the second shown; the render log then has to
            // name only the parka.
            PM.SetApparelHidden(P("Alice"), worn[0].def, true);
            PM.SetApparelHidden(P("Alice"), worn[1].def, false);
            S("tick 300");
            Frame();
            Assert.True(Logged("render of Alice wearing [Apparel_Parka]"));
            Assert.Equal(worn, P("Alice").apparel.WornApparel);
        }

        [Fact]
        public void Job15_CacheListsImagesAndWritesThumbnailsItFindsAgain()
        {
            Game();
            S("image notes.txt 1 1");
            var files = PortraitCache.GetImageFiles(Settings.folderPath);
            // The .txt file is left out, while the upper-case .JPG extension is still listed.
            Assert.Equal(new[] { "alice.png", "bob.JPG" }, files.Select(Path.GetFileName).OrderBy(f => f));
            string alice = files.First(f => f.EndsWith("alice.png"));
            Assert.Null(PortraitCache.GetThumbnail(alice));
            PortraitCache.GenerateAllMissingThumbnails(files);
            PortraitCache.ClearCache();
            Texture2D thumb = PortraitCache.GetThumbnail(alice);
            // 128 px wide keeps the 300x420 aspect: 420 × 128 / 300 = 179.2, stored as 179;
            // ClearCache above makes this a read of the written file, not of memory.
            Assert.Equal((128, 179), (thumb.width, thumb.height));
            // GetOrLoad gives the full image, at its original 420 px height, not the thumbnail.
            Assert.Equal(420, PortraitCache.GetOrLoad(alice).height);
        }

        [Fact]
        public void Job16_HeadsShowPawnStates()
        {
            Game();
            // One colonist for each state, so each expected texture path in the draw log can only
            // come from that colonist's head.
            S("pawn Cara at 700 500 sleeping", "pawn Dan dead at 800 500", "pawn Eve at 750 500 aggro", "tick 300");
            Frame();
            Assert.True(Logged("ColonistBar/Sleeping"));
            Assert.True(Logged("UI/Misc/DeadColonist"));
            Assert.True(Logged("ColonistBar/MentalStateAggro"));
        }
    }
}

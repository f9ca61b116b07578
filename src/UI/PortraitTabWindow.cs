/*
 * Draws the colonist portrait tab in four parts: a row of crop buttons for the chosen colonist, a
 * scrollable colonist list on the left, a thumbnail grid on the right that draws only its visible
 * rows, and a random-assignment slider below. The chosen colonist is kept in selectedPawn between
 * frames, and every crop action works on it. Clicking a thumbnail loads the full image and opens
 * the portrait, head and body crop dialogs together, seeded with the colonist's stored crop
 * values. Missing thumbnails are queued for generation once, on the first draw that finds the
 * image folder and at least one colonist.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using PortraitMod.Core;

namespace PortraitMod.UI
{
    public class PortraitTabWindow : MainTabWindow
    {
        /// <summary>
        /// Colonist picked in the list, kept between frames; only a list click changes it, and
        /// every crop button and thumbnail click acts on it.
        /// </summary>
        private Pawn selectedPawn;
        private Vector2 pawnListScroll = Vector2.zero;
        private Vector2 imageGridScroll = Vector2.zero;
        private const float ThumbSize = 64f;
        private const float ThumbGap = 6f;
        
        /// <summary>
        /// Set after the first pass that reaches the thumbnail check, so the missing-thumbnail scan
        /// and queueing run once per instance of this window instead of every frame.
        /// </summary>
        private bool thumbnailsChecked = false;

        public override void DoWindowContents(Rect inRect)
        {
            // Without the image folder, only a message is drawn and nothing else runs this frame.
            if (!Directory.Exists(PortraitModMain.Settings.folderPath))
            {
                Listing_Standard ls = new Listing_Standard(GameFont.Small);
                ls.Begin(inRect);
                ls.Label("PortraitMod.TabWindow.NoFolder".Translate());
                ls.End();
                return;
            }

            List<Pawn> pawns = PawnsFinder.AllMaps_FreeColonists.ToList();
            if (!pawns.Any())
            {
                Listing_Standard ls = new Listing_Standard(GameFont.Small);
                ls.Begin(inRect);
                ls.Label("PortraitMod.TabWindow.NoColonists".Translate());
                ls.End();
                return;
            }

            // The file list is fetched every frame, and the grid below indexes into it, so its
            // order sets each thumbnail's position.
            var imageFiles = PortraitCache.GetImageFiles(PortraitModMain.Settings.folderPath);
            if (!thumbnailsChecked)
            {
                // Thumbnails are built inside a queued long event rather than during this GUI
                // pass; failures only reach the log, and thumbnails that are still missing show as
                // grey boxes in the grid.
                var missingThumbnails = imageFiles.Where(f => PortraitCache.GetThumbnail(f) == null).ToList();
                if (missingThumbnails.Count > 0)
                {
                    LongEventHandler.QueueLongEvent(() => PortraitCache.GenerateAllMissingThumbnails(missingThumbnails),
                        "PortraitMod.TabWindow.GeneratingThumbnails".Translate(), false, ex => Log.Error($"Portrait thumbnails generation failed: {ex}"), true, false, null);
                }
                thumbnailsChecked = true;
            }

            // The colonist column is 200 wide and the images take the rest, less a 20 gap; the
            // bottom 75 is kept for the slider. In a 900 by 600 window the image area is 680 wide
            // and both lists end at 525.
            float colListWidth = 200f;
            float imagesAreaWidth = inRect.width - colListWidth - 20f;
            float buttonAreaHeight = inRect.height - 75f;

            Rect buttonRowRect = new Rect(0f, 0f, inRect.width, 28f);
            // A missing manager counts as false here because of the null-conditional, so the
            // portrait button stays disabled.
            bool readyForCrop = selectedPawn != null && PortraitManager.Instance?.HasPortrait(selectedPawn) == true;

            if (selectedPawn != null)
            {
                // 🟢  Portrait UV crop dialog (always enabled when a portrait exists)
                GUI.enabled = readyForCrop;
                // GUI.enabled only greys the button out, and the click branch checks the flag
                // again before loading anything.
                if (Widgets.ButtonText(new Rect(0f, 0f, 150f, 28f), "PortraitMod.TabWindow.EditPortraitCrop".Translate()))
                {
                    if (readyForCrop)
                    {
                        // The dialog opens only when the stored crop and its texture both load;
                        // otherwise the click does nothing.
                        if (PortraitManager.Instance.TryGetPortraitUV(selectedPawn, out string portraitPath, out float uMin, out float uMax, out float vMin, out float vMax))
                        {
                            Texture2D tex = PortraitCache.GetOrLoad(portraitPath);
                            if (tex != null)
                            {
                                Dialog_CropPortrait dialog = new Dialog_CropPortrait(selectedPawn, portraitPath, tex, uMin, uMax, vMin, vMax, 50f, 150f);
                                Find.WindowStack.Add(dialog);
                            }
                        }
                    }
                }

                // GUI.enabled is global Unity state, so it is reset before each following control.
                GUI.enabled = true;

                // 🟠 HEAD UV crop (enabled when a portrait or a head portrait exists)
                bool readyForHeadCrop = readyForCrop || PortraitManager.Instance.HasHeadPortrait(selectedPawn);
                GUI.enabled = readyForHeadCrop;
                if (Widgets.ButtonText(new Rect(160, 0, 150, 28), "PortraitMod.TabWindow.EditHeadCrop".Translate()))
                {
                    if (readyForHeadCrop)
                    {
                        // Try to get head UV first, fall back to portrait UV
                        float uMin = 0f, uMax = 1f, vMin = 0f, vMax = 1f;
                        string headTexPath = null;
                        // Out parameters are always written by the callee, so the defaults above
                        // are replaced; the head crop is tried first and the portrait crop second,
                        // and the dialog opens only if one of them produced a non-empty texture
                        // path.
                        if (!PortraitManager.Instance.TryGetHeadPortraitUV(selectedPawn, out headTexPath, out uMin, out uMax, out vMin, out vMax))
                        {
                            PortraitManager.Instance.TryGetPortraitUV(selectedPawn, out headTexPath, out uMin, out uMax, out vMin, out vMax);
                        }
                        if (!headTexPath.NullOrEmpty())
                        {
                            Texture2D headTex = PortraitCache.GetOrLoad(headTexPath);
                            if (headTex != null)
                            {
                                Dialog_CropHead dialog = new Dialog_CropHead(selectedPawn, headTexPath, headTex, uMin, uMax, vMin, vMax, 620f, 150f);
                                Find.WindowStack.Add(dialog);
                            }
                        }
                    }
                }

                GUI.enabled = true;

                // 🔴  Body crop editor (ALWAYS enabled — body can be customised independently)
                if (Widgets.ButtonText(new Rect(320f, 0f, 150f, 28f), "PortraitMod.TabWindow.EditBodyCrop".Translate()))
                {
                    Find.WindowStack.Add(new Dialog_CropBody(selectedPawn, 1180f, 150f));
                }

                // Toggle head between body / custom (manual override)
                bool headUseBody = PortraitManager.Instance.headUseBodyPortrait.TryGetValue(selectedPawn.thingIDNumber, out bool val) && val;
                // A missing dictionary entry reads as false, so the first click stores true and
                // the head icon switches to the body render.
                string switchLabel = headUseBody ? "PortraitMod.TabWindow.SwitchToCustom".Translate() : "PortraitMod.TabWindow.SwitchToBody".Translate();
                if (Widgets.ButtonText(new Rect(480, 0, 150, 28), switchLabel))
                {
                    PortraitManager.Instance.headUseBodyPortrait[selectedPawn.thingIDNumber] = !headUseBody;
                }
            }
            else
            {
                Widgets.Label(new Rect(0f, 0f, inRect.width, 28f), "PortraitMod.TabWindow.SelectColonist".Translate());
            }

            Rect leftRect = new Rect(0f, 34f, colListWidth, buttonAreaHeight - 34f);
            Widgets.Label(new Rect(leftRect.x, leftRect.y, colListWidth, 24f), "PortraitMod.TabWindow.Colonists".Translate());
            Rect colListRect = new Rect(leftRect.x, leftRect.y + 26f, colListWidth, leftRect.height - 26f);
            GUI.BeginGroup(colListRect);
            // Rows are 28 high on a 30 step, so the scroll content is the colonist count times 30;
            // 16 is taken off the width for the scrollbar.
            float viewHeight = pawns.Count * 30f;
            float colInnerWidth = colListRect.width - 16f;
            Rect viewRect = new Rect(0f, 0f, colInnerWidth, viewHeight);

            // The group moves the origin to the list's corner, so the scroll view uses the same
            // rect moved to zero.
            Widgets.BeginScrollView(colListRect.AtZero(), ref pawnListScroll, viewRect);
            float curY = 0f;
            foreach (var p in pawns)
            {
                Rect rowRect = new Rect(0f, curY, colInnerWidth, 28f);
                if (selectedPawn == p)
                    Widgets.DrawHighlight(rowRect);
                Rect labelRect = new Rect(0f, curY, colInnerWidth, 28f);
                // The invisible button covers the whole row, so a click anywhere on it selects the
                // colonist; the highlight follows from the next frame.
                if (Widgets.ButtonInvisible(labelRect))
                    selectedPawn = p;
                Widgets.Label(labelRect, p.NameShortColored);
                curY += 30f;
            }
            Widgets.EndScrollView();
            GUI.EndGroup();

            Rect rightRect = new Rect(colListWidth + 16f, 34f, imagesAreaWidth, buttonAreaHeight - 34f);
            Widgets.Label(new Rect(rightRect.x, rightRect.y, imagesAreaWidth, 24f), "PortraitMod.TabWindow.Images".Translate());
            float gridTop = rightRect.y + 26f;
            Rect gridRect = new Rect(rightRect.x, gridTop, imagesAreaWidth, rightRect.height - 26f);
            GUI.BeginGroup(gridRect);

            float cellWidth = ThumbSize + ThumbGap;   // 70
            float cellHeight = ThumbSize + ThumbGap;
            // The column count uses the full grid width and is kept at least 1, so the row count
            // below never divides by zero.
            int imgPerRow = Mathf.FloorToInt(gridRect.width / cellWidth);
            if (imgPerRow < 1) imgPerRow = 1;
            int imgRows = Mathf.CeilToInt(imageFiles.Count / (float)imgPerRow);
            float gridContentHeight = imgRows * cellHeight;
            float gridInnerWidth = gridRect.width - 16f;
            Rect gridViewRect = new Rect(0f, 0f, gridInnerWidth, gridContentHeight);
            Widgets.BeginScrollView(gridRect.AtZero(), ref imageGridScroll, gridViewRect);

            // Only rows inside the scrolled view are drawn. With a scroll of 150, a view height of
            // 300 and 7 per row, rows 2 to 6 are drawn, which is indices 14 to 48, clipped to the
            // last file.
            float viewTop = imageGridScroll.y;
            float viewBottom = viewTop + gridRect.height;
            int minRow = Mathf.FloorToInt(viewTop / cellHeight);
            int maxRow = Mathf.CeilToInt(viewBottom / cellHeight) - 1;
            if (minRow < 0) minRow = 0;
            if (maxRow < 0) maxRow = -1;
            int startIndex = minRow * imgPerRow;
            // With no files, endIndex is -1 and the loop below does not run.
            int endIndex = Mathf.Min(imageFiles.Count - 1, (maxRow + 1) * imgPerRow - 1);

            for (int i = startIndex; i <= endIndex; i++)
            {
                int col = i % imgPerRow;
                int row = i / imgPerRow;
                Rect thumbRect = new Rect(col * cellWidth, row * cellHeight, ThumbSize, ThumbSize);
                Texture2D thumb = PortraitCache.GetThumbnail(imageFiles[i]);
                if (thumb != null)
                    GUI.DrawTexture(thumbRect, thumb);
                else
                {
                    // A missing thumbnail draws as a grey square, and GUI.color is set back to
                    // white so later textures are not tinted.
                    GUI.color = Color.grey;
                    GUI.DrawTexture(thumbRect, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                Widgets.DrawBox(thumbRect);
                if (Widgets.ButtonInvisible(thumbRect))
                {
                    if (selectedPawn != null)
                    {
                        // Load full texture for UV reference
                        Texture2D fullTex = PortraitCache.GetOrLoad(imageFiles[i]);
                        if (fullTex != null)
                        {
                            // Open all three dialogs at once (portrait / head / body)
                            float portU0 = 0f, portU1 = 1f, portV0 = 0f, portV1 = 1f;
                            // The out values seed the portrait dialog whatever the call returns;
                            // the stored path is discarded because the clicked file is used
                            // instead.
                            PortraitManager.Instance.TryGetPortraitUV(selectedPawn, out string _, out portU0, out portU1, out portV0, out portV1);

                            // Portrait dialog (left)
                            Dialog_CropPortrait portraitDialog = new Dialog_CropPortrait(selectedPawn, imageFiles[i], fullTex,
                                portU0, portU1, portV0, portV1, 50f, 150f);
                            Find.WindowStack.Add(portraitDialog);

                            // Head dialog (middle) — use existing head UV if any, else portrait UV
                            float headU0 = portU0, headU1 = portU1, headV0 = portV0, headV1 = portV1;
                            // Because out parameters are always assigned, a failed head lookup
                            // overwrites the copies above, so they are set back to the portrait
                            // values.
                            if (!PortraitManager.Instance.TryGetHeadPortraitUV(selectedPawn, out _, out headU0, out headU1, out headV0, out headV1))
                            {
                                headU0 = portU0; headU1 = portU1; headV0 = portV0; headV1 = portV1;
                            }
                            Dialog_CropHead headDialog = new Dialog_CropHead(selectedPawn, imageFiles[i], fullTex,
                                headU0, headU1, headV0, headV1, 620f, 150f);
                            Find.WindowStack.Add(headDialog);

                            // Body dialog (right)
                            Dialog_CropBody bodyDialog = new Dialog_CropBody(selectedPawn, 1180f, 150f);
                            Find.WindowStack.Add(bodyDialog);
                        }
                    }
                }
            }
            Widgets.EndScrollView();
            GUI.EndGroup();

            // Placed 4 below the lists: in a 600-high window the lists end at 525 and the slider
            // row starts at 529.
            Rect bottomRect = new Rect(rightRect.x, rightRect.y + rightRect.height + 4f, rightRect.width, 32f);
            var settings = PortraitModMain.Settings;
            float oldChance = settings.randomAssignChance;
            float sliderChance = oldChance;

            Text.Font = GameFont.Small;
            Rect chanceLabelRect = new Rect(bottomRect.x, bottomRect.y, 180f, 24f);
            Widgets.Label(chanceLabelRect, "PortraitMod.TabWindow.RandomChanceLabel".Translate());
            Rect sliderRect = new Rect(bottomRect.x + 180f, bottomRect.y, bottomRect.width - 180f - 50f, 24f);
            sliderChance = GUI.HorizontalSlider(sliderRect, sliderChance, 0f, 1f);
            // The slider snaps to 5 percent steps; for example, 0.537 times 20 rounds to 11,
            // giving 0.55. Settings are written only when the snapped value differs from the
            // stored one, so an idle slider writes nothing.
            sliderChance = Mathf.Round(sliderChance * 20f) / 20f;
            if (sliderChance != oldChance)
            {
                settings.randomAssignChance = sliderChance;
                settings.Write();
            }

            // Text.Anchor is shared state, so it is set to middle-left only for the percent label
            // and then put back to upper-left.
            Text.Anchor = TextAnchor.MiddleLeft;
            Rect percentRect = new Rect(sliderRect.xMax + 4f, bottomRect.y, 46f, 24f);
            Widgets.Label(percentRect, sliderChance.ToStringPercent());
            Text.Anchor = TextAnchor.UpperLeft;
        }
    }
}

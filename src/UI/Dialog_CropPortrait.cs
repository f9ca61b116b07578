/*
 * Lets the player pick a rectangle of a pawn's portrait texture in normalized coordinates, with u
 * running left to right and v bottom to top. The uMin/uMax/vMin/vMax fields are the only region
 * state. Aspect presets, dragging on the preview and the slider panel each rewrite them, and
 * ClampUVPositionKeepSize pulls them back into the unit square. Only the confirm button hands the
 * region to PortraitManager.
 */
using System;
using Verse;
using UnityEngine;
using PortraitMod.Core;

namespace PortraitMod.UI {
    public class Dialog_CropPortrait : Window {
        private Pawn pawn;
        private string portraitPath;
        private Texture2D sourceTex;

        private float uMin = 0f, uMax = 1f, vMin = 0f, vMax = 1f;
        /// <summary>
        /// Holds the last scale slider value. DrawSliders resizes the region by the ratio of the
        /// new value to this one, so scaling is relative, and SetAspectFill sets it back to 1.
        /// </summary>
        private float cropScale = 1f;
        private bool dragging = false;
        /// <summary>
        /// Holds the cursor position minus the box's top-left corner at mouse down, so the same
        /// point of the box stays under the cursor while dragging.
        /// </summary>
        private Vector2 dragOffset;
        private const float ImageDisplaySize = 300f;

        public override Vector2 InitialSize => new Vector2(560f, 620f);

        public Dialog_CropPortrait(Pawn pawn, string path, Texture2D tex,
            float initUMin, float initUMax, float initVMin, float initVMax,
            float startX = 50f, float startY = 150f) {
            this.pawn = pawn;
            this.portraitPath = path;
            this.sourceTex = tex;

            uMin = initUMin;
            uMax = initUMax;
            vMin = initVMin;
            vMax = initVMax;
            cropScale = 1f;

            doCloseButton = true;
            doCloseX = true;
            forcePause = true;
            draggable = true;
            resizeable = false;

            windowRect.x = startX;
            windowRect.y = startY;
        }

        public override void PostOpen() {
            base.PostOpen();
            windowRect.x = 50f;
            windowRect.y = 150f;
        }

        /// <summary>
        /// Resizes the region to the largest box of the given pixel aspect (width over height) that
        /// fits the image, keeping its current center. Example: a 400x300 image (aspect 1.33) with
        /// target 1 takes the first branch, giving vRange 1 and uRange 0.75, which is a
        /// 300x300-pixel box.
        /// </summary>
        private void SetAspectFill(float targetAspect) {
            if (sourceTex == null) return;
            float imgAspect = (float)sourceTex.width / sourceTex.height;
            float uRange, vRange;
            if (imgAspect > targetAspect) {
                vRange = 1f;
                uRange = targetAspect / imgAspect;
            } else {
                uRange = 1f;
                vRange = imgAspect / targetAspect;
            }
            float cu = (uMin + uMax) / 2f;
            float cv = (vMin + vMax) / 2f;
            uMin = cu - uRange / 2f;
            uMax = cu + uRange / 2f;
            vMin = cv - vRange / 2f;
            vMax = cv + vRange / 2f;
            ClampUVPositionKeepSize(ref uMin, ref uMax, ref vMin, ref vMax);
            cropScale = 1f;
        }

        /// <summary>
        /// Slides the region back inside 0..1 on each axis while keeping its width and height, so
        /// u0 -0.1 and u1 0.65 become 0 and 0.75. The second group of checks trims a side only when
        /// it is longer than 1.
        /// </summary>
        private void ClampUVPositionKeepSize(ref float u0, ref float u1, ref float v0, ref float v1) {
            float w = u1 - u0, h = v1 - v0;
            if (u0 < 0f) { u0 = 0f; u1 = w; }
            if (u1 > 1f) { u1 = 1f; u0 = 1f - w; }
            if (v0 < 0f) { v0 = 0f; v1 = h; }
            if (v1 > 1f) { v1 = 1f; v0 = 1f - h; }
            if (u0 < 0f) u0 = 0f;
            if (u1 > 1f) u1 = 1f;
            if (v0 < 0f) v0 = 0f;
            if (v1 > 1f) v1 = 1f;
        }

        public override void DoWindowContents(Rect inRect) {
            Rect previewRect = new Rect(10f, 10f, ImageDisplaySize, ImageDisplaySize);
            DrawCropPreview(previewRect);

            Rect rightRect = new Rect(previewRect.xMax + 10f, 10f, 190f, 400f);
            DrawSliders(rightRect);

            Rect presetRect = new Rect(10f, 320f, 80f, 30f);
            if (Widgets.ButtonText(presetRect, "1:1")) SetAspectFill(1f);
            presetRect.x += 85f;
            if (Widgets.ButtonText(presetRect, "2:3")) SetAspectFill(2f / 3f);
            presetRect.x += 85f;
            if (Widgets.ButtonText(presetRect, "5:7")) SetAspectFill(5f / 7f);

            Rect btnRect = new Rect(inRect.width - 120f, 355f, 100f, 30f);
            // Only this button stores the region; closing through the close button or X passes
            // nothing on.
            if (Widgets.ButtonText(btnRect, "PortraitMod.CropDialog.Confirm".Translate())) {
                PortraitManager.Instance.SetPortraitUV(pawn, portraitPath, uMin, uMax, vMin, vMax);
                Find.WindowStack.TryRemove(this);
            }
        }

        private void DrawCropPreview(Rect rect) {
            if (sourceTex == null) return;

            GUI.color = new Color(0.1f, 0.1f, 0.12f, 0.85f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Fits the whole image into the square preview at its own aspect and centers it; a
            // 600x400 image has aspect 1.5, giving a 300x200 imgRect 50 pixels down.
            float imgAspect = (float)sourceTex.width / sourceTex.height;
            float rectAspect = rect.width / rect.height;
            float imgW, imgH;
            if (imgAspect > rectAspect) {
                imgW = rect.width;
                imgH = rect.width / imgAspect;
            } else {
                imgH = rect.height;
                imgW = rect.height * imgAspect;
            }
            Rect imgRect = new Rect(rect.x + (rect.width - imgW) / 2f,
                                    rect.y + (rect.height - imgH) / 2f,
                                    imgW, imgH);
            GUI.DrawTexture(imgRect, sourceTex);

            // GUI y grows downward while v grows upward, so the box's top edge comes from vMax;
            // with vMax 0.8 the top lies 20% of imgH below imgRect.y.
            float cropY = imgRect.y + imgH * (1f - vMax);
            float cropX = imgRect.x + imgW * uMin;
            float cropW = imgW * (uMax - uMin);
            float cropH = imgH * (vMax - vMin);
            Rect cropRect = new Rect(cropX, cropY, cropW, cropH);

            GUI.color = new Color(1, 1, 1, 0.3f);
            GUI.DrawTexture(cropRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            Widgets.DrawBox(cropRect, 2);

            Event e = Event.current;
            // A drag starts only when the press lands inside the box, and Use consumes the event
            // so later controls do not also handle it.
            if (e.type == EventType.MouseDown && cropRect.Contains(e.mousePosition)) {
                dragging = true;
                dragOffset = e.mousePosition - cropRect.position;
                e.Use();
            }
            if (e.type == EventType.MouseUp)
                dragging = false;
            if (dragging && e.type == EventType.MouseDrag) {
                Vector2 targetPos = e.mousePosition - dragOffset;
                // Limiting the top-left corner to the image minus the box size keeps the whole box
                // on the image.
                targetPos.x = Mathf.Clamp(targetPos.x, imgRect.x, imgRect.xMax - cropW);
                targetPos.y = Mathf.Clamp(targetPos.y, imgRect.y, imgRect.yMax - cropH);
                // Converts the pixel position back to coordinates at the same size, flipping
                // vertically so the top edge becomes vMax.
                uMin = (targetPos.x - imgRect.x) / imgW;
                uMax = uMin + cropW / imgW;
                float cropTop = 1f - (targetPos.y - imgRect.y) / imgH;
                float cropBottom = cropTop - cropH / imgH;
                vMin = cropBottom;
                vMax = cropTop;
                e.Use();
            }
        }

        private void DrawSliders(Rect rect) {
            Listing_Standard listing = new Listing_Standard(GameFont.Small);
            listing.Begin(rect);

            // Center and size are rebuilt from the region each frame, so drags and presets show on
            // the sliders at once.
            float cu = (uMin + uMax) / 2f;
            float uRange = uMax - uMin;
            float cv = (vMin + vMax) / 2f;
            float vRange = vMax - vMin;

            listing.Label("PortraitMod.CropDialog.HorizontalPos".Translate());
            cu = listing.SliderLabeled("PortraitMod.CropDialog.U_Center".Translate(), cu, 0f, 1f, 0.4f);
            listing.Label("PortraitMod.CropDialog.VerticalPos".Translate());
            cv = listing.SliderLabeled("PortraitMod.CropDialog.V_Center".Translate(), cv, 0f, 1f, 0.4f);
            listing.Gap(6f);

            listing.Label("PortraitMod.CropDialog.CropWidth".Translate());
            uRange = listing.SliderLabeled("PortraitMod.CropDialog.Width".Translate(), uRange, 0.01f, 1f, 0.4f);
            listing.Gap(6f);
            listing.Label("PortraitMod.CropDialog.CropHeight".Translate());
            vRange = listing.SliderLabeled("PortraitMod.CropDialog.Height".Translate(), vRange, 0.01f, 1f, 0.4f);
            listing.Gap(6f);

            listing.Label("PortraitMod.CropDialog.Scale".Translate());
            float newScale = listing.SliderLabeled("PortraitMod.CropDialog.ScaleValue".Translate(), cropScale, 0.01f, 1f, 0.4f);
            // Moving the scale slider from 1 to 0.5 gives factor 0.5 and halves both sizes, and
            // each size is then capped at 1.
            if (newScale != cropScale) {
                float factor = newScale / cropScale;
                cropScale = newScale;
                uRange *= factor;
                vRange *= factor;
                if (uRange > 1f) uRange = 1f;
                if (vRange > 1f) vRange = 1f;
            } else {
                cropScale = newScale;
            }

            // Keeps the center far enough from each edge for the box to fit; a width of 0.4 limits
            // the center to 0.2..0.8.
            cu = Mathf.Clamp(cu, uRange / 2f, 1f - uRange / 2f);
            cv = Mathf.Clamp(cv, vRange / 2f, 1f - vRange / 2f);
            uMin = cu - uRange / 2f;
            uMax = cu + uRange / 2f;
            vMin = cv - vRange / 2f;
            vMax = cv + vRange / 2f;
            ClampUVPositionKeepSize(ref uMin, ref uMax, ref vMin, ref vMax);

            listing.End();
        }
    }
}

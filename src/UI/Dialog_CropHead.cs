/*
 * Lets the player choose the region of a head image to show, as a UV box edited by dragging on the
 * preview, by sliders or by preset aspect buttons. The caller supplies the texture, its path and
 * the starting box. All edits stay in the dialog's fields until Confirm passes the path and box to
 * PortraitManager.SetHeadPortraitUV and closes the window. Each frame the preview, the sliders and
 * the ratio buttons run in that order and share the same UV and drag fields.
 */
using UnityEngine;
using Verse;
using PortraitMod.Core;

namespace PortraitMod.UI;

public class Dialog_CropHead : Window
{
    private Pawn pawn;
    private string imagePath;
    private Texture2D sourceTex;

    /// <summary>
    /// Crop box in texture UV, with v measured upward from the bottom. The constructor overwrites
    /// these defaults with the caller's values.
    /// </summary>
    private float uMin = 0f, uMax = 1f, vMin = 0f, vMax = 1f;
    private float cropScale = 1f; // 灰色框缩放

    private bool dragging;
    /// <summary>
    /// Cursor position minus the box's top-left corner when the drag began, reused on each
    /// MouseDrag event.
    /// </summary>
    private Vector2 dragOffset;
    private const float ImageDisplaySize = 300f;

    public override Vector2 InitialSize => new Vector2(560f, 620f);

    public Dialog_CropHead(Pawn pawn, string path, Texture2D tex,
                            float initUMin, float initUMax, float initVMin, float initVMax,
                            float startX = 620f, float startY = 150f)
    {
        this.pawn = pawn;
        imagePath = path;
        sourceTex = tex;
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

    public override void PostOpen()
    {
        base.PostOpen();
        // Moves the window to fixed coordinates after opening, which replaces the startX/startY
        // values set in the constructor.
        windowRect.x = 620f;
        windowRect.y = 150f;
    }

    /// <summary>
    /// Resizes the box to the largest one whose pixel aspect matches targetAspect. For example, a
    /// 1024x512 image (aspect 2) with 2:3 gives vH 1 and uW (2/3)/2, about 0.333, which is roughly
    /// 341x512 pixels. The box center is kept, and the box is then shifted inside the image.
    /// </summary>
    private void SetAspectFill(float targetAspect)
    {
        if (sourceTex == null) return;
        float imgAspect = (float)sourceTex.width / sourceTex.height;
        float uW, vH;
        if (imgAspect > targetAspect)
        {
            vH = 1f;
            uW = vH * targetAspect / imgAspect;
        }
        else
        {
            uW = 1f;
            vH = uW * imgAspect / targetAspect;
        }
        float uCenter = (uMin + uMax) / 2f;
        float vCenter = (vMin + vMax) / 2f;
        uMin = uCenter - uW / 2f;
        uMax = uCenter + uW / 2f;
        vMin = vCenter - vH / 2f;
        vMax = vCenter + vH / 2f;
        ClampUVPositionKeepSize(ref uMin, ref uMax, ref vMin, ref vMax);
        // Without this reset, the next scale change would be measured against a size the box no
        // longer has.
        cropScale = 1f; // 重置缩放滑块
    }

    /// <summary>
    /// Moves the box back inside 0..1 at the same size, and trims only an axis wider than 1.
    /// </summary>
    private void ClampUVPositionKeepSize(ref float u0, ref float u1, ref float v0, ref float v1)
    {
        float width = u1 - u0;
        float height = v1 - v0;
        if (u0 < 0f) { u0 = 0f; u1 = width; }
        if (u1 > 1f) { u1 = 1f; u0 = 1f - width; }
        if (v0 < 0f) { v0 = 0f; v1 = height; }
        if (v1 > 1f) { v1 = 1f; v0 = 1f - height; }
        if (u0 < 0f) u0 = 0f;
        if (u1 > 1f) u1 = 1f;
        if (v0 < 0f) v0 = 0f;
        if (v1 > 1f) v1 = 1f;
    }

    public override void DoWindowContents(Rect inRect)
    {
        Rect previewRect = new Rect(10f, 10f, ImageDisplaySize, ImageDisplaySize);
        DrawCropPreview(previewRect);

        Rect slidersRect = new Rect(previewRect.xMax + 10f, 10f, 190f, ImageDisplaySize + 100f);
        DrawSliders(slidersRect);

        Rect ratioRow = new Rect(10f, 320f, 80f, 30f);
        if (Widgets.ButtonText(ratioRow, "1:1")) SetAspectFill(1f);
        ratioRow.x += 85f;
        if (Widgets.ButtonText(ratioRow, "2:3")) SetAspectFill(2f / 3f);
        ratioRow.x += 85f;
        if (Widgets.ButtonText(ratioRow, "5:7")) SetAspectFill(5f / 7f);

        // Confirm is placed below the ratio row, which sits just under the 300 px preview that
        // starts at y 10.
        Rect confirmRect = new Rect(inRect.width - 120f, 355f, 100f, 30f);
        if (Widgets.ButtonText(confirmRect, "PortraitMod.CropDialog.Confirm".Translate()))
        {
            // Nothing is stored before this point, so closing with the X or the close button
            // leaves the saved head crop unchanged.
            PortraitManager.Instance.SetHeadPortraitUV(pawn, imagePath, uMin, uMax, vMin, vMax);
            Find.WindowStack.TryRemove(this);
        }
    }

    /// <summary>
    /// Fits sourceTex into rect with its aspect kept and centered, draws the crop box on top, and
    /// moves the box while it is dragged.
    /// </summary>
    private void DrawCropPreview(Rect rect)
    {
        if (sourceTex == null) return;
        GUI.color = new Color(0.1f, 0.1f, 0.12f, 0.85f);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = Color.white;

        float texAspect = (float)sourceTex.width / sourceTex.height;
        float boxAspect = rect.width / rect.height;
        float drawW, drawH;
        if (texAspect > boxAspect)
        {
            drawW = rect.width;
            drawH = rect.width / texAspect;
        }
        else
        {
            drawH = rect.height;
            drawW = rect.height * texAspect;
        }
        Rect texDisplayRect = new Rect(rect.x + (rect.width - drawW) / 2f, rect.y + (rect.height - drawH) / 2f, drawW, drawH);
        GUI.DrawTexture(texDisplayRect, sourceTex);

        float cropX = uMin * texDisplayRect.width + texDisplayRect.xMin;
        // The top edge comes from vMax because v runs upward and GUI y runs downward.
        float cropY = (1f - vMax) * texDisplayRect.height + texDisplayRect.yMin;
        float cropW = (uMax - uMin) * texDisplayRect.width;
        float cropH = (vMax - vMin) * texDisplayRect.height;
        Rect cropRect = new Rect(cropX, cropY, cropW, cropH);

        GUI.color = new Color(1f, 1f, 1f, 0.3f);
        GUI.DrawTexture(cropRect, Texture2D.whiteTexture);
        GUI.color = Color.white;
        Widgets.DrawBox(cropRect, 2);

        Event currentEvent = Event.current;
        if (currentEvent.type == EventType.MouseDown && cropRect.Contains(currentEvent.mousePosition))
        {
            dragging = true;
            dragOffset = currentEvent.mousePosition - cropRect.position;
            currentEvent.Use();
        }
        // Releasing the mouse anywhere ends the drag.
        if (currentEvent.type == EventType.MouseUp)
            dragging = false;

        if (dragging && currentEvent.type == EventType.MouseDrag)
        {
            Vector2 newPos = currentEvent.mousePosition - dragOffset;
            // The box stays entirely on the drawn image, and its UV size is preserved through the
            // conversion below.
            newPos.x = Mathf.Clamp(newPos.x, texDisplayRect.xMin, texDisplayRect.xMax - cropW);
            newPos.y = Mathf.Clamp(newPos.y, texDisplayRect.yMin, texDisplayRect.yMax - cropH);
            uMin = (newPos.x - texDisplayRect.xMin) / texDisplayRect.width;
            uMax = uMin + cropW / texDisplayRect.width;
            float vTop = 1f - (newPos.y - texDisplayRect.yMin) / texDisplayRect.height;
            float vBottom = vTop - cropH / texDisplayRect.height;
            vMin = vBottom;
            vMax = vTop;
            currentEvent.Use();
        }
    }

    /// <summary>
    /// Works on the box as a center and a size, then rebuilds the four edges every frame. Each
    /// center is clamped to half the size from either edge so the box stays inside 0..1.
    /// </summary>
    private void DrawSliders(Rect rect)
    {
        Listing_Standard ls = new Listing_Standard(GameFont.Tiny);
        ls.Begin(rect);
        float uCenter = (uMin + uMax) / 2f, uWidth = uMax - uMin;
        float vCenter = (vMin + vMax) / 2f, vHeight = vMax - vMin;
        ls.Label("PortraitMod.CropDialog.HorizontalPos".Translate());
        uCenter = ls.SliderLabeled("PortraitMod.CropDialog.U_Center".Translate(), uCenter, 0f, 1f);
        ls.Label("PortraitMod.CropDialog.VerticalPos".Translate());
        vCenter = ls.SliderLabeled("PortraitMod.CropDialog.V_Center".Translate(), vCenter, 0f, 1f);
        ls.Gap(6f);
        ls.Label("PortraitMod.CropDialog.CropWidth".Translate());
        uWidth = ls.SliderLabeled("PortraitMod.CropDialog.Width".Translate(), uWidth, 0.01f, 1f);
        ls.Gap(6f);
        ls.Label("PortraitMod.CropDialog.CropHeight".Translate());
        vHeight = ls.SliderLabeled("PortraitMod.CropDialog.Height".Translate(), vHeight, 0.01f, 1f);
        ls.Gap(6f);
        // 灰色框缩放
        ls.Label("PortraitMod.CropDialog.Scale".Translate());
        // Scale multiplies width and height by newScale/cropScale, so 1 to 0.5 halves both. Each
        // result is capped at 1 per axis, and the 0.01 minimum keeps the divisor positive.
        float newScale = ls.SliderLabeled("PortraitMod.CropDialog.ScaleValue".Translate(), cropScale, 0.01f, 1f);
        if (newScale != cropScale)
        {
            float ratio = newScale / cropScale;
            cropScale = newScale;
            uWidth *= ratio;
            vHeight *= ratio;
            if (uWidth > 1f) uWidth = 1f;
            if (vHeight > 1f) vHeight = 1f;
        }
        else
            cropScale = newScale;

        uCenter = Mathf.Clamp(uCenter, uWidth / 2f, 1f - uWidth / 2f);
        vCenter = Mathf.Clamp(vCenter, vHeight / 2f, 1f - vHeight / 2f);
        uMin = uCenter - uWidth / 2f;
        uMax = uCenter + uWidth / 2f;
        vMin = vCenter - vHeight / 2f;
        vMax = vCenter + vHeight / 2f;
        ClampUVPositionKeepSize(ref uMin, ref uMax, ref vMin, ref vMax);
        ls.End();
    }
}

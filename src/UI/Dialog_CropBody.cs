/*
 * Lets the player choose the visible part of a pawn's cached body render as a UV box, set hat and
 * per-apparel hiding, and store the result in PortraitManager. Each frame, DoWindowContents draws
 * the preview first, then the sliders, then the buttons. Dragging and the sliders edit the same
 * four UV fields, so changes from either control carry into the other. Hat and apparel toggles are
 * written to PortraitManager right away. The crop is stored only when a confirm button calls
 * SaveAndClose. Without a cached body texture, a blank placeholder stands in for the preview and
 * the ratio buttons do nothing.
 */
using RimWorld;
using UnityEngine;
using Verse;
using PortraitMod.Core;
using System.Collections.Generic;
using System.Linq;

namespace PortraitMod.UI;

public class Dialog_CropBody : Window
{
    private Pawn pawn;
    /// <summary>
    /// Looked up from HeadIconRenderer.bodyPortraitCache in PostOpen. It stays null when the pawn
    /// has no cached entry, which switches the preview to the placeholder and disables the ratio
    /// buttons.
    /// </summary>
    private Texture? bodyTexCache;

    // 当前裁剪的 UV 范围（单位矩形内）
    private float bodyUMin = 0f, bodyUMax = 1f, bodyVMin = 0f, bodyVMax = 1f;

    // 灰色框缩放（0.01~1） – 保持与人物头像的缩放逻辑一致
    private float cropScale = 1f;

    // 拖拽状态（框整体拖拽）
    private bool dragging;
    /// <summary>
    /// Cursor position minus the box's top-left corner at the moment of the press. It is kept
    /// across frames so the box keeps its grip point instead of jumping to the cursor while
    /// dragged.
    /// </summary>
    private Vector2 dragOffset;

    // 预览区大小
    private const float PreviewSize = 300f;
    private const float Gap = 6f;
    private const float RowHeight = 28f;

    // 衣物相关
    private List<Apparel> apparels;
    /// <summary>
    /// Hide flags per def, mirrored from PortraitManager. Because the key is ThingDef, two worn
    /// items with the same def share one checkbox state.
    /// </summary>
    private Dictionary<ThingDef, bool> hideStates;
    private Vector2 apparelScrollPos = Vector2.zero;

    public override Vector2 InitialSize => new Vector2(680f, 850f);

    /// <summary>
    /// Starts from the saved body crop for this pawn's thingIDNumber if there is one, otherwise
    /// from the full image (0..1 on both axes). Worn apparel is read once here, so the list does
    /// not follow outfit changes made while the dialog is open.
    /// </summary>
    public Dialog_CropBody(Pawn pawn, float startX = 1180f, float startY = 150f)
    {
        this.pawn = pawn;
        doCloseButton = true;
        doCloseX = true;
        forcePause = true;
        draggable = true;
        resizeable = false;

        windowRect.x = startX;
        windowRect.y = startY;

        // 加载已有局部裁剪（使用 PortraitUV）
        if (PortraitManager.Instance.headBodyCroppings.TryGetValue(pawn.thingIDNumber, out var existing))
        {
            bodyUMin = existing.uMin;
            bodyUMax = existing.uMax;
            bodyVMin = existing.vMin;
            bodyVMax = existing.vMax;
        }

        // 初始化衣物列表
        apparels = pawn.apparel?.WornApparel?.ToList() ?? new List<Apparel>();
        // Initial flags come from PortraitManager, so reopening the dialog shows the choices
        // already stored.
        hideStates = new Dictionary<ThingDef, bool>();
        foreach (var ap in apparels)
            hideStates[ap.def] = PortraitManager.Instance.IsApparelHidden(pawn, ap.def);
    }

    public override void PostOpen()
    {
        base.PostOpen();
        // Moves the window to fixed coordinates after opening, which replaces the startX/startY
        // values applied in the constructor.
        windowRect.x = 1180f;
        windowRect.y = 150f;

        if (pawn != null)
        {
            // TryGetValue leaves bodyTexCache null when no render is cached for this pawn.
            HeadIconRenderer.bodyPortraitCache.TryGetValue(pawn.thingIDNumber, out bodyTexCache);
        }
    }

    public override void DoWindowContents(Rect inRect)
    {
        // ---------- 标题 ----------
        Rect titleRect = new Rect(inRect.x + 10f, inRect.y + 10f, inRect.width - 20f, 24f);
        Widgets.Label(titleRect, "PortraitMod.CropBody.Title".Translate());

        // ---------- 上方区域：预览 + 滑块 ----------
        Rect previewRect = new Rect(inRect.x + 10f, inRect.y + 36f, PreviewSize, PreviewSize);
        // The preview runs before DrawSliders, so a drag made this frame is already in the UV
        // fields when the sliders read their center and size.
        if (bodyTexCache != null)
            DrawCropPreview(previewRect, bodyTexCache, ref bodyUMin, ref bodyUMax, ref bodyVMin, ref bodyVMax, ref dragging, ref dragOffset);
        else
            DrawPlaceholderPreview(previewRect, ref bodyUMin, ref bodyUMax, ref bodyVMin, ref bodyVMax, ref dragging, ref dragOffset);

        Rect slidersRect = new Rect(previewRect.xMax + 10f, inRect.y + 36f, 190f, PreviewSize + 100f);
        // 传递 cropScale 给滑块绘制
        DrawSliders(slidersRect, ref bodyUMin, ref bodyUMax, ref bodyVMin, ref bodyVMax, ref cropScale);

        // 预览区下方的三个比例按钮
        Rect ratioRow = new Rect(inRect.x + 10f, inRect.y + PreviewSize + 46f, 80f, 30f);
        // Keeps the current box center and resizes the box to the chosen on-screen aspect. Because
        // this needs the texture's own aspect, the buttons do nothing when bodyTexCache is null.
        if (Widgets.ButtonText(ratioRow, "1:1")) SetAspectFill(ref bodyUMin, ref bodyUMax, ref bodyVMin, ref bodyVMax, 1f, bodyTexCache);
        ratioRow.x += 85f;
        if (Widgets.ButtonText(ratioRow, "2:3")) SetAspectFill(ref bodyUMin, ref bodyUMax, ref bodyVMin, ref bodyVMax, 2f / 3f, bodyTexCache);
        ratioRow.x += 85f;
        if (Widgets.ButtonText(ratioRow, "5:7")) SetAspectFill(ref bodyUMin, ref bodyUMax, ref bodyVMin, ref bodyVMax, 5f / 7f, bodyTexCache);

        float buttonsY = inRect.y + PreviewSize + 86f;
        Rect confirmSyncRect = new Rect(inRect.x + 10f, buttonsY, 140f, 30f);
        // SaveAndClose removes the window, so the else branches skip drawing the remaining
        // controls in that same frame.
        if (Widgets.ButtonText(confirmSyncRect, "PortraitMod.CropBody.ConfirmSyncAll".Translate()))
        {
            SaveAndClose(syncAll: true);
        }
        else
        {
            // 全局帽子状态
            bool globalHide = PortraitManager.Instance.headHideHats.TryGetValue(pawn.thingIDNumber, out bool v) && v;
            // Hat hiding is stored per pawn in headHideHats, and a missing entry counts as shown.
            // The toggle writes immediately and is not reverted by closing without confirming.
            Rect hatToggleRect = new Rect(confirmSyncRect.xMax + 6f, buttonsY, 130f, 30f);
            string hatLabel = globalHide ? "PortraitMod.CropBody.ShowHat".Translate() : "PortraitMod.CropBody.HideHat".Translate();
            if (Widgets.ButtonText(hatToggleRect, hatLabel))
                PortraitManager.Instance.headHideHats[pawn.thingIDNumber] = !globalHide;

            Rect syncHatRect = new Rect(hatToggleRect.xMax + 6f, buttonsY, 120f, 30f);
            if (Widgets.ButtonText(syncHatRect, "PortraitMod.CropBody.SyncHatSetting".Translate()))
            {
                // Reads the stored flag again instead of reusing globalHide, so a toggle clicked
                // earlier in this frame is the value copied to every free colonist on all maps.
                bool hideNow = PortraitManager.Instance.headHideHats.TryGetValue(pawn.thingIDNumber, out bool val) && val;
                foreach (Pawn p in PawnsFinder.AllMaps_FreeColonists)
                    PortraitManager.Instance.headHideHats[p.thingIDNumber] = hideNow;
            }

            Rect confirmRect = new Rect(syncHatRect.xMax + 6f, buttonsY, 90f, 30f);
            if (Widgets.ButtonText(confirmRect, "PortraitMod.CropDialog.Confirm".Translate()))
            {
                SaveAndClose(syncAll: false);
            }
            else
            {
                // ---------- 隐藏衣物区域 ----------
                float listStartY = buttonsY + 38f + 10f;
                GUI.color = Color.gray;
                Widgets.DrawLine(new Vector2(inRect.x + 10f, listStartY),
                                 new Vector2(inRect.xMax - 10f, listStartY), Color.gray, 1f);
                GUI.color = Color.white;

                Rect headerRect = new Rect(inRect.x + 10f, listStartY + 10f, inRect.width - 20f, 24f);
                Widgets.Label(headerRect, "PortraitMod.CropBody.HideApparel".Translate());

                float scrollViewY = listStartY + 40f;
                // Whatever height remains below the header goes to the apparel list. When the
                // window leaves no room, the method returns before drawing it.
                float listHeight = inRect.yMax - scrollViewY - 10f;
                if (listHeight <= 0) return;

                Rect scrollViewRect = new Rect(inRect.x + 10f, scrollViewY, inRect.width - 20f, listHeight);

                if (apparels.Count == 0)
                {
                    Widgets.Label(scrollViewRect, "No apparel worn.");
                }
                else
                {
                    // Content height is one 28 px row per worn item plus 4 px of padding. The 16
                    // px taken off the width leaves room for the vertical scrollbar.
                    float viewHeight = apparels.Count * RowHeight + 4f;
                    Rect viewRect = new Rect(0f, 0f, scrollViewRect.width - 16f, viewHeight);
                    Widgets.BeginScrollView(scrollViewRect, ref apparelScrollPos, viewRect);

                    float curY = 0f;
                    foreach (var ap in apparels)
                    {
                        Rect rowRect = new Rect(0f, curY, scrollViewRect.width - 16f, RowHeight);
                        Rect iconRect = new Rect(0f, curY + 2f, 24f, 24f);
                        Widgets.ThingIcon(iconRect, ap);
                        Rect labelRect = new Rect(RowHeight, curY, scrollViewRect.width - 16f - 60f, RowHeight);
                        Widgets.Label(labelRect, ap.LabelCap);

                        Rect checkboxRect = new Rect(scrollViewRect.width - 16f - 24f, curY + 4f, 20f, 20f);
                        // The checkbox edits a local copy. A difference from the stored flag means
                        // the box was clicked this frame, and the new value is then written both
                        // to hideStates and straight to PortraitManager.
                        bool hideValue = hideStates[ap.def];
                        Widgets.Checkbox(checkboxRect.position, ref hideValue, 24f, false);
                        if (hideValue != hideStates[ap.def])
                        {
                            hideStates[ap.def] = hideValue;
                            PortraitManager.Instance.SetApparelHidden(pawn, ap.def, hideValue);
                        }
                        curY += RowHeight;
                    }
                    Widgets.EndScrollView();
                }
            }
        }
    }

    // ---------- 保存逻辑 ----------
    private void SaveAndClose(bool syncAll)
    {
        // With syncAll, the same crop values are written for every free colonist on all maps, and
        // each one is switched to the body portrait. The current pawn is then written separately,
        // which also covers a pawn missing from that colonist list.
        if (syncAll)
        {
            var uv = new PortraitManager.PortraitUV
            {
                uMin = bodyUMin,
                uMax = bodyUMax,
                vMin = bodyVMin,
                vMax = bodyVMax
            };
            foreach (Pawn p in PawnsFinder.AllMaps_FreeColonists)
            {
                PortraitManager.Instance.headBodyCroppings[p.thingIDNumber] = uv;
                PortraitManager.Instance.headUseBodyPortrait[p.thingIDNumber] = true;
            }
        }

        PortraitManager.Instance.headBodyCroppings[pawn.thingIDNumber] = new PortraitManager.PortraitUV
        {
            uMin = bodyUMin,
            uMax = bodyUMax,
            vMin = bodyVMin,
            vMax = bodyVMax
        };
        PortraitManager.Instance.headUseBodyPortrait[pawn.thingIDNumber] = true;
        Find.WindowStack.TryRemove(this);
    }

    /// <summary>
    /// Resizes the box so its pixel aspect, not its UV aspect, equals targetAspect, at the largest
    /// size that fits. For example, a 512x1024 texture (aspect 0.5) with 1:1 gives uW 1 and vH 0.5,
    /// which is 512x512 pixels. The box keeps its previous center and is then shifted back inside
    /// 0..1.
    /// </summary>
    private void SetAspectFill(ref float u0, ref float u1, ref float v0, ref float v1, float targetAspect, Texture? tex)
    {
        if (tex == null) return;
        float texAspect = (float)tex.width / tex.height;
        float uW, vH;
        if (texAspect > targetAspect)
        {
            vH = 1f;
            uW = vH * targetAspect / texAspect;
        }
        else
        {
            uW = 1f;
            vH = uW * texAspect / targetAspect;
        }
        float uCenter = (u0 + u1) / 2f;
        float vCenter = (v0 + v1) / 2f;
        u0 = uCenter - uW / 2f;
        u1 = uCenter + uW / 2f;
        v0 = vCenter - vH / 2f;
        v1 = vCenter + vH / 2f;
        ClampUVPositionKeepSize(ref u0, ref u1, ref v0, ref v1);
    }

    /// <summary>
    /// Shifts a box that sticks out of the unit square back inside without changing its size; for
    /// example, u0 -0.1 and u1 0.5 become 0 and 0.6. The last four clamps only trim a box larger
    /// than 1 on an axis, which shifting alone cannot fit.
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

    /// <summary>
    /// Fits the texture into rect with its aspect kept and centered, draws the crop box over it,
    /// and lets the box be dragged at a fixed size. The UVs and drag state are ref parameters, so
    /// changes land in the dialog's fields and persist between frames.
    /// </summary>
    private void DrawCropPreview(Rect rect, Texture tex,
        ref float u0, ref float u1, ref float v0, ref float v1,
        ref bool dragging, ref Vector2 dragOffset)
    {
        if (tex == null) return;
        GUI.color = new Color(0.1f, 0.1f, 0.12f, 0.85f);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = Color.white;

        float texAspect = (float)tex.width / tex.height;
        float boxAspect = rect.width / rect.height;
        float drawW, drawH;
        // A texture wider than the box fills the width. For example, a 2:1 texture in the 300 px
        // square is drawn at 300x150, centered vertically.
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
        GUI.DrawTexture(texDisplayRect, tex);

        float cropX = u0 * texDisplayRect.width + texDisplayRect.xMin;
        // v grows upward while GUI y grows downward, so the box top comes from v1. For example, v1
        // of 0.8 puts the top edge 20% of the way down the image.
        float cropY = (1f - v1) * texDisplayRect.height + texDisplayRect.yMin;
        float cropW = (u1 - u0) * texDisplayRect.width;
        float cropH = (v1 - v0) * texDisplayRect.height;
        Rect cropRect = new Rect(cropX, cropY, cropW, cropH);

        GUI.color = new Color(1f, 1f, 1f, 0.3f);
        GUI.DrawTexture(cropRect, Texture2D.whiteTexture);
        GUI.color = Color.white;
        Widgets.DrawBox(cropRect, 2);

        Event currentEvent = Event.current;
        // A press inside the box starts a drag. Use() consumes the event so controls drawn later
        // in the frame do not also react to it.
        if (currentEvent.type == EventType.MouseDown && cropRect.Contains(currentEvent.mousePosition))
        {
            dragging = true;
            dragOffset = currentEvent.mousePosition - cropRect.position;
            currentEvent.Use();
        }
        // Releasing the mouse anywhere ends the drag, including outside the box.
        if (currentEvent.type == EventType.MouseUp)
            dragging = false;

        if (dragging && currentEvent.type == EventType.MouseDrag)
        {
            Vector2 newPos = currentEvent.mousePosition - dragOffset;
            // Clamping the top-left corner to the image extent minus the box size keeps the whole
            // box on the image.
            newPos.x = Mathf.Clamp(newPos.x, texDisplayRect.xMin, texDisplayRect.xMax - cropW);
            newPos.y = Mathf.Clamp(newPos.y, texDisplayRect.yMin, texDisplayRect.yMax - cropH);
            u0 = (newPos.x - texDisplayRect.xMin) / texDisplayRect.width;
            u1 = u0 + cropW / texDisplayRect.width;
            // Converts screen y back to v with the same flip. The height comes from cropH, so the
            // box size is unchanged by the move.
            float vTop = 1f - (newPos.y - texDisplayRect.yMin) / texDisplayRect.height;
            float vBottom = vTop - cropH / texDisplayRect.height;
            v0 = vBottom;
            v1 = vTop;
            currentEvent.Use();
        }
    }

    /// <summary>
    /// Same drag handling as DrawCropPreview, except the unit square maps onto the whole rect
    /// because there is no texture aspect to fit.
    /// </summary>
    private void DrawPlaceholderPreview(Rect rect, ref float u0, ref float u1, ref float v0, ref float v1,
        ref bool dragging, ref Vector2 dragOffset)
    {
        GUI.color = new Color(0.15f, 0.15f, 0.15f, 0.8f);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = Color.white;

        float cropX = rect.x + rect.width * u0;
        float cropY = rect.y + rect.height * (1f - v1);
        float cropW = rect.width * (u1 - u0);
        float cropH = rect.height * (v1 - v0);
        Rect cropRect = new Rect(cropX, cropY, cropW, cropH);
        GUI.color = new Color(1f, 1f, 1f, 0.2f);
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
        if (currentEvent.type == EventType.MouseUp)
            dragging = false;

        if (dragging && currentEvent.type == EventType.MouseDrag)
        {
            Vector2 newPos = currentEvent.mousePosition - dragOffset;
            newPos.x = Mathf.Clamp(newPos.x, rect.x, rect.xMax - cropW);
            newPos.y = Mathf.Clamp(newPos.y, rect.y, rect.yMax - cropH);
            u0 = (newPos.x - rect.x) / rect.width;
            u1 = u0 + cropW / rect.width;
            float vTop = 1f - (newPos.y - rect.y) / rect.height;
            float vBottom = vTop - cropH / rect.height;
            v0 = vBottom;
            v1 = vTop;
            currentEvent.Use();
        }
    }

    /// <summary>
    /// Edits the box as a center plus a size: it reads both from the current UVs, applies any
    /// slider changes, and then rebuilds the edges. It runs every frame, so the box is renormalized
    /// into 0..1 even when no slider moves.
    /// </summary>
    private void DrawSliders(Rect rect, ref float u0, ref float u1, ref float v0, ref float v1, ref float scale)
    {
        Listing_Standard ls = new Listing_Standard(GameFont.Tiny);
        ls.Begin(rect);
        float uCenter = (u0 + u1) / 2f, uWidth = u1 - u0;
        float vCenter = (v0 + v1) / 2f, vHeight = v1 - v0;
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
        // Scale multiplies width and height by newScale/scale, so the box keeps its shape. For
        // example, going from 1 to 0.5 turns a 0.8 x 0.6 box into 0.4 x 0.3. The slider's 0.01
        // minimum keeps the divisor above zero, and scale starts at 1 each time the dialog opens.
        float newScale = ls.SliderLabeled("PortraitMod.CropDialog.ScaleValue".Translate(), scale, 0.01f, 1f);
        if (newScale != scale)
        {
            float ratio = newScale / scale;
            scale = newScale;
            uWidth *= ratio;
            vHeight *= ratio;
            if (uWidth > 1f) uWidth = 1f;
            if (vHeight > 1f) vHeight = 1f;
        }
        else
            scale = newScale;

        // Limits each center to half the box size from either edge. For example, a width of 0.4
        // allows centers from 0.2 to 0.8.
        uCenter = Mathf.Clamp(uCenter, uWidth / 2f, 1f - uWidth / 2f);
        vCenter = Mathf.Clamp(vCenter, vHeight / 2f, 1f - vHeight / 2f);
        u0 = uCenter - uWidth / 2f;
        u1 = uCenter + uWidth / 2f;
        v0 = vCenter - vHeight / 2f;
        v1 = vCenter + vHeight / 2f;
        ClampUVPositionKeepSize(ref u0, ref u1, ref v0, ref v1);
        ls.End();
    }

    public override void PreClose()
    {
        base.PreClose();
    }
}

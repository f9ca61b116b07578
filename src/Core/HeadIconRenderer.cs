/*
 * Draws a portrait head for each pawn in the shared list at the screen center stored for it on the
 * PortraitManager. Optional status patches are placed around each head by offsets that all pawns
 * share, and all mouse input for heads and patches is handled in the same IMGUI event pass.
 * RenderHeads runs once per GUI event: it refreshes the caches, then tries an active patch drag,
 * scroll zoom, a patch press, a right-button group drag, a left press, and a left drag or release,
 * in that order. Heads are drawn only when no branch returned early and the event was not a left
 * drag or release of a held head. Drag state lives in static fields so it carries over between
 * events, and the patch offset getter and setter choose a field by the active patch number.
 */
using System.Collections.Generic;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace PortraitMod.Core
{
    [StaticConstructorOnStartup]
    public static class HeadIconRenderer
    {
        /// <summary>
        /// Order matters: heads are drawn in list order, so later pawns sit on top, and
        /// draggingHeadIndex stores a position in this list rather than a thing ID.
        /// </summary>
        public static List<Pawn> pawns = new List<Pawn>();
        /// <summary>
        /// Pixel width and height of each head, kept within MinSize..MaxSize by scroll zoom and
        /// copied to pm.headIconSize whenever it changes.
        /// </summary>
        public static float headSize = 48f;
        /// <summary>
        /// At the default 48 px one unit is 1.5 px; patch drags divide pixel movement by this, so
        /// stored offsets stay in units and patches follow the zoom.
        /// </summary>
        public static float Unit => headSize / 32f;   // 基础偏移单位（以头像直径的1/32为单位）
        public const float MinSize = 24f;
        public const float MaxSize = 256f;
        public const float AttractThreshold = 60f;
        public const float PatchHitMargin = 6f;       // 色块命中区域扩展像素

        // 色块拖动
        public static int draggingPatch = -1;
        public static Vector2 dragPatchStartMouse;
        /// <summary>
        /// The offset at press time; each drag event adds the total mouse movement to it instead of
        /// adding small steps, so rounding never builds up drift.
        /// </summary>
        public static Vector2 dragPatchStartGlobalOffset;

        // 整体拖动
        public static int draggingHeadIndex = -1;
        /// <summary>
        /// Head center minus mouse at press, so the head keeps its grab point instead of jumping
        /// its center onto the cursor.
        /// </summary>
        public static Vector2 dragHeadOffset;
        public static Vector2 dragHeadStartMouse;

        // 右键整体拖动
        public static bool draggingAllRight = false;
        /// <summary>
        /// True only while a right-button group drag is active; it is set and cleared together with
        /// draggingAllRight.
        /// </summary>
        public static bool showPatchBorders = false;
        public static Vector2 dragAllStartMouse;
        /// <summary>
        /// Snapshot of every center taken at right-button press; each drag event recomputes
        /// positions from it plus the total mouse delta.
        /// </summary>
        public static Dictionary<int, Vector2> dragAllStartCenters;

        // 人物头标缓存
        public static Dictionary<int, Texture> bodyPortraitCache = new Dictionary<int, Texture>();
        public static int bodyPortraitCacheTick = 0;
        public static Dictionary<int, List<Texture>> statusIconCache = new Dictionary<int, List<Texture>>();
        public static int statusUpdateTick = 0;
        public static Texture2D deadColonistTex = null;

        // 死亡状态缓存
        public static Dictionary<int, bool> deadCache = new Dictionary<int, bool>();
        public static int deadUpdateTick = 0;

        // 透明度缓存
        public static Dictionary<int, float> alphaCache = new Dictionary<int, float>();
        public static int alphaUpdateTick = 0;

        // 全玩家 pawn 缓存
        public static List<Pawn> allPlayerPawnCache = new List<Pawn>();
        public static int allPawnUpdateTick = 0;

        public static void Initialize()
        {
            HeadIconInit.Initialize();
        }

        /// <summary>
        /// Each branch that handles the event calls ev.Use(), which turns ev.type into Used so the
        /// later type checks fail. Many branches also return, which skips drawing for that event.
        /// </summary>
        public static void RenderHeads()
        {
            PortraitManager pm = PortraitManager.Instance;
            // With no manager or with icons hidden, nothing is drawn or handled, and any drag
            // state is left as it was.
            if (pm == null || !pm.showHeadIcons) return;

            HeadIconCaches.UpdateAllCaches(pm);
            Event ev = Event.current;
            float headPixel = headSize;
            float unit = Unit;
            Vector2 mouse = ev.mousePosition;

            // 色块拖动优先
            if (draggingPatch >= 0)
            {
                // rawType is checked so the release still ends the drag when Unity filters the
                // event. The offset is rounded again so it ends on whole units even if no drag
                // event came.
                if (ev.rawType == EventType.MouseUp && ev.button == 0)
                {
                    Vector2 off = GetCurrentPatchOffset();
                    off.x = Mathf.Round(off.x); off.y = Mathf.Round(off.y);
                    SetCurrentPatchOffset(off);
                    draggingPatch = -1;
                    ev.Use();
                    return;
                }
                if (ev.type == EventType.MouseDrag && ev.button == 0)
                {
                    // Example with unit 1.5: start offset (4,-2) and a mouse move of (9,-3) px
                    // give (4+6, -2-2) = (10,-4) units.
                    Vector2 mouseDelta = mouse - dragPatchStartMouse;
                    Vector2 rawNewOffset = dragPatchStartGlobalOffset + mouseDelta / unit;
                    Vector2 newOffset = new Vector2(Mathf.Round(rawNewOffset.x), Mathf.Round(rawNewOffset.y));
                    SetCurrentPatchOffset(newOffset);
                    ev.Use();
                    return;
                }
            }

            // 鼠标悬停在头像上滚轮缩放
            bool locked = PortraitManager.Instance.headLocked;
            // Zoom only applies when the layout is unlocked and the cursor is over a head;
            // elsewhere the scroll passes through to the game.
            if (!locked && ev.type == EventType.ScrollWheel)
            {
                bool over = HeadIconDrawing.IsOverAnyHead(mouse, headPixel);
                if (over)
                {
                    // Scrolling down gives a positive delta.y, so the heads shrink by 6 px per
                    // scroll step.
                    float delta = -ev.delta.y * 6f;
                    float newSize = Mathf.Clamp(headPixel + delta, MinSize, MaxSize);
                    // At the MinSize or MaxSize limit the clamp leaves the size unchanged, and no
                    // center is moved.
                    if (Mathf.Abs(newSize - headPixel) > 0.1f)
                    {
                        // Centers scale around the cursor so the point under it stays put. Going
                        // from 48 to 54 px gives a scale of 1.125, so a head 100 px right of the
                        // cursor moves to 112.5 px. Pawns with no stored center are skipped.
                        float scale = newSize / headPixel;
                        foreach (Pawn p in pawns)
                        {
                            int id = p.thingIDNumber;
                            if (pm.headIconCenters.TryGetValue(id, out Vector2 oldCenter))
                                pm.headIconCenters[id] = mouse + (oldCenter - mouse) * scale;
                        }
                        headSize = newSize;
                        pm.headIconSize = newSize;
                        ev.Use();
                    }
                    // Returns whether or not the size changed, so a scroll over a head never
                    // reaches the later branches.
                    return;
                }
            }

            // 色块拖动命中检测（锁定时跳过）
            if (!PortraitManager.Instance.patchesLocked && ev.type == EventType.MouseDown && ev.button == 0 && draggingHeadIndex < 0 && !draggingAllRight)
            {
                for (int i = 0; i < pawns.Count; i++)
                {
                    Pawn p = pawns[i];
                    if (!pm.headIconCenters.TryGetValue(p.thingIDNumber, out Vector2 center)) continue;
                    if (pm.showName)
                    {
                        Rect patchRect = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.nameOffset, 0);
                        if (patchRect.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(0, mouse); return; }
                    }
                    if (pm.showStatus)
                    {
                        Rect sr = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.statusOffset, 3);
                        if (sr.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(3, mouse); return; }
                    }
                    if (pm.showWeapon && p.Drafted)
                    {
                        Rect wr = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.weaponOffset, 2);
                        if (wr.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(2, mouse); return; }
                    }
                    if (pm.showHunger)
                    {
                        Rect hr = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.hungerOffset, 4);
                        if (hr.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(4, mouse); return; }
                    }
                    if (pm.showRest)
                    {
                        Rect rr = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.restOffset, 5);
                        if (rr.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(5, mouse); return; }
                    }
                    if (pm.showHealth)
                    {
                        Rect hr = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.healthOffset, 6);
                        if (hr.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(6, mouse); return; }
                    }
                    if (pm.showMood)
                    {
                        Rect mr = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.moodOffset, 7);
                        if (mr.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(7, mouse); return; }
                    }
                    if (pm.showAction)
                    {
                        Rect ar = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.actionOffset, 8);
                        if (ar.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(8, mouse); return; }
                    }
                    if (pm.showNote)
                    {
                        Rect nr = HeadIconPatches.GetPatchRect(center, headPixel, unit, pm.noteOffset, 9);
                        if (nr.ExpandedBy(PatchHitMargin).Contains(mouse)) { StartPatchDrag(9, mouse); return; }
                    }
                }
            }

            // 找到鼠标下的头像（用于整体拖动）
            int hoverIndex = -1;
            // Searching from the end finds the last-drawn and therefore topmost head when heads
            // overlap.
            for (int i = pawns.Count - 1; i >= 0; i--)
            {
                if (pm.headIconCenters.TryGetValue(pawns[i].thingIDNumber, out Vector2 center))
                {
                    Rect r = new Rect(center.x - headPixel / 2, center.y - headPixel / 2, headPixel, headPixel);
                    if (r.Contains(mouse)) { hoverIndex = i; break; }
                }
            }

            // 右键整体拖动：开始
            if (!locked && ev.type == EventType.MouseDown && ev.button == 1 && hoverIndex >= 0 && draggingHeadIndex < 0 && draggingPatch < 0)
            {
                draggingAllRight = true;
                showPatchBorders = true;
                dragAllStartMouse = mouse;
                // A copy is taken, so writes to headIconCenters during the drag do not change the
                // start positions.
                dragAllStartCenters = new Dictionary<int, Vector2>(pm.headIconCenters);
                ev.Use();
            }

            // 右键整体拖动：进行中
            if (draggingAllRight && ev.type == EventType.MouseDrag && ev.button == 1)
            {
                Vector2 delta = mouse - dragAllStartMouse;
                // At 48 px the grid step is 3 px; a center that would land at 107 becomes
                // round(35.67) × 3 = 108.
                float gridStep = headPixel / 16f;   // 磁吸格子大小（头像的1/16）
                // Only pawns that had a center at press time are moved.
                foreach (int key in dragAllStartCenters.Keys)
                {
                    Vector2 start = dragAllStartCenters[key];
                    Vector2 newCenter = start + delta;
                    // 磁吸到格子
                    newCenter.x = Mathf.Round(newCenter.x / gridStep) * gridStep;
                    newCenter.y = Mathf.Round(newCenter.y / gridStep) * gridStep;
                    pm.headIconCenters[key] = newCenter;
                }
                ev.Use();
            }

            // 右键整体拖动：结束
            if (draggingAllRight && ev.rawType == EventType.MouseUp && ev.button == 1)
            {
                draggingAllRight = false;
                showPatchBorders = false;
                ev.Use();
            }

            // 整体拖动：开始（锁定时也可触发，用于选中）
            if (ev.type == EventType.MouseDown && ev.button == 0 && hoverIndex >= 0 && draggingHeadIndex < 0 && draggingPatch < 0 && !draggingAllRight)
            {
                // 双击跳转并选中（锁定时也可触发）
                if (ev.clickCount == 2)
                {
                    Pawn p = pawns[hoverIndex];
                    // A dead pawn's corpse on a map is handled first: the view switches to that
                    // map if needed, the camera jumps there and the corpse is selected alone.
                    if (p.Corpse != null && p.Corpse.Spawned)
                    {
                        Map map = p.Corpse.Map;
                        if (map != null && map != Find.CurrentMap)
                            Current.Game.CurrentMap = map;
                        CameraJumper.TryJump(p.Corpse);
                        Find.Selector.ClearSelection();
                        Find.Selector.Select(p.Corpse, false, true);
                    }
                    else if (p.IsWorldPawn() || p.IsCaravanMember())
                    {
                        Caravan caravan = p.GetCaravan();
                        if (caravan != null)
                            CameraJumper.TryJumpAndSelect(caravan);
                    }
                    else if (p.Spawned)
                    {
                        if (p.Map != Find.CurrentMap)
                            Current.Game.CurrentMap = p.Map;
                        CameraJumper.TryJump(p);
                        Find.Selector.ClearSelection();
                        Find.Selector.Select(p, false, true);
                    }
                    // The double-click is consumed even when no case matched.
                    ev.Use();
                    return;
                }

                // Unlocked, a press only starts a drag, and selection waits for the release, so
                // moving a head does not select it.
                if (!locked)
                {
                    draggingHeadIndex = hoverIndex;
                    Vector2 c = pm.headIconCenters[pawns[hoverIndex].thingIDNumber];
                    dragHeadOffset = c - mouse;
                    dragHeadStartMouse = mouse;
                    ev.Use();
                    return;
                }
                else
                {
                    // 锁定状态下，只允许选择殖民者，不允许选择其他派系成员
                    Pawn pawn = pawns[hoverIndex];
                    Thing target = pawn.Dead && pawn.Corpse != null && pawn.Corpse.Spawned ? pawn.Corpse : pawn;
                    if (target != pawn || !pawn.IsWorldPawn())
                    {
                        if (!Find.Selector.IsSelected(target))
                        {
                            Find.Selector.ClearSelection();
                            Find.Selector.Select(target, false, true);
                        }
                        ev.Use();
                        return;
                    }
                }
            }

            // 整体拖动：进行中
            if (draggingHeadIndex >= 0 && ev.type == EventType.MouseDrag && ev.button == 0)
            {
                // Snaps to the same 1/16-of-a-head grid as the group drag.
                Vector2 rawNewCenter = mouse + dragHeadOffset;
                float gridStep = headPixel / 16f;
                Vector2 newCenter = new Vector2(
                    Mathf.Round(rawNewCenter.x / gridStep) * gridStep,
                    Mathf.Round(rawNewCenter.y / gridStep) * gridStep
                );
                pm.headIconCenters[pawns[draggingHeadIndex].thingIDNumber] = newCenter;
                ev.Use();
            }
            // 整体拖动：结束
            else if (draggingHeadIndex >= 0 && ev.rawType == EventType.MouseUp && ev.button == 0)
            {
                Pawn pawn = pawns[draggingHeadIndex];
                Vector2 c = pm.headIconCenters[pawn.thingIDNumber];
                float moved = Vector2.Distance(mouse, dragHeadStartMouse);
                // A release within 2 px of the press counts as a click. It selects the spawned
                // corpse of a dead pawn, or otherwise any pawn that is not a world pawn. An item
                // that is already selected is left alone, so the rest of a multi-selection
                // survives.
                if (moved < 2f)
                {
                    // 视为单击：选中
                    draggingHeadIndex = -1;
                    if (pawn.Dead && pawn.Corpse != null && pawn.Corpse.Spawned)
                    {
                        if (!Find.Selector.IsSelected(pawn.Corpse))
                        {
                            Find.Selector.ClearSelection();
                            Find.Selector.Select(pawn.Corpse, false, true);
                        }
                    }
                    else if (!pawn.IsWorldPawn())
                    {
                        if (!Find.Selector.IsSelected(pawn))
                        {
                            Find.Selector.ClearSelection();
                            Find.Selector.Select(pawn, false, true);
                        }
                    }
                    ev.Use();
                }
                else
                {
                    draggingHeadIndex = -1;
                    ev.Use();
                }
            }
            else
            {
                // 绘制所有头像及其状态色块
                foreach (Pawn p in pawns)
                {
                    int id = p.thingIDNumber;
                    if (!pm.headIconCenters.TryGetValue(id, out Vector2 center)) continue;
                    float size = headPixel;
                    Rect mainRect = new Rect(center.x - size / 2, center.y - size / 2, size, size);
                    HeadIconDrawing.DrawHead(mainRect, p);
                    if (pm.showName) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.nameOffset, 0), 0, p);
                    if (pm.showStatus) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.statusOffset, 3), 3, p);
                    if (pm.showWeapon && p.Drafted) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.weaponOffset, 2), 2, p);
                    if (pm.showHunger) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.hungerOffset, 4), 4, p);
                    if (pm.showRest) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.restOffset, 5), 5, p);
                    if (pm.showHealth) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.healthOffset, 6), 6, p);
                    if (pm.showMood) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.moodOffset, 7), 7, p);
                    if (pm.showAction) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.actionOffset, 8), 8, p);
                    if (pm.showNote) HeadIconPatches.DrawPatch(HeadIconPatches.GetPatchRect(center, size, unit, pm.noteOffset, 9), 9, p);
                }
            }
        }

        /// <summary>
        /// draggingPatch must be set before reading the start offset, because GetCurrentPatchOffset
        /// chooses its field from it.
        /// </summary>
        public static void StartPatchDrag(int type, Vector2 mouse)
        {
            draggingPatch = type;
            dragPatchStartMouse = mouse;
            dragPatchStartGlobalOffset = GetCurrentPatchOffset();
            Event.current.Use();
        }

        /// <summary>
        /// Numbers with no case, including -1, return Vector2.zero.
        /// </summary>
        public static Vector2 GetCurrentPatchOffset()
        {
            switch (draggingPatch)
            {
                case 0: return PortraitManager.Instance.nameOffset;
                case 2: return PortraitManager.Instance.weaponOffset;
                case 3: return PortraitManager.Instance.statusOffset;
                case 4: return PortraitManager.Instance.hungerOffset;
                case 5: return PortraitManager.Instance.restOffset;
                case 6: return PortraitManager.Instance.healthOffset;
                case 7: return PortraitManager.Instance.moodOffset;
                case 8: return PortraitManager.Instance.actionOffset;
                case 9: return PortraitManager.Instance.noteOffset;
                default: return Vector2.zero;
            }
        }

        /// <summary>
        /// Numbers with no case are ignored, so nothing changes when no patch is being dragged.
        /// </summary>
        public static void SetCurrentPatchOffset(Vector2 offset)
        {
            switch (draggingPatch)
            {
                case 0: PortraitManager.Instance.nameOffset = offset; break;
                case 2: PortraitManager.Instance.weaponOffset = offset; break;
                case 3: PortraitManager.Instance.statusOffset = offset; break;
                case 4: PortraitManager.Instance.hungerOffset = offset; break;
                case 5: PortraitManager.Instance.restOffset = offset; break;
                case 6: PortraitManager.Instance.healthOffset = offset; break;
                case 7: PortraitManager.Instance.moodOffset = offset; break;
                case 8: PortraitManager.Instance.actionOffset = offset; break;
                case 9: PortraitManager.Instance.noteOffset = offset; break;
            }
        }
    }
}

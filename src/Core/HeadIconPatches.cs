/*
 * Lays out and draws the overlay panels around a colonist's head and builds the status icon list.
 * GetPatchRect turns a panel type number, a grid unit and a grid offset into a screen rectangle
 * centred on the head centre plus the rounded offset times the unit; DrawPatch fills such a
 * rectangle by the same type number. Drawing reads per-pawn values keyed by thingIDNumber from
 * HeadIconCaches, HeadIconRenderer.statusIconCache and the manager's headNotes, plus colours from
 * PortraitManager.Instance. The manager must exist, and cached panels show only what the caches
 * hold. GetStatusIcons returns the textures for a pawn's current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace PortraitMod.Core
{
    /// <summary>
    /// Provides helper logic for grid alignment and patch drawing,
    /// as well as building the status icons used by the renderer patches.
    /// </summary>
    public static class HeadIconPatches
    {
        /// <summary>
        /// Compute the rectangle of a patch given its type, offset and unit size.
        /// The offset is rounded to whole grid units.
        /// </summary>
        public static Rect GetPatchRect(Vector2 headCenter, float size, float unit, Vector2 offset, int type)
        {
            float patchW, patchH;
            // Sizes are in grid units and scale linearly with unit; with unit 2 the name patch is
            // 48 by 16 and each bar 4 by 32. Type numbers without a case here, such as 1, get a
            // one-unit square.
            switch (type)
            {
                case 0: // Name
                    patchW = 24f * unit;
                    patchH = 8f * unit;
                    break;
                case 2: // Weapon
                    patchW = 16f * unit;
                    patchH = 16f * unit;
                    break;
                case 3: // Status icons
                    patchW = 32f * unit;
                    patchH = 8f * unit;
                    break;
                case 4: // Hunger bar
                    patchW = 2f * unit;
                    patchH = 16f * unit;
                    break;
                case 5: // Rest bar
                    patchW = 2f * unit;
                    patchH = 16f * unit;
                    break;
                case 6: // Health bar
                    patchW = 2f * unit;
                    patchH = 16f * unit;
                    break;
                case 7: // Mood bar
                    patchW = 2f * unit;
                    patchH = 16f * unit;
                    break;
                case 8: // Action text
                    // Scale with the unit so that the text expands as the
                    // portrait grid zooms.
                    patchW = 48f * unit;
                    patchH = 8f * unit;
                    break;
                case 9: // Notes
                    // Scale the notes patch width to match other textual overlays.
                    patchW = 24f * unit;
                    patchH = 8f * unit;
                    break;
                default:
                    patchW = unit;
                    patchH = unit;
                    break;
            }

            // Top-left of the patch: headCenter plus aligned offset, shifted by half the patch size
            Vector2 alignedOffset = new Vector2(Mathf.Round(offset.x), Mathf.Round(offset.y));
            // The rectangle is centred on headCenter plus the rounded offset in units. Example:
            // headCenter (100, 100), unit 2, offset (3, -1.4) rounds to (3, -1) and scales to (6,
            // -2), so a 48 by 16 name patch gets its top-left corner at (100 + 6 - 24, 100 - 2 -
            // 8) = (82, 90).
            Vector2 center = headCenter + (alignedOffset * unit) - new Vector2(patchW / 2f, patchH / 2f);
            return new Rect(center.x, center.y, patchW, patchH);
        }

        /// <summary>
        /// Draw the patch with dynamic content.  The border is drawn while
        /// the patch is being dragged or when patch borders are shown.
        /// </summary>
        public static void DrawPatch(Rect rect, int type, Pawn pawn)
        {
            // Hide border when not dragging this patch
            bool drawBorder = HeadIconRenderer.draggingPatch == type || HeadIconRenderer.showPatchBorders;

            // drawBorder is true when HeadIconRenderer.draggingPatch equals this type or when
            // showPatchBorders is set. For example, type 4 gets a box while
            // draggingPatch is 4 but not while it is 5. A type with no case below draws nothing,
            // not even a border.
            switch (type)
            {
                case 0: // Name
                    // PortraitManager.Instance is dereferenced without a null check, so every
                    // panel that reads colours needs the manager to exist.
                    var nameColor = PortraitManager.Instance.GetCustomColor("NameTextColor", Color.white);
                    var nameOutline = PortraitManager.Instance.GetCustomColor("NameOutlineColor", Color.black);
                    var prevColor = GUI.color;
                    Text.Font = GameFont.Small;
                    Text.Anchor = TextAnchor.MiddleCenter;
                    GUI.color = nameOutline;
                    // The outline comes from drawing the name four times in the outline colour,
                    // each shifted one pixel diagonally, before the main label goes on top.
                    Widgets.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), pawn.LabelShort);
                    Widgets.Label(new Rect(rect.x - 1, rect.y - 1, rect.width, rect.height), pawn.LabelShort);
                    Widgets.Label(new Rect(rect.x + 1, rect.y - 1, rect.width, rect.height), pawn.LabelShort);
                    Widgets.Label(new Rect(rect.x - 1, rect.y + 1, rect.width, rect.height), pawn.LabelShort);
                    GUI.color = nameColor;
                    Widgets.Label(rect, pawn.LabelShort);
                    // Anchor and colour are put back so later GUI drawing starts from the
                    // upper-left anchor and the previous tint.
                    Text.Anchor = TextAnchor.UpperLeft;
                    GUI.color = prevColor;
                    if (drawBorder) Widgets.DrawBox(rect);
                    break;
                case 2: // Weapon
                    // With no primary equipment, only the border, if any, is drawn.
                    if (pawn.equipment?.Primary != null)
                        Widgets.ThingIcon(rect, pawn.equipment.Primary);
                    if (drawBorder) Widgets.DrawBox(rect);
                    break;
                case 3: // Status icons
                    if (HeadIconRenderer.statusIconCache.TryGetValue(pawn.thingIDNumber, out var icons))
                    {
                        // Icons are square at 90% of the panel height, and the row is centred
                        // for the at most four icons that the loop below draws. Example: a
                        // 64 by 16 panel gives 14.4-pixel icons; three icons span 43.2, so the row
                        // starts 10.4 pixels in and 0.8 pixels below the top.
                        float iconSize = rect.height * 0.9f;
                        float totalWidth = Mathf.Min(icons.Count, 4) * iconSize;
                        float startX = rect.x + (rect.width - totalWidth) / 2f;
                        float y = rect.y + (rect.height - iconSize) / 2f;
                        for (int i = 0; i < icons.Count && i < 4; i++)
                        {
                            var iconRect = new Rect(startX + i * iconSize, y, iconSize, iconSize);
                            GUI.DrawTexture(iconRect, icons[i]);
                        }
                    }
                    if (drawBorder) Widgets.DrawBox(rect);
                    break;
                case 4:
                case 5:
                case 6:
                case 7:
                    // A pawn with no cached value draws as value 0. Values are read as fractions
                    // of the bar height, so 0 to 1 runs from empty to full.
                    float value = 0f;
                    Color barColor = Color.gray;
                    Color bgColor;
                    switch (type)
                    {
                        case 4:
                            value = HeadIconCaches.hungerValueCache.TryGetValue(pawn.thingIDNumber, out float h) ? h : 0f;
                            barColor = PortraitManager.Instance.GetCustomColor("HungerBarForeground", Color.yellow);
                            bgColor = PortraitManager.Instance.GetCustomColor("HungerBarBackground", new Color(0, 0, 0, 0.6f));
                            break;
                        case 5:
                            value = HeadIconCaches.restValueCache.TryGetValue(pawn.thingIDNumber, out float r) ? r : 0f;
                            barColor = PortraitManager.Instance.GetCustomColor("RestBarForeground", new Color(0.4f, 0.6f, 1f));
                            bgColor = PortraitManager.Instance.GetCustomColor("RestBarBackground", new Color(0, 0, 0, 0.6f));
                            break;
                        case 6:
                            value = HeadIconCaches.healthValueCache.TryGetValue(pawn.thingIDNumber, out float hp) ? hp : 0f;
                            barColor = PortraitManager.Instance.GetCustomColor("HealthBarForeground", Color.green);
                            bgColor = PortraitManager.Instance.GetCustomColor("HealthBarBackground", new Color(0, 0, 0, 0.6f));
                            break;
                        case 7:
                            value = HeadIconCaches.moodValueCache.TryGetValue(pawn.thingIDNumber, out float m) ? m : 0f;
                            barColor = PortraitManager.Instance.GetCustomColor("MoodBarForeground", new Color(1f, 0.6f, 0.8f));
                            bgColor = PortraitManager.Instance.GetCustomColor("MoodBarBackground", new Color(0, 0, 0, 0.6f));
                            break;
                        // This branch gives bgColor a value on every path, which C# requires
                        // before it is read below.
                        default:
                            bgColor = Color.black;
                            break;
                    }
                    // Fuller bars take more of their own colour. The lerp factor runs from 0.3 at
                    // value 0 to 1 at value 1, so a half-full bar is 65% of the way from gray to
                    // its colour.
                    barColor = Color.Lerp(Color.gray, barColor, value * 0.7f + 0.3f);

                    // Background
                    GUI.color = bgColor;
                    // The white texture tinted by GUI.color gives a solid background; the colour
                    // is reset to white after each fill.
                    GUI.DrawTexture(rect, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    // Bar fill
                    var fillRect = new Rect(
                        rect.x,
                        rect.yMax - Mathf.Max(1f, rect.height * value),
                        rect.width,
                        Mathf.Max(1f, rect.height * value)
                    );
                    // The fill grows upward from the bottom edge and is at least one pixel tall.
                    // Example: a 32-pixel bar at value 0.25 starts 24 pixels down and is 8 pixels
                    // tall.
                    GUI.color = barColor;
                    GUI.DrawTexture(fillRect, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    if (drawBorder) Widgets.DrawBox(rect);
                    break;
                case 8: // Action text
                    // Action text is drawn only when the cache holds text for this pawn, in the
                    // tiny font, with the same four-offset outline as the name.
                    if (HeadIconCaches.actionTextCache.TryGetValue(pawn.thingIDNumber, out var act))
                    {
                        var actColor = PortraitManager.Instance.GetCustomColor("ActionTextColor", Color.white);
                        var actOutline = PortraitManager.Instance.GetCustomColor("ActionOutlineColor", Color.black);
                        var prev2 = GUI.color;
                        Text.Font = GameFont.Tiny;
                        Text.Anchor = TextAnchor.MiddleCenter;
                        GUI.color = actOutline;
                        Widgets.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), act);
                        Widgets.Label(new Rect(rect.x - 1, rect.y - 1, rect.width, rect.height), act);
                        Widgets.Label(new Rect(rect.x + 1, rect.y - 1, rect.width, rect.height), act);
                        Widgets.Label(new Rect(rect.x - 1, rect.y + 1, rect.width, rect.height), act);
                        GUI.color = actColor;
                        Widgets.Label(rect, act);
                        Text.Anchor = TextAnchor.UpperLeft;
                        GUI.color = prev2;
                    }
                    if (drawBorder) Widgets.DrawBox(rect);
                    break;
                case 9: // Notes
                    // A missing, null or empty note draws no text, but the border rule still
                    // applies.
                    if (PortraitManager.Instance.headNotes.TryGetValue(pawn.thingIDNumber, out var note) && !note.NullOrEmpty())
                    {
                        var nColor = PortraitManager.Instance.GetCustomColor("NoteTextColor", Color.white);
                        var nOutline = PortraitManager.Instance.GetCustomColor("NoteOutlineColor", Color.black);
                        var prev3 = GUI.color;
                        Text.Font = GameFont.Tiny;
                        Text.Anchor = TextAnchor.MiddleCenter;
                        GUI.color = nOutline;
                        Widgets.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), note);
                        Widgets.Label(new Rect(rect.x - 1, rect.y - 1, rect.width, rect.height), note);
                        Widgets.Label(new Rect(rect.x + 1, rect.y - 1, rect.width, rect.height), note);
                        Widgets.Label(new Rect(rect.x - 1, rect.y + 1, rect.width, rect.height), note);
                        GUI.color = nColor;
                        Widgets.Label(rect, note);
                        Text.Anchor = TextAnchor.UpperLeft;
                        GUI.color = prev3;
                    }
                    if (drawBorder) Widgets.DrawBox(rect);
                    break;
            }
        }

        /// <summary>
        /// Build a list of status icons for a pawn.
        /// </summary>
        public static List<Texture> GetStatusIcons(Pawn pawn)
        {
            // A dead pawn gets an empty list. Otherwise icons are appended in a fixed order:
            // mental state, medical bed, one job-related icon, burning, inspired. At most five can
            // result, and the status panel, which draws four, drops the last when all apply.
            var icons = new List<Texture>();
            if (pawn.Dead) return icons;
            // Mental states
            if (pawn.InAggroMentalState)
                icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/MentalStateAggro", true));
            else if (pawn.InMentalState)
                icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/MentalStateNonAggro", true));
            // Medical
            if (RestUtility.InBed(pawn) && RestUtility.CurrentBed(pawn).Medical)
                icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/MedicalRest", true));
            // Jobs
            if (pawn.CurJob != null && pawn.jobs.curDriver.asleep)
                icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/Sleeping", true));
            else
            {
                // Reached only when the pawn has no job or its driver is not asleep, so a sleeping
                // pawn never also shows attacking, fleeing or idle. Of those three, the first that
                // holds wins.
                bool attacking = false;
                if (pawn.CurJob != null)
                {
                    // Melee and static attack jobs count as attacking; waiting in combat counts
                    // only while a busy stance has a valid focus target.
                    if (pawn.CurJob.def == JobDefOf.AttackMelee || pawn.CurJob.def == JobDefOf.AttackStatic)
                        attacking = true;
                    else if (pawn.CurJob.def == JobDefOf.Wait_Combat && pawn.stances.curStance is Stance_Busy busy && busy.focusTarg.IsValid)
                        attacking = true;
                }
                // Idle is checked last and only once GenDate.DaysPassed is at least 1, so pawns
                // show no idle icon during the first day.
                if (attacking)
                    icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/Attacking", true));
                else if (pawn.CurJob != null && pawn.CurJob.def == JobDefOf.FleeAndCower)
                    icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/Fleeing", true));
                else if (pawn.mindState.IsIdle && GenDate.DaysPassed >= 1)
                    icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/Idle", true));
            }
            // Burning and inspiration
            if (pawn.IsBurning())
                icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/Burning", true));
            // Burning and inspiration are checked independently of the job icons, so either can
            // appear alongside any of them.
            if (pawn.Inspired)
                icons.Add(ContentFinder<Texture2D>.Get("UI/Icons/ColonistBar/Inspired", true));
            return icons;
        }
    }
}

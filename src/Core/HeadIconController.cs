/*
 * Keeps the per-colonist data the on-screen head icons read, and draws a single head icon.
 * HeadIconCaches.UpdateAllCaches first rebuilds the shared colonist list in HeadIconRenderer from
 * colonists on maps, in player caravans and in corpses that are not desiccated, whether lying or
 * carried. It then refreshes the needs, death, transparency, status icon and activity text caches
 * from that list, each only after its own settings interval in game ticks has passed.
 * HeadIconDrawing.DrawHead only reads those caches, except for the body render cache, which it
 * manages itself, and draws the background, the custom head crop or a body render, a border and a
 * death mark. IsOverAnyHead hit-tests the stored icon centers.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace PortraitMod.Core
{
    /// <summary>
    /// Caching of player colonists and head-icon data (positions, needs, death, transparency, status icons, action text).
    /// </summary>
    public static class HeadIconCaches
    {
        /// <summary>Cached action text per pawn id.</summary>
        public static Dictionary<int, string> actionTextCache = new Dictionary<int, string>();
        /// <summary>
        /// Tick of the last action text refresh; this one is kept here, while the other refresh
        /// ticks are fields on HeadIconRenderer.
        /// </summary>
        private static int actionTextUpdateTick = 0;

        // Values for hunger/rest/health/mood cached on config interval
        public static Dictionary<int, float> hungerValueCache = new Dictionary<int, float>();
        public static Dictionary<int, float> restValueCache = new Dictionary<int, float>();
        public static Dictionary<int, float> healthValueCache = new Dictionary<int, float>();
        public static Dictionary<int, float> moodValueCache = new Dictionary<int, float>();
        private static int needsValueUpdateTick = 0;

        /// <summary>
        /// The pawn list is rebuilt first because every later step walks HeadIconRenderer.pawns;
        /// each step checks its own interval, so one call may refresh none, some or all of the
        /// caches.
        /// </summary>
        public static void UpdateAllCaches(PortraitManager mgr)
        {
            UpdatePawnListCache(mgr);
            UpdateNeedsValueCaches(mgr);
            UpdateDeadCache();
            UpdateAlphaCache();
            UpdateStatusIconCache();
            UpdateActionTextCache();
        }

        private static void UpdatePawnListCache(PortraitManager mgr)
        {
            int interval = PortraitModMain.Settings.pawnListRefreshInterval;
            int currentTick = Find.TickManager.TicksGame;
            // Every update here uses the same throttle: a refresh runs only once more than the
            // interval has passed. With an interval of 60 and the last refresh at tick 1000, tick
            // 1060 is skipped and tick 1061 refreshes.
            if (currentTick - HeadIconRenderer.allPawnUpdateTick <= interval)
                return;
            HeadIconRenderer.allPawnUpdateTick = currentTick;
            // The list is rebuilt from scratch: the free colonists of each map, then the colonists
            // in player-controlled caravans.
            HeadIconRenderer.allPlayerPawnCache.Clear();
            foreach (Map map in Find.Maps)
                HeadIconRenderer.allPlayerPawnCache.AddRange(map.mapPawns.FreeColonists);
            foreach (Caravan caravan in Find.WorldObjects.Caravans)
            {
                if (caravan.IsPlayerControlled)
                {
                    foreach (Pawn cp in caravan.PawnsListForReading)
                        if (cp.IsColonist) HeadIconRenderer.allPlayerPawnCache.Add(cp);
                }
            }
            // Colonist corpses are included while they are not desiccated, both those lying on a
            // map and those carried by any spawned pawn, so a dead colonist keeps an icon until
            // the body dries out.
            foreach (Map map in Find.Maps)
            {
                List<Thing> corpses = map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse);
                foreach (Thing corpseThing in corpses)
                {
                    if (corpseThing is Corpse corpse && !corpse.IsDessicated())
                    {
                        Pawn innerPawn = corpse.InnerPawn;
                        if (innerPawn != null && innerPawn.Faction == Faction.OfPlayer && innerPawn.IsColonist)
                            HeadIconRenderer.allPlayerPawnCache.Add(innerPawn);
                    }
                }
                foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
                {
                    if (p.carryTracker.CarriedThing is Corpse corpse && !corpse.IsDessicated())
                    {
                        Pawn innerPawn = corpse.InnerPawn;
                        if (innerPawn != null && innerPawn.Faction == Faction.OfPlayer && innerPawn.IsColonist)
                            HeadIconRenderer.allPlayerPawnCache.Add(innerPawn);
                    }
                }
            }
            // Stored centers are dropped for ids no longer in the list; the ids are collected
            // first because a dictionary cannot be changed while its keys are being enumerated.
            List<int> removeIds = new List<int>();
            foreach (int id in mgr.headIconCenters.Keys)
            {
                if (!HeadIconRenderer.allPlayerPawnCache.Any(p => p.thingIDNumber == id))
                    removeIds.Add(id);
            }
            foreach (int id in removeIds)
                mgr.headIconCenters.Remove(id);
            // pawns is refilled from the cache in the same order; a pawn seen for the first time
            // gets a default center based on its index in that order, and any center already
            // stored is kept.
            HeadIconRenderer.pawns.Clear();
            foreach (Pawn p in HeadIconRenderer.allPlayerPawnCache)
            {
                HeadIconRenderer.pawns.Add(p);
                if (!mgr.headIconCenters.ContainsKey(p.thingIDNumber))
                {
                    // Default layout: centered rows span 80 percent of the screen, starting a
                    // quarter of the way down. With headSize 48 on a 1920 by 1080 screen, spacing
                    // is 54 and 28 fit per row, the first center is (231, 294), and index 30 lands
                    // at (339, 348).
                    float spacing = HeadIconRenderer.headSize + HeadIconRenderer.headSize / 8f;
                    int idx = HeadIconRenderer.pawns.Count - 1;
                    int itemsPerRow = Mathf.FloorToInt(Verse.UI.screenWidth * 0.8f / spacing);
                    // Keeping at least one per row means the index division below never divides by
                    // zero.
                    if (itemsPerRow < 1) itemsPerRow = 1;
                    int row = idx / itemsPerRow;
                    int col = idx % itemsPerRow;
                    float startX = (Verse.UI.screenWidth - itemsPerRow * spacing) / 2f + spacing / 2f;
                    float startY = Verse.UI.screenHeight * 0.25f + HeadIconRenderer.headSize / 2f;
                    mgr.headIconCenters[p.thingIDNumber] = new Vector2(startX + col * spacing, startY + row * spacing);
                }
            }
        }

        private static void UpdateNeedsValueCaches(PortraitManager mgr)
        {
            int interval = PortraitModMain.Settings.needsValueRefreshInterval;
            int currentTick = Find.TickManager.TicksGame;
            if (currentTick - needsValueUpdateTick <= interval)
                return;
            needsValueUpdateTick = currentTick;
            // The manager's mood colour cache is cleared in the same step as the four value
            // caches.
            hungerValueCache.Clear();
            restValueCache.Clear();
            healthValueCache.Clear();
            moodValueCache.Clear();
            mgr.moodColorCache.Clear();
            foreach (Pawn pawn in HeadIconRenderer.pawns)
            {
                int pid = pawn.thingIDNumber;
                // A missing need or health tracker is stored as 0 rather than skipped, so every
                // listed pawn has an entry in each cache.
                hungerValueCache[pid] = pawn.needs?.food?.CurLevelPercentage ?? 0f;
                restValueCache[pid] = pawn.needs?.rest?.CurLevelPercentage ?? 0f;
                healthValueCache[pid] = pawn.health?.summaryHealth?.SummaryHealthPercent ?? 0f;
                moodValueCache[pid] = pawn.needs?.mood?.CurLevelPercentage ?? 0f;
            }
        }

        private static void UpdateDeadCache()
        {
            int interval = PortraitModMain.Settings.deadCacheRefreshInterval;
            int currentTick = Find.TickManager.TicksGame;
            if (currentTick - HeadIconRenderer.deadUpdateTick <= interval)
                return;
            HeadIconRenderer.deadUpdateTick = currentTick;
            // Only dead pawns get an entry; DrawHead checks whether an entry exists, not what it
            // holds.
            HeadIconRenderer.deadCache.Clear();
            foreach (Pawn p in HeadIconRenderer.pawns)
                if (p.Dead) HeadIconRenderer.deadCache[p.thingIDNumber] = true;
        }

        private static void UpdateAlphaCache()
        {
            int interval = PortraitModMain.Settings.alphaCacheRefreshInterval;
            int currentTick = Find.TickManager.TicksGame;
            if (currentTick - HeadIconRenderer.alphaUpdateTick <= interval)
                return;
            HeadIconRenderer.alphaUpdateTick = currentTick;
            // Only pawns below full opacity are stored, so a missing entry means 1. Dead pawns are
            // skipped, and a pawn that is unspawned, as in a caravan, or on a map that is not a
            // player home gets 0.4.
            HeadIconRenderer.alphaCache.Clear();
            foreach (Pawn pawn in HeadIconRenderer.pawns)
            {
                if (pawn.Dead) continue;
                float a = 1f;
                // Spawned is tested first, so Map is read only for spawned pawns.
                if (!pawn.Spawned || !pawn.Map.IsPlayerHome) a = 0.4f;
                if (a < 1f) HeadIconRenderer.alphaCache[pawn.thingIDNumber] = a;
            }
        }

        private static void UpdateStatusIconCache()
        {
            int interval = PortraitModMain.Settings.statusIconRefreshInterval;
            int currentTick = Find.TickManager.TicksGame;
            if (currentTick - HeadIconRenderer.statusUpdateTick <= interval)
                return;
            HeadIconRenderer.statusUpdateTick = currentTick;
            HeadIconRenderer.statusIconCache.Clear();
            foreach (Pawn p in HeadIconRenderer.pawns)
            {
                List<Texture> icons = HeadIconPatches.GetStatusIcons(p);
                // Empty icon lists are not stored, so a missing entry means the pawn has no icons.
                if (icons.Count > 0)
                    HeadIconRenderer.statusIconCache[p.thingIDNumber] = icons;
            }
        }

        private static void UpdateActionTextCache()
        {
            int interval = PortraitModMain.Settings.actionTextRefreshInterval;
            int currentTick = Find.TickManager.TicksGame;
            if (currentTick - actionTextUpdateTick <= interval)
                return;
            actionTextUpdateTick = currentTick;
            actionTextCache.Clear();
            foreach (Pawn pawn in HeadIconRenderer.pawns)
            {
                string text = "";
                // An awake pawn with a job shows its job report, and a job whose driver is asleep
                // shows Sleeping; otherwise an idle pawn after the first game day shows Idle, and
                // any other pawn gets no entry.
                if (pawn.CurJob != null && pawn.jobs?.curDriver != null && !pawn.jobs.curDriver.asleep)
                    text = pawn.jobs.curDriver.GetReport().CapitalizeFirst();
                else if (pawn.CurJob != null && pawn.jobs?.curDriver != null && pawn.jobs.curDriver.asleep)
                    text = "Sleeping".Translate();
                else if (pawn.mindState != null && pawn.mindState.IsIdle && GenDate.DaysPassed >= 1)
                    text = "Idle".Translate();
                if (!text.NullOrEmpty())
                    actionTextCache[pawn.thingIDNumber] = text;
            }
        }
    }

    public static class HeadIconDrawing
    {
        /// <summary>
        /// Draws one icon into rect using the caches above; the only cache it refreshes is the body
        /// render cache, which it clears on its own interval.
        /// </summary>
        public static void DrawHead(Rect rect, Pawn pawn)
        {
            bool isDrafted = pawn.Drafted;
            bool isSelected = Find.Selector.IsSelected(pawn);
            // The drag index is checked against the list length because pawns is rebuilt on its
            // own interval.
            bool isDragging = (HeadIconRenderer.draggingHeadIndex >= 0 && HeadIconRenderer.pawns.Count > HeadIconRenderer.draggingHeadIndex && HeadIconRenderer.pawns[HeadIconRenderer.draggingHeadIndex] == pawn);
            bool drawBorder = isDrafted || isSelected || isDragging || HeadIconRenderer.draggingAllRight;

            Color defaultBorderColor = PortraitManager.Instance.GetCustomColor("DefaultHeadBorder", Color.black);
            Color selectedBorderColor = PortraitManager.Instance.GetCustomColor("SelectedHeadBorder", Color.white);
            Color draftedBorderColor = PortraitManager.Instance.GetCustomColor("DraftedHeadBorder", Color.white);
            // Drafted takes priority over selected, and selected over the default colour.
            Color borderColor = isDrafted ? draftedBorderColor : (isSelected ? selectedBorderColor : defaultBorderColor);

            // Background
            if (PortraitManager.Instance.showHeadBg)
            {
                Color bgColor = PortraitManager.Instance.GetCustomColor("HeadBgColor", new Color(0.2f, 0.2f, 0.22f, 0.9f));
                GUI.color = bgColor;
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // Alpha comes from the alpha cache, defaulting to 1, and it tints the portrait and the
            // border but not the background.
            float alpha = 1f;
            if (HeadIconRenderer.alphaCache.TryGetValue(pawn.thingIDNumber, out float a)) alpha = a;
            GUI.color = new Color(1f, 1f, 1f, alpha);

            // A stored head crop is used unless the colonist is switched to the body render; with
            // no head crop, the body render is used as well.
            bool headBodyFlag = PortraitManager.Instance.headUseBodyPortrait.TryGetValue(pawn.thingIDNumber, out bool val) && val;

            // UV values are normalised texture coordinates: uMin 0.25, uMax 0.75, vMin 0.5 and
            // vMax 1 give a source rect of (0.25, 0.5, 0.5, 0.5), the middle of the upper half,
            // because Unity counts v from the bottom.
            if (!headBodyFlag && PortraitManager.Instance.TryGetHeadPortraitUV(pawn, out string texPath, out float uMin, out float uMax, out float vMin, out float vMax))
            {
                Texture2D tex = PortraitCache.GetOrLoad(texPath);
                if (tex != null)
                {
                    Rect srcRect = new Rect(uMin, vMin, uMax - uMin, vMax - vMin);
                    GUI.DrawTextureWithTexCoords(rect, tex, srcRect);
                }
                else Widgets.DrawBoxSolid(rect, Color.grey);
            }
            else
            {
                int bodyInterval = PortraitModMain.Settings.bodyPortraitRefreshInterval;
                // Once the interval passes, the whole body render cache is emptied, so each
                // colonist is rendered again on its next draw.
                if (Find.TickManager.TicksGame - HeadIconRenderer.bodyPortraitCacheTick > bodyInterval)
                {
                    HeadIconRenderer.bodyPortraitCache.Clear();
                    HeadIconRenderer.bodyPortraitCacheTick = Find.TickManager.TicksGame;
                }
                int pid = pawn.thingIDNumber;
                // Renders are keyed by pawn id alone, so whatever size the first draw after a
                // clear used is the one that gets reused.
                if (!HeadIconRenderer.bodyPortraitCache.TryGetValue(pid, out Texture bodyTex))
                {
                    bool headHideHatsFlag = PortraitManager.Instance.headHideHats.TryGetValue(pawn.thingIDNumber, out bool val2) && val2;
                    List<Apparel> hiddenList = null, wornList = null;
                    // Apparel whose def name is in the colonist's hidden list is left out of the
                    // worn list only for the render, without taking it off, so it stays forced or
                    // locked; the finally block puts the list back in its order even if rendering
                    // throws.
                    if (PortraitManager.Instance.hiddenApparelDefs.TryGetValue(pawn.thingIDNumber, out List<string> hiddenDefs) && hiddenDefs.Count > 0)
                    {
                        hiddenList = new List<Apparel>();
                        foreach (Apparel ap in pawn.apparel.WornApparel)
                        {
                            if (hiddenDefs.Contains(ap.def.defName))
                            {
                                hiddenList.Add(ap);
                            }
                        }
                        wornList = new List<Apparel>(pawn.apparel.WornApparel);
                        foreach (var ap in hiddenList) pawn.apparel.WornApparel.Remove(ap);
                    }
                    try
                    {
                        // The hide-hats flag is passed negated, so headgear is drawn unless it is
                        // hidden for this colonist.
                        bodyTex = PortraitsCache.Get(pawn,
                            new Vector2(rect.width, rect.height),
                            Rot4.South,
                            default,
                            1.28205f,
                            true,
                            true,
                            !headHideHatsFlag,
                            true,
                            null,
                            null);
                    }
                    finally
                    {
                        if (hiddenList != null)
                        {
                            pawn.apparel.WornApparel.Clear();
                            pawn.apparel.WornApparel.AddRange(wornList);
                        }
                    }
                    // The result is cached even when it is null, and a null render draws as a grey
                    // box.
                    HeadIconRenderer.bodyPortraitCache[pid] = bodyTex;
                }
                if (bodyTex != null)
                {
                    // The stored body crop applies only when the head is switched to the body
                    // render; otherwise, for example when there is no head crop, the whole render
                    // is drawn.
                    if (headBodyFlag && PortraitManager.Instance.headBodyCroppings.TryGetValue(pawn.thingIDNumber, out var bodyCrop))
                    {
                        Rect srcRect = new Rect(bodyCrop.uMin, bodyCrop.vMin, bodyCrop.uMax - bodyCrop.uMin, bodyCrop.vMax - bodyCrop.vMin);
                        GUI.DrawTextureWithTexCoords(rect, bodyTex, srcRect);
                    }
                    else
                    {
                        GUI.DrawTexture(rect, bodyTex);
                    }
                }
                else Widgets.DrawBoxSolid(rect, Color.grey);
            }
            GUI.color = Color.white;

            // The border keeps the icon's alpha, so faded icons get faded borders.
            GUI.color = new Color(borderColor.r, borderColor.g, borderColor.b, alpha);
            Widgets.DrawBox(rect);
            GUI.color = Color.white;

            // Dead indicator
            if (HeadIconRenderer.deadCache.ContainsKey(pawn.thingIDNumber))
            {
                if (HeadIconRenderer.deadColonistTex != null)
                {
                    // The death mark is 80 percent of the shorter side and centered: a 50 by 60
                    // rect gets a 40-wide square at (5, 10) from its corner.
                    float markSize = Mathf.Min(rect.width, rect.height) * 0.8f;
                    Rect markRect = new Rect(rect.center.x - markSize / 2f, rect.center.y - markSize / 2f, markSize, markSize);
                    GUI.DrawTexture(markRect, HeadIconRenderer.deadColonistTex);
                }
            }
        }

        /// <summary>
        /// Tests the mouse against a square of the given size around each stored center; pawns
        /// without a center are skipped, and the first hit returns true.
        /// </summary>
        public static bool IsOverAnyHead(Vector2 mouse, float size)
        {
            foreach (Pawn p in HeadIconRenderer.pawns)
            {
                if (PortraitManager.Instance.headIconCenters.TryGetValue(p.thingIDNumber, out Vector2 center))
                {
                    Rect r = new Rect(center.x - size / 2f, center.y - size / 2f, size, size);
                    if (r.Contains(mouse))
                        return true;
                }
            }
            return false;
        }
    }
}

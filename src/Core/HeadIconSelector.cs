/*
 * Adds a Harmony prefix to the game's drag-box selection so that a box drawn over portrait heads
 * selects those pawns instead of things on the map. The prefix tests each head's square at the
 * current headSize against the box's screen rect. If any head overlaps, it replaces the selection
 * and skips the original method; if none does, the original runs as before.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;
using UnityEngine;
using HarmonyLib;
using System.Reflection;

namespace PortraitMod.Core
{
    [StaticConstructorOnStartup]
    public static class HeadIconSelector
    {
        /// <summary>
        /// The patch is applied only when both methods are found; if either is missing, the game's
        /// box selection is left unpatched.
        /// </summary>
        static HeadIconSelector()
        {
            MethodInfo original = AccessTools.Method(typeof(Selector), "SelectInsideDragBox");
            MethodInfo prefix = AccessTools.Method(typeof(HeadIconSelector), nameof(SelectHeadsFirst));
            if (original != null && prefix != null)
            {
                new Harmony("PortraitMod.HeadIconSelector").Patch(original, prefix: new HarmonyMethod(prefix));
            }
        }

        /// <summary>
        /// Returning false skips the original method. World pawns count as hits but are not
        /// selected, so a box over only world pawns clears the selection and selects nothing.
        /// </summary>
        private static bool SelectHeadsFirst(Selector __instance)
        {
            var pm = PortraitManager.Instance;
            if (pm == null) return true;
            Rect selectionRect = __instance.dragBox.ScreenRect;
            float size = HeadIconRenderer.headSize;
            var headsInRect = new List<Pawn>();
            foreach (var p in HeadIconRenderer.pawns)
            {
                if (pm.headIconCenters.TryGetValue(p.thingIDNumber, out Vector2 center))
                {
                    Rect headRect = new Rect(center.x - size / 2, center.y - size / 2, size, size);
                    if (selectionRect.Overlaps(headRect))
                        headsInRect.Add(p);
                }
            }
            if (headsInRect.Count > 0)
            {
                Find.Selector.ClearSelection();
                foreach (Pawn p in headsInRect)
                {
                    if (!p.IsWorldPawn())
                        Find.Selector.Select(p, false, true);
                }
                return false;          // 阻止原版选择殖民者
            }
            return true; // 没有命中任何头像，继续执行原版逻辑
        }
    }
}

/*
 * Keeps a set of pawn thing IDs marked as hidden; every method ignores null pawns, and IsHidden
 * reports them as not hidden. Hiding a pawn twice, or showing one that is not hidden, changes
 * nothing.
 */
using System.Collections.Generic;
using Verse;

namespace PortraitMod.Core
{
    public static class PortraitHideState
    {
        // 记录被小人像隐藏的 pawn 的 ID
        private static HashSet<int> hiddenPawnIDs = new HashSet<int>();

        public static bool IsHidden(Pawn pawn)
        {
            if (pawn == null) return false;
            return hiddenPawnIDs.Contains(pawn.thingIDNumber);
        }

        public static void Hide(Pawn pawn)
        {
            if (pawn != null) hiddenPawnIDs.Add(pawn.thingIDNumber);
        }

        public static void Show(Pawn pawn)
        {
            if (pawn != null) hiddenPawnIDs.Remove(pawn.thingIDNumber);
        }

        public static void Reset()
        {
            hiddenPawnIDs.Clear();
        }
    }
}

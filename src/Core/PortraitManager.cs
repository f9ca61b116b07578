/*
 * Keeps the add-on's per-save state as a world component, so everything here is written into each
 * saved game and read back through ExposeData. A static Instance points at the live component. UI
 * code reads and writes its public fields directly. It calls the methods for body and head image
 * crops, colonist display order, hidden apparel and custom colours. Per-pawn data is keyed by
 * thingIDNumber, not by pawn reference. GetOrderedHeadPawns should run before ReorderHeadPawns,
 * because only after it has synced the order list do the list's indices match the order shown.
 */
using System;
using System.Collections.Generic;
using Verse;
using RimWorld.Planet;
using UnityEngine;
using System.Linq;

namespace PortraitMod.Core
{
    public class PortraitManager : WorldComponent
    {
        /// <summary>
        /// Set in the constructor and again in FinalizeInit, so it refers to the component of the
        /// world most recently created or loaded. UI code with no reference to the world reads it.
        /// </summary>
        public static PortraitManager Instance { get; private set; }

        // UV-хранилище для body и head
        public class PortraitUV : IExposable
        {
            /// <summary>
            /// An image path plus a crop rectangle in normalized texture coordinates. The defaults,
            /// 0 to 1 on both axes, select the whole image.
            /// </summary>
            public string path;
            public float uMin = 0f, uMax = 1f, vMin = 0f, vMax = 1f;
            /// <summary>
            /// Saved deep inside the dictionaries below. The defaults passed here match the field
            /// initializers, so a full-image crop loads back as full-image.
            /// </summary>
            public void ExposeData()
            {
                Scribe_Values.Look(ref path, "path");
                Scribe_Values.Look(ref uMin, "uMin", 0f);
                Scribe_Values.Look(ref uMax, "uMax", 1f);
                Scribe_Values.Look(ref vMin, "vMin", 0f);
                Scribe_Values.Look(ref vMax, "vMax", 1f);
            }
        }

        /// <summary>
        /// Body and head portraits are kept in separate tables, so a pawn can have a different
        /// image or crop in each. Both map thingIDNumber to its crop.
        /// </summary>
        private Dictionary<int, PortraitUV> pawnPortraits = new Dictionary<int, PortraitUV>();
        private Dictionary<int, PortraitUV> headPortraits = new Dictionary<int, PortraitUV>();

        // Порядок отображения голов
        public List<int> headPawnsOrder = new List<int>();

        // Позиция и размер Portrait‑окна
        public float windowX = -1f;
        /// <summary>
        /// A value of -1 in windowX or windowY means the window has never been placed, and
        /// PortraitWindow then centres it on that axis.
        /// </summary>
        public float windowY = -1f;
        public float windowW = 400f;
        public float windowH = 350f;

        // --- Head Panel ---
        public Dictionary<int, Vector2> headIconCenters = new Dictionary<int, Vector2>();
        public float headIconSize = 48f;
        public bool showHeadIcons = true;

        // --- Text & Extra Needs Offsets ---
        public Vector2 nameOffset   = new Vector2(0f,  20f);
        public Vector2 weaponOffset = new Vector2(0f,  32f);
        public Vector2 statusOffset = new Vector2(0f,  12f);
        /// <summary>
        /// Hunger, rest, health and mood default to four corner positions at (±17, ±8).
        /// </summary>
        public Vector2 hungerOffset = new Vector2(17f, -8f);
        public Vector2 restOffset   = new Vector2(-17f, 8f);
        public Vector2 healthOffset = new Vector2(-17f, -8f);
        public Vector2 moodOffset   = new Vector2(17f,  8f);
        public Vector2 actionOffset = new Vector2(0f, -20f);  // action text offset
        public Vector2 noteOffset   = new Vector2(-4f, -20f); // note text offset

        // --- Visibility Toggles ---
        public bool showName   = true;
        public bool showMood   = true;
        public bool showWeapon = true;
        public bool showStatus = true;
        public bool showHunger = true;
        public bool showRest   = true;
        public bool showHealth = true;
        public bool showAction = true;
        public bool showNote   = true;
        public bool patchesLocked = true;
        public bool headLocked = true;   // H button (default locked)
        public bool showHeadBg = true;

        // --- Mood Color Cache ---
        public Dictionary<int, Color> moodColorCache = new Dictionary<int, Color>();
        public int moodUpdateTick = 0;

        // --- Per‑Pawn Body Override Data (synced from body windows) ---
        public Dictionary<int, PortraitUV> headBodyCroppings = new Dictionary<int, PortraitUV>();
        public Dictionary<int, bool> headUseBodyPortrait = new Dictionary<int, bool>();
        public Dictionary<int, bool> headHideHats = new Dictionary<int, bool>();
        public Dictionary<int, string> headNotes = new Dictionary<int, string>();

        // --- Custom Notification Colors (stored as #RRGGBBAA) ---
        public Dictionary<string, string> customColorStrings = new Dictionary<string, string>();

        // --- Per‑Pawn Hide Segments (synced from Portrait) ---
        public Dictionary<int, List<string>> hiddenApparelDefs = new Dictionary<int, List<string>>();

        public float headWindowX = -1f;      // -1 = not positioned yet
        public float headWindowY = -1f;
        public float headWindowW = 400f;
        public float headWindowH = 100f;
        public float headSize = 48f;          // base portrait square size (maintains aspect)

        public PortraitManager(World world) : base(world) { Instance = this; }
        
        // Helper — retrieve a custom color or fall back to the provided default.
        public Color GetCustomColor(string key, Color defaultColor)
        {
            // A key with no entry, or a stored string that TryParseHtmlString rejects, falls back
            // to defaultColor. For example "#FF000080" gives red with alpha 128/255, about 0.5.
            if (customColorStrings.TryGetValue(key, out string html))
            {
                if (ColorUtility.TryParseHtmlString(html, out Color col))
                    return col;
            }
            return defaultColor;
        }
        
        // Helper — store a custom color (alpha is preserved as-is in the hex string).
        public void SetCustomColor(string key, Color color)
        {
            // ToHtmlStringRGBA returns eight hex digits without a leading '#', so one is added to
            // make the string parseable by GetCustomColor. Color(1, 0, 0, 1) becomes "#FF0000FF".
            // An existing key is overwritten.
            customColorStrings[key] = "#" + ColorUtility.ToHtmlStringRGBA(color);
        }

        // Body portrait methods
        public void SetPortraitUV(Pawn pawn, string path, float uMin, float uMax, float vMin, float vMax)
        {
            // A null pawn is ignored. Each call replaces the pawn's entry with a new PortraitUV
            // rather than editing the old one.
            if (pawn == null) return;
            pawnPortraits[pawn.thingIDNumber] = new PortraitUV
            {
                path = path, uMin = uMin, uMax = uMax, vMin = vMin, vMax = vMax
            };
        }

        public bool TryGetPortraitUV(
            Pawn pawn,
            out string path,
            out float uMin,
            out float uMax,
            out float vMin,
            out float vMax)
        {
            // The outs are set to a null path and the full 0 to 1 rectangle before the lookup, so
            // a false return still leaves the caller with a full-image crop.
            path = null;
            uMin = 0f;
            uMax = 1f;
            vMin = 0f;
            vMax = 1f;

            if (pawn == null || !pawnPortraits.TryGetValue(pawn.thingIDNumber, out var uv))
                return false;

            path = uv.path;
            uMin = uv.uMin;
            uMax = uv.uMax;
            vMin = uv.vMin;
            vMax = uv.vMax;
            return true;
        }

        public bool HasPortrait(Pawn pawn) =>
            pawn != null && pawnPortraits.ContainsKey(pawn.thingIDNumber);
            
        // Head portrait methods
        public void SetHeadPortraitUV(Pawn pawn, string path, float uMin, float uMax, float vMin, float vMax)
        {
            // Same rules as SetPortraitUV, but this writes the head table.
            if (pawn == null) return;
            headPortraits[pawn.thingIDNumber] = new PortraitUV
            {
                path = path, uMin = uMin, uMax = uMax, vMin = vMin, vMax = vMax
            };
        }

        public bool TryGetHeadPortraitUV(
            Pawn pawn,
            out string path,
            out float uMin,
            out float uMax,
            out float vMin,
            out float vMax)
        {
            path = null;
            uMin = 0f;
            uMax = 1f;
            vMin = 0f;
            vMax = 1f;

            if (pawn == null || !headPortraits.TryGetValue(pawn.thingIDNumber, out var uv))
                return false;

            path = uv.path;
            uMin = uv.uMin;
            uMax = uv.uMax;
            vMin = uv.vMin;
            vMax = uv.vMax;
            return true;
        }

        public bool HasHeadPortrait(Pawn pawn) =>
            pawn != null && headPortraits.ContainsKey(pawn.thingIDNumber);

        /// <summary>
        /// Returns colonists ordered by custom drag‑drop position.
        /// New colonists are appended at the end.
        /// Removed ones are excluded.
        /// </summary>
        public List<Pawn> GetOrderedHeadPawns()
        {
            // Works in three passes. First it takes saved ids that still match a free colonist, in
            // saved order. Then it appends colonists not yet in the order list to both the result
            // and the list. Finally it drops ids with no matching colonist. With order [5, 9, 3]
            // and colonists 3, 5, 7, the result is 5, 3, 7 and the order list ends as [5, 3, 7],
            // so its indices match the returned list.
            var all = PawnsFinder.AllMaps_FreeColonists;
            var result = new List<Pawn>();

            // add ordered that exist
            foreach (int id in headPawnsOrder)
            {
                var p = all.FirstOrDefault(x => x.thingIDNumber == id);
                if (p != null) result.Add(p);
            }

            // add new colonists
            foreach (var c in all)
            {
                if (!headPawnsOrder.Contains(c.thingIDNumber))
                {
                    result.Add(c);
                    // Recording the id here keeps a newcomer at its appended place on later calls,
                    // instead of following the colonist list's own order.
                    headPawnsOrder.Add(c.thingIDNumber);
                }
            }

            // remove dead
            headPawnsOrder.RemoveAll(id => !all.Any(p => p.thingIDNumber == id));

            return result;
        }

        /// <summary>
        /// Reorder drag‑drop.
        /// </summary>
        public void ReorderHeadPawns(int from, int to)
        {
            // Both indices must lie within the current order list, and out-of-range moves are
            // ignored. The id is removed before it is inserted, so "to" counts positions in the
            // shortened list. Moving from 0 to 2 on [5, 3, 7] gives [3, 7, 5].
            if (from < 0 || to < 0 || from >= headPawnsOrder.Count || to >= headPawnsOrder.Count)
                return;

            int id = headPawnsOrder[from];
            headPawnsOrder.RemoveAt(from);
            headPawnsOrder.Insert(to, id);
        }

        /// <summary>
        /// Drops only the body portrait; the head portrait entry stays.
        /// </summary>
        public void RemovePortrait(int pawnId) => pawnPortraits.Remove(pawnId);
        
        // --- Per‑Pawn Hide Segments ---
        public void SetApparelHidden(Pawn pawn, ThingDef def, bool hidden)
        {
            // Entries are defName strings, so the hidden state is saved as text, and
            // IsApparelHidden reports true for any item of that def on the pawn.
            if (pawn == null || def == null) return;
            int id = pawn.thingIDNumber;
            if (!hiddenApparelDefs.ContainsKey(id))
                hiddenApparelDefs[id] = new List<string>();
            string name = def.defName;
            if (hidden)
            {
                // The Contains check keeps each defName in the list at most once.
                if (!hiddenApparelDefs[id].Contains(name))
                    hiddenApparelDefs[id].Add(name);
            }
            else
            {
                hiddenApparelDefs[id].Remove(name);
            }
            // A pawn whose list empties is removed, so a key in hiddenApparelDefs always means at
            // least one hidden def.
            if (hiddenApparelDefs[id].Count == 0)
                hiddenApparelDefs.Remove(id);
        }

        public bool IsApparelHidden(Pawn pawn, ThingDef def)
        {
            if (pawn == null || def == null) return false;
            int id = pawn.thingIDNumber;
            return hiddenApparelDefs.TryGetValue(id, out var list) && list.Contains(def.defName);
        }

        public void SyncHiddenApparel(Pawn from, Pawn to)
        {
            if (from == null || to == null) return;
            int fromId = from.thingIDNumber;
            // If the source pawn hides nothing, the target's list is left as it is rather than
            // cleared.
            if (!hiddenApparelDefs.TryGetValue(fromId, out var list) || list.Count == 0) return;
            int toId = to.thingIDNumber;
            if (!hiddenApparelDefs.ContainsKey(toId))
                hiddenApparelDefs[toId] = new List<string>();
            // A new list is made so that later changes to one pawn's hidden set do not show up in
            // the other's.
            hiddenApparelDefs[toId] = new List<string>(list);
        }

        public override void ExposeData()
        {
            base.ExposeData();

            // Dictionaries of PortraitUV use LookMode.Deep so each crop is saved through its own
            // ExposeData. Int keys and plain values use LookMode.Value.
            Scribe_Collections.Look(ref pawnPortraits, "pawnPortraits", LookMode.Value, LookMode.Deep);
            Scribe_Collections.Look(ref headPortraits, "headPortraits", LookMode.Value, LookMode.Deep);
            Scribe_Collections.Look(ref headPawnsOrder, "headPawnsOrder", LookMode.Value);

            // Window position & size
            Scribe_Values.Look(ref windowX, "windowX", -1f);
            Scribe_Values.Look(ref windowY, "windowY", -1f);
            Scribe_Values.Look(ref windowW, "windowW", 400f);
            Scribe_Values.Look(ref windowH, "windowH", 350f);

            // Portrait sub‑window state
            Scribe_Values.Look(ref headWindowX, "headWindowX", -1f);
            Scribe_Values.Look(ref headWindowY, "headWindowY", -1f);
            Scribe_Values.Look(ref headWindowW, "headWindowW", 400f);
            Scribe_Values.Look(ref headWindowH, "headWindowH", 100f);
            Scribe_Values.Look(ref headSize,    "headSize",    48f );

            // --- Head Panel ---
            Scribe_Collections.Look(ref headIconCenters, "headIconCenters", LookMode.Value, LookMode.Value);
            Scribe_Values.Look(ref headIconSize,    "headIconSize",    48f);
            Scribe_Values.Look(ref showHeadIcons,   "showHeadIcons",   true);

            // --- Кэш настроек (офсеты, видимость) ---
            Scribe_Values.Look(ref nameOffset,   "nameOffset",   default(Vector2));
            Scribe_Values.Look(ref moodOffset,   "moodOffset",   default(Vector2));
            Scribe_Values.Look(ref weaponOffset, "weaponOffset", default(Vector2));
            Scribe_Values.Look(ref statusOffset, "statusOffset", default(Vector2));
            Scribe_Values.Look(ref hungerOffset, "hungerOffset", default(Vector2));
            Scribe_Values.Look(ref restOffset,   "restOffset",   default(Vector2));
            Scribe_Values.Look(ref healthOffset, "healthOffset", default(Vector2));
            Scribe_Values.Look(ref actionOffset, "actionOffset", default(Vector2));
            Scribe_Values.Look(ref noteOffset,   "noteOffset",   default(Vector2));
            Scribe_Values.Look(ref showName,     "showName",     true);
            Scribe_Values.Look(ref showMood,     "showMood",     true);
            Scribe_Values.Look(ref showWeapon,   "showWeapon",   true);
            Scribe_Values.Look(ref showStatus,   "showStatus",   true);
            Scribe_Values.Look(ref showHunger,   "showHunger",   true);
            Scribe_Values.Look(ref showRest,     "showRest",     true);
            Scribe_Values.Look(ref showHealth,   "showHealth",   true);
            Scribe_Values.Look(ref showAction,   "showAction",   true);
            Scribe_Values.Look(ref showNote,     "showNote",     true);
            
            // Head‑panel body override state
            Scribe_Collections.Look(ref headBodyCroppings, "headBodyCroppings", LookMode.Value, LookMode.Deep);
            Scribe_Collections.Look(ref headUseBodyPortrait, "headUseBodyPortrait", LookMode.Value, LookMode.Value);
            Scribe_Collections.Look(ref headHideHats, "headHideHats", LookMode.Value, LookMode.Value);
            Scribe_Collections.Look(ref headNotes, "headNotes", LookMode.Value, LookMode.Value);
            
            // Custom notification colors
            Scribe_Collections.Look(ref customColorStrings, "customColors", LookMode.Value, LookMode.Value);
            
            // Patches lock state
            Scribe_Values.Look(ref patchesLocked, "patchesLocked", true);
            Scribe_Values.Look(ref headLocked, "headLocked", true);
            
            // Per‑pawn hidden apparel segments
            Scribe_Collections.Look(ref hiddenApparelDefs, "hiddenApparelDefs", LookMode.Value, LookMode.Value);
            
            Scribe_Values.Look(ref showHeadBg, "showHeadBg", true);

            // Гарантируем инициализацию коллекций
            if (pawnPortraits == null)    pawnPortraits    = new Dictionary<int, PortraitUV>();
            // These guards re-create any collection that comes back null after loading, such as
            // one absent from the save. That lets the methods above and the UI index every
            // collection without a null check.
            if (headPortraits == null)    headPortraits    = new Dictionary<int, PortraitUV>();
            if (headPawnsOrder == null)   headPawnsOrder   = new List<int>();
            if (headIconCenters == null)   headIconCenters  = new Dictionary<int, Vector2>();
            if (headBodyCroppings == null)  headBodyCroppings  = new Dictionary<int, PortraitUV>();
            if (headUseBodyPortrait == null) headUseBodyPortrait = new Dictionary<int, bool>();
            if (headHideHats == null)        headHideHats        = new Dictionary<int, bool>();
            if (headNotes == null)           headNotes           = new Dictionary<int, string>();
            if (customColorStrings == null)   customColorStrings   = new Dictionary<string, string>();
            if (hiddenApparelDefs == null)   hiddenApparelDefs   = new Dictionary<int, List<string>>();
        }
        
        public override void FinalizeInit(bool fromLoad)
        {
            base.FinalizeInit(fromLoad);
            // Points Instance at this component again once the world has finished initializing,
            // whether it was newly created or loaded.
            Instance = this;
        }
    }
}

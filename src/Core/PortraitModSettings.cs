/*
 * Holds the add-on's global settings, which, unlike PortraitManager, are not tied to a saved game.
 * They cover the image folder, portrait sizing, random assignment odds, and how many ticks various
 * cached values last before they are refreshed.
 */
using Verse;

namespace PortraitMod.Core
{
    public class PortraitModSettings : ModSettings
    {
        // --- Folder, portrait size and random assignment ---
        public string folderPath = "";
        /// <summary>
        /// portraitHeightPercent and randomAssignChance are fractions: 0.6 and 0.25 mean 60% and
        /// 25%.
        /// </summary>
        public float portraitHeightPercent = 0.6f;
        public bool  randomAssignEnabled = false;
        public float randomAssignChance = 0.25f;

        // --- Configurable refresh intervals (ticks) ---
        public int pawnListRefreshInterval = 240;
        /// <summary>
        /// Intervals are in game ticks. At normal speed 60 ticks make one second, so 240 is four
        /// seconds.
        /// </summary>
        public int needsValueRefreshInterval = 240;
        public int deadCacheRefreshInterval = 180;
        public int alphaCacheRefreshInterval = 180;
        public int statusIconRefreshInterval = 180;
        public int actionTextRefreshInterval = 60;
        public int bodyPortraitRefreshInterval = 120;

        public override void ExposeData()
        {
            // Each default passed here matches its field initializer, so a missing key loads the
            // value a fresh install starts with.
            base.ExposeData();
            
            Scribe_Values.Look(ref folderPath,             "folderPath",             "");
            Scribe_Values.Look(ref portraitHeightPercent,  "portraitHeightPercent",  0.6f);
            Scribe_Values.Look(ref randomAssignEnabled,    "randomAssignEnabled",    false);
            Scribe_Values.Look(ref randomAssignChance,     "randomAssignChance",     0.25f);

            // Refresh intervals
            Scribe_Values.Look(ref pawnListRefreshInterval,   "pawnListRefreshInterval",   240);
            Scribe_Values.Look(ref needsValueRefreshInterval,  "needsValueRefreshInterval",  240);
            Scribe_Values.Look(ref deadCacheRefreshInterval,   "deadCacheRefreshInterval",   180);
            Scribe_Values.Look(ref alphaCacheRefreshInterval,  "alphaCacheRefreshInterval",  180);
            Scribe_Values.Look(ref statusIconRefreshInterval,  "statusIconRefreshInterval",  180);
            Scribe_Values.Look(ref actionTextRefreshInterval,  "actionTextRefreshInterval",  60);
            Scribe_Values.Look(ref bodyPortraitRefreshInterval, "bodyPortraitRefreshInterval", 120);
        }
    }
}

/*
 * Prepares shared head icon state from the PortraitManager singleton. Initialize copies the
 * configured head size into HeadIconRenderer, rounds the manager's patch offsets to whole numbers
 * in place so later drawing starts from integer grid positions, and loads the dead colonist
 * texture.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace PortraitMod.Core
{
    /// <summary>
    /// Sets the head icon size, rounds patch offsets to whole grid units and loads the dead colonist texture.
    /// </summary>
    public static class HeadIconInit
    {
        public static void Initialize()
        {
            // With no manager instance, the head size falls back to 48.
            HeadIconRenderer.headSize = PortraitManager.Instance?.headIconSize ?? 48f;
            // Round offsets for pixel alignment
            if (PortraitManager.Instance != null)
            {
                var pm = PortraitManager.Instance;
                // Example: an offset of (2.6, -1.4) is stored back as (3, -1).
                pm.nameOffset = new Vector2(Mathf.Round(pm.nameOffset.x), Mathf.Round(pm.nameOffset.y));
                pm.moodOffset = new Vector2(Mathf.Round(pm.moodOffset.x), Mathf.Round(pm.moodOffset.y));
                pm.weaponOffset = new Vector2(Mathf.Round(pm.weaponOffset.x), Mathf.Round(pm.weaponOffset.y));
                pm.statusOffset = new Vector2(Mathf.Round(pm.statusOffset.x), Mathf.Round(pm.statusOffset.y));
                pm.hungerOffset = new Vector2(Mathf.Round(pm.hungerOffset.x), Mathf.Round(pm.hungerOffset.y));
                pm.restOffset = new Vector2(Mathf.Round(pm.restOffset.x), Mathf.Round(pm.restOffset.y));
                pm.healthOffset = new Vector2(Mathf.Round(pm.healthOffset.x), Mathf.Round(pm.healthOffset.y));
            }
            // Skipped once the texture is loaded, so repeated calls reuse it.
            if (HeadIconRenderer.deadColonistTex == null)
                HeadIconRenderer.deadColonistTex = ContentFinder<Texture2D>.Get("UI/Misc/DeadColonist", true);
        }
    }
}

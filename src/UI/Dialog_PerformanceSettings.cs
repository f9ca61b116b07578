/*
 * Edits seven cache refresh intervals on the mod settings through sliders snapped to multiples of
 * 30 between 30 and 600, plus a button that restores the defaults. Every slider result is assigned
 * back each frame, and Write is called after each draw, so changes persist without a save button.
 */
using Verse;
using UnityEngine;
using RimWorld;
using PortraitMod.Core;

namespace PortraitMod.UI {
    public class Dialog_PerformanceSettings : Window {
        public override Vector2 InitialSize => new Vector2(450f, 380f);
        private const float RowHeight = 30f;
        private const float SliderWidth = 120f;
        private const float MinValue = 30f;
        private const float MaxValue = 600f;
        private const float Step = 30f;

        public Dialog_PerformanceSettings() : base() {
            doCloseX = true;
            forcePause = true;
            draggable = true;
            resizeable = false;
            absorbInputAroundWindow = true;
        }

        public override void DoWindowContents(Rect inRect) {
            var s = PortraitModMain.Settings;
            Listing_Standard list = new Listing_Standard();
            list.Begin(inRect);

            list.Label("PortraitMod.Performance.Title".Translate());
            list.Gap(8f);

            s.pawnListRefreshInterval = DrawIntervalSlider(list, "PortraitMod.Performance.PawnList".Translate(), s.pawnListRefreshInterval, 240);
            s.needsValueRefreshInterval = DrawIntervalSlider(list, "PortraitMod.Performance.NeedsValues".Translate(), s.needsValueRefreshInterval, 240);
            s.deadCacheRefreshInterval = DrawIntervalSlider(list, "PortraitMod.Performance.DeadCache".Translate(), s.deadCacheRefreshInterval, 180);
            s.alphaCacheRefreshInterval = DrawIntervalSlider(list, "PortraitMod.Performance.AlphaCache".Translate(), s.alphaCacheRefreshInterval, 180);
            s.statusIconRefreshInterval = DrawIntervalSlider(list, "PortraitMod.Performance.StatusIcon".Translate(), s.statusIconRefreshInterval, 180);
            s.actionTextRefreshInterval = DrawIntervalSlider(list, "PortraitMod.Performance.ActionText".Translate(), s.actionTextRefreshInterval, 60);
            s.bodyPortraitRefreshInterval = DrawIntervalSlider(list, "PortraitMod.Performance.BodyPortrait".Translate(), s.bodyPortraitRefreshInterval, 120);

            list.Gap(12f);

            // The reset runs after the sliders in the same frame, so its values replace what the
            // sliders returned.
            if (list.ButtonText("PortraitMod.Performance.ResetAll".Translate())) {
                s.pawnListRefreshInterval = 240;
                s.needsValueRefreshInterval = 240;
                s.deadCacheRefreshInterval = 180;
                s.alphaCacheRefreshInterval = 180;
                s.statusIconRefreshInterval = 180;
                s.actionTextRefreshInterval = 60;
                s.bodyPortraitRefreshInterval = 120;
            }

            list.End();
            // Runs on every repaint and input event, not only when a value changed.
            s.Write();
        }

        /// <summary>
        /// Returns the snapped value. The caller must assign it back because the setting is passed
        /// in by value.
        /// </summary>
        private int DrawIntervalSlider(Listing_Standard listing, string label, int currentValue, int defaultValue) {
            // Takes a 30-pixel row from the listing and places the label, the 120-pixel slider and
            // the value text at fixed offsets inside it.
            Rect rowRect = listing.GetRect(RowHeight);
            Rect labelRect = new Rect(rowRect.x, rowRect.y, 200f, rowRect.height);
            Widgets.Label(labelRect, label);

            Rect sliderRect = new Rect(rowRect.x + 210f, rowRect.y, SliderWidth, rowRect.height);
            float newVal = GUI.HorizontalSlider(sliderRect, currentValue, MinValue, MaxValue);
            // Snaps to the nearest step, so 217 becomes round(7.23)*30 = 210; a stored value that
            // is not a multiple of 30 is snapped on the first draw.
            newVal = Mathf.Round(newVal / Step) * Step;

            Rect valueRect = new Rect(sliderRect.xMax + 10f, rowRect.y, 60f, rowRect.height);
            Widgets.Label(valueRect, ((int)newVal).ToString() + "F");

            listing.Gap(4f);
            return (int)newVal;
        }
    }
}

/*
 * Shows a non-pausing panel that flips display flags held on the PortraitManager instance and
 * opens the notes, color and performance dialogs. Each toggle row goes through DrawBtn, which
 * takes the flag by ref and moves a shared curY cursor down. The call order in DoWindowContents is
 * therefore the top-to-bottom order on screen. The last toggle writes to the mod settings instead,
 * and Write runs at the end of every draw.
 */
using Verse;
using UnityEngine;
using PortraitMod.Core;

namespace PortraitMod.UI {
    public class PortraitSettingsWindow : Window {
        private const float TitleHeight = 24f;
        private const float RowHeight = 26f;
        private const float ButtonSize = 20f;

        public override Vector2 InitialSize => new Vector2(300f, 540f);

        /// <summary>
        /// Stays on the game UI layer without pausing, absorbing clicks around it or blocking
        /// camera movement, so play continues with it open.
        /// </summary>
        public PortraitSettingsWindow() : base() {
            layer = WindowLayer.GameUI;
            doCloseX = true;
            draggable = true;
            resizeable = true;
            closeOnClickedOutside = false;
            absorbInputAroundWindow = false;
            forcePause = false;
            preventCameraMotion = false;
        }

        public override void DoWindowContents(Rect inRect) {
            PortraitManager mgr = PortraitManager.Instance;
            // Without a manager instance nothing is drawn and settings are not written.
            if (mgr == null) return;
            var s = PortraitModMain.Settings;

            Rect titleRect = new Rect(inRect.x, inRect.y, inRect.width, TitleHeight);
            Widgets.Label(titleRect, "PortraitMod.Settings.Title".Translate());

            float curY = inRect.y + TitleHeight + 4f;
            float x = inRect.x + 12f;
            // Rows start 12 pixels in and are the width less 24, leaving a 12-pixel margin on each
            // side.
            float btnMaxW = inRect.width - TitleHeight;

            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowHeadIcons".Translate(), ref mgr.showHeadIcons, "H", Color.green);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowName".Translate(), ref mgr.showName, "N", Color.cyan);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowMood".Translate(), ref mgr.showMood, "M", Color.magenta);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowHunger".Translate(), ref mgr.showHunger, "HU", Color.yellow);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowRest".Translate(), ref mgr.showRest, "RE", Color.blue);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowHealth".Translate(), ref mgr.showHealth, "HE", Color.green);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowWeapon".Translate(), ref mgr.showWeapon, "W", Color.red);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowStatus".Translate(), ref mgr.showStatus, "S", Color.blue);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowHeadBg".Translate(), ref mgr.showHeadBg, "BG", Color.grey);
            GUI.color = Color.white;
            Widgets.DrawLine(new Vector2(x, curY), new Vector2(x + btnMaxW, curY), Color.white, 1f);
            curY += 6f;
            GUI.color = Color.white;

            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowAction".Translate(), ref mgr.showAction, "AC", Color.cyan);
            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.ShowNote".Translate(), ref mgr.showNote, "NT", Color.magenta);

            Rect noteBtnRect = new Rect(x, curY, btnMaxW, RowHeight);
            if (Widgets.ButtonText(noteBtnRect, "PortraitMod.Settings.EditNotes".Translate())) {
                Find.WindowStack.Add(new Dialog_NoteEditor());
            }
            // Dialog buttons are 26 pixels tall but advance 30, leaving a 4-pixel gap.
            curY += 30f;

            Rect colorBtnRect = new Rect(x, curY, btnMaxW, RowHeight);
            if (Widgets.ButtonText(colorBtnRect, "PortraitMod.Settings.ColorPicker".Translate())) {
                Find.WindowStack.Add(new Dialog_ColorPicker());
            }
            curY += 30f;

            Rect perfBtnRect = new Rect(x, curY, btnMaxW, RowHeight);
            if (Widgets.ButtonText(perfBtnRect, "PortraitMod.Settings.PerformanceConfig".Translate())) {
                Find.WindowStack.Add(new Dialog_PerformanceSettings());
            }
            curY += 30f;

            GUI.color = Color.white;
            Widgets.DrawLine(new Vector2(x, curY), new Vector2(x + btnMaxW, curY), Color.white, 1f);
            curY += 6f;
            GUI.color = Color.white;

            DrawBtn(x, ref curY, btnMaxW, "PortraitMod.Settings.RandomAssign".Translate(), ref s.randomAssignEnabled, "R", Color.cyan);

            s.Write();
        }

        /// <summary>
        /// Draws one row with the label on the left and a 20-pixel square toggle at the right edge,
        /// inset 3 pixels in the 26-pixel row. The flag is flipped in place through ref, so it must
        /// be a field, not a property.
        /// </summary>
        private void DrawBtn(float x, ref float y, float maxW, string label, ref bool val, string txt, Color activeColor) {
            Rect rowRect = new Rect(x, y, maxW, RowHeight);
            Rect labelRect = new Rect(rowRect.x, rowRect.y, rowRect.width - ButtonSize - 6f, rowRect.height);
            Widgets.Label(labelRect, label);
            Rect btnRect = new Rect(rowRect.xMax - ButtonSize, rowRect.y + (rowRect.height - ButtonSize) / 2f,
                ButtonSize, ButtonSize);
            // The toggle takes its own color when on and gray when off, and white is restored
            // afterwards so later widgets are not tinted.
            GUI.color = val ? activeColor : Color.gray;
            if (GUI.Button(btnRect, txt)) {
                val = !val;
                // Consuming the click keeps later controls from handling it again in the same
                // frame.
                Event.current.Use();
            }

            GUI.color = Color.white;
            y += RowHeight;
        }
    }
}

/*
 * Keeps the head icons drawn on every GUI pass by existing as a 1 by 1 window with no background,
 * close controls or sounds, whose ExtraOnGUI calls HeadIconRenderer.RenderHeads.
 */
using UnityEngine;
using Verse;

namespace PortraitMod.Core
{
    /// <summary>
    /// An invisible background window that drives the head icon rendering through ExtraOnGUI.
    /// </summary>
    public class HeadIconDriverWindow : Window
    {
        public HeadIconDriverWindow()
        {
            this.layer = WindowLayer.GameUI;
            this.doCloseButton = false;
            this.doCloseX = false;
            this.draggable = false;
            this.resizeable = false;
            this.doWindowBackground = false; // No visual blocking
            this.closeOnClickedOutside = false;
            this.closeOnAccept = false;
            this.closeOnCancel = false;
            this.preventCameraMotion = false;
            this.soundAppear = null;
            this.soundClose = null;
            // Only one instance may be open, so a second window cannot draw every head a second
            // time each pass.
            this.onlyOneOfTypeAllowed = true;
            this.drawShadow = false;
            this.windowRect = new Rect(0, 0, 1, 1);
        }

        public override void DoWindowContents(Rect inRect)
        {
            // Empty, we just need the window alive
        }

        public override void ExtraOnGUI()
        {
            // The base handling runs first, then the heads are drawn over the game UI layer.
            base.ExtraOnGUI();
            HeadIconRenderer.RenderHeads();
        }
    }
}

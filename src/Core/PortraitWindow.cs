/*
 * Draws the selected colonist's body portrait in a floating game window with a slim custom title
 * bar. Each frame, DoWindowContents first restores the saved position and size (once only), then
 * applies auto collapse, then draws the title bar and, while expanded, the cropped portrait. A
 * change in the window rect raises a flag, and WindowUpdate turns that flag into writes to
 * PortraitManager. The title-bar buttons collapse the window, toggle the head and patch locks,
 * open settings, flip every colonist's body-portrait mode and switch auto mode. Head icons are
 * drawn from ExtraOnGUI.
 */
using UnityEngine;
using Verse;

namespace PortraitMod.Core
{
    public class PortraitWindow : Window
    {
        // Cached for minimize/restore
        private float expandedWidth;
        /// <summary>
        /// This is the size restored on expand. It is updated only while the window is taller than
        /// 27, so the collapsed 22-pixel bar never becomes the restore size.
        /// </summary>
        private float expandedHeight;

        // Collapsed height = title bar only
        private const float TitleBarHeight = 22f;
        private const float DefaultWidth = 400f;
        private const float DefaultHeight = 350f;

        // Last saved rect to detect any position/size change
        private Rect lastSavedRect;

        protected override float Margin => 0f;

        public override Vector2 InitialSize => new Vector2(DefaultWidth, DefaultHeight);

        private bool minimized = false;          // false = expanded, true = collapsed
        private bool autoMode  = false;          // auto‑expand/collapse based on portrait
        private bool positionLoaded = false;      // flag to load from PortraitManager once

        // Cache for pawn/title to avoid per‑frame string builds
        private string cachedTitle = "";
        private int cachedPawnId = int.MinValue;

        // Deferred save flag — position/size are written to PortraitManager in WindowUpdate
        private bool saveRequested = false;

        public PortraitWindow()
        {
            layer = WindowLayer.GameUI;
            doCloseButton = false;
            doCloseX = false;
            draggable = true;
            resizeable = true;
            closeOnClickedOutside = false;
            closeOnAccept = false;
            closeOnCancel = false;
            preventCameraMotion = false;
            soundAppear = null;
            soundClose = null;

            // Sensible defaults on first construction (before save is loaded)
            expandedWidth  = DefaultWidth;
            expandedHeight = DefaultHeight;

            // Until a save is read, the window sits centred horizontally and a quarter of the way
            // down. On a screen 1920 pixels wide, x = (1920 - 400) / 2 = 760.
            float defaultX = (Verse.UI.screenWidth - DefaultWidth) / 2f;
            float defaultY = Verse.UI.screenHeight * 0.25f;
            windowRect = new Rect(defaultX, defaultY, DefaultWidth, DefaultHeight);

            // Track last saved rect to detect any position/size change
            lastSavedRect = new Rect(windowRect);
        }

        public override void DoWindowContents(Rect inRect)
        {
            // On first draw, restore position & size from save file
            if (!positionLoaded && PortraitManager.Instance is { } manager)
            {
                // Stored sizes of 50 or less are treated as unusable and the constructor's
                // rectangle is kept. positionLoaded is set either way, so this block runs only
                // once.
                if (manager.windowW > 50f && manager.windowH > 50f)
                {
                    // A negative saved x or y, such as the initial -1, centres the window on that
                    // axis.
                    float w = manager.windowW;
                    float h = manager.windowH;
                    
                    // Clamp so it never loads off‑screen
                    float x = manager.windowX >= 0f
                        ? manager.windowX
                        : (Verse.UI.screenWidth - w) / 2f;
                    float y = manager.windowY >= 0f
                        ? manager.windowY
                        : (Verse.UI.screenHeight - h) / 2f;

                    // The far edges are pulled in first and the near edges last, so a window
                    // bigger than the screen ends pinned at 0, not off the left or top. Example:
                    // windowX 1700, width 400 and screen width 1920 give x = 1520.
                    if (x + w > Verse.UI.screenWidth) x = Verse.UI.screenWidth - w;
                    if (y + h > Verse.UI.screenHeight) y = Verse.UI.screenHeight - h;
                    if (x < 0f) x = 0f;
                    if (y < 0f) y = 0f;

                    windowRect.x = x;
                    windowRect.y = y;
                    windowRect.width  = w;
                    windowRect.height = h;
                    expandedWidth  = w;
                    expandedHeight = h;
                }
                positionLoaded = true;
                // Resetting lastSavedRect to the restored rect stops the restore itself from
                // triggering a save.
                lastSavedRect = new Rect(windowRect);
            }

            // Auto‑expand / auto‑collapse based on pawn portrait availability
            if (autoMode)
            {
                var selectedPawn = Find.Selector.SingleSelectedThing as Pawn;
                bool hasPortrait = selectedPawn != null && (PortraitManager.Instance?.HasPortrait(selectedPawn) ?? false);
                
                bool shouldMinimize = !hasPortrait;
                // This is true when the current state differs from the wanted one. For example,
                // minimized false and no portrait give shouldMinimize true, so the window
                // collapses. On frames where the state already matches, nothing changes, so the
                // stored size is touched only on a transition.
                if (minimized == !shouldMinimize)
                {
                    minimized = shouldMinimize;
                    if (minimized)
                    {
                        if (windowRect.height > 27f)
                        {
                            expandedWidth  = windowRect.width;
                            expandedHeight = windowRect.height;
                        }
                        windowRect.height = TitleBarHeight;
                    }
                    else
                    {
                        windowRect.width  = expandedWidth;
                        windowRect.height = expandedHeight;
                    }
                }
            }

            // Resizing is only allowed while expanded
            resizeable = !minimized;

            // Clamp minimized window height
            if (minimized && windowRect.height != TitleBarHeight)
                windowRect.height = TitleBarHeight;

            // === Custom small title bar ===
            Rect titleRect = new Rect(
                inRect.x + 2f,
                inRect.y,
                inRect.width - 4f,
                TitleBarHeight);
            // The title bar is drawn in both states. The early return leaves a collapsed window as
            // the title bar only and skips the change detection below.
            DrawTitleBar(titleRect);
            if (minimized)
                return;

            // === Portrait‑only rectangle beneath the title bar ===
            Rect portraitRect = new Rect(
                inRect.x + 2f,
                inRect.y + TitleBarHeight,
                inRect.width - 4f,
                inRect.height - TitleBarHeight - 2f);
            DrawContent(portraitRect);

            // Detect position/size changes regardless of resize vs drag
            Rect currentRect = new Rect(windowRect);
            // The rect is compared with the last one seen instead of being tied to drag or resize
            // events, so either kind of change is caught. The write waits for WindowUpdate. A move
            // made while collapsed is recorded on the first expanded frame, because lastSavedRect
            // still holds the old rect.
            if (currentRect != lastSavedRect)
            {
                saveRequested = true;
                lastSavedRect = currentRect;
            }
        }
        
        public override void ExtraOnGUI()
        {
            base.ExtraOnGUI();

            // Head icons are drawn here, on this window's extra GUI pass, not inside its
            // rectangle.
            HeadIconRenderer.RenderHeads();
        }
        
        public override void WindowUpdate()
        {
            base.WindowUpdate();

            // Deferred save for portrait window position/size
            if (saveRequested && PortraitManager.Instance is { } manager)
            {
                manager.windowX = windowRect.x;
                manager.windowY = windowRect.y;
                // Position is stored in either state, but width and height only while expanded, so
                // the collapsed 22-pixel height never replaces the saved size.
                if (!minimized)
                {
                    manager.windowW = windowRect.width;
                    manager.windowH = windowRect.height;
                }
                saveRequested = false;
            }
        }
        
        private void DrawTitleBar(Rect rect)
        {
            // Selected pawn cache
            var selectedPawn = Find.Selector.SingleSelectedThing as Pawn;
            // The title text is rebuilt only when the selected pawn id changes, which avoids
            // translating and joining strings every frame.
            int currentPawnId = selectedPawn?.thingIDNumber ?? -1;

            if (currentPawnId != cachedPawnId)
            {
                cachedPawnId = currentPawnId;

                string baseTitle = "PortraitMod.Window.TitleDefault".Translate();
                if (selectedPawn != null && (PortraitManager.Instance?.HasPortrait(selectedPawn) ?? false))
                    cachedTitle = selectedPawn.LabelShort;
                else
                    cachedTitle = selectedPawn == null
                        ? baseTitle + " " + "PortraitMod.Window.NoSelection".Translate()
                        : baseTitle + " " + "PortraitMod.Window.NoImage".Translate();
            }
            string title = cachedTitle;

            Text.Font = GameFont.Tiny;

            float btnSize = 18f;
            // Buttons are 18 wide and placed 22 apart from right to left, leaving 4-pixel gaps.
            // With rect.xMax at 398, the X, H, P, ≡, S and A buttons start at 378, 356, 334, 312,
            // 290 and 268.
            float btnGap = TitleBarHeight;

            // X button — collapse/expand
            float xBtnX = rect.xMax - 2f;
            Rect xBtn = new Rect(xBtnX - btnSize, rect.y + (rect.height - btnSize) / 2f, btnSize, btnSize);
            if (Widgets.ButtonText(xBtn, minimized ? "+" : "–"))
            {
                // Any manual toggle ends auto mode; otherwise the auto check in DoWindowContents
                // would undo it on the next frame.
                autoMode = false;
                if (minimized)
                {
                    minimized = false;
                    windowRect.width  = expandedWidth;
                    windowRect.height = expandedHeight;
                }
                else
                {
                    if (windowRect.height > 27f)
                    {
                        expandedWidth  = windowRect.width;
                        expandedHeight = windowRect.height;
                    }
                    minimized = true;
                    windowRect.height = TitleBarHeight;
                }
                // Use marks the click as consumed, so later GUI code in this pass doesn't also act
                // on it.
                Event.current.Use();
            }

            // Head Lock button (H) — one button left of X
            Rect headBtn = new Rect(xBtn.x - btnGap, rect.y + (rect.height - btnSize) / 2f, btnSize, btnSize);
            // The green tint shows the lock is on. The colour is reset to white afterwards so
            // later widgets are not tinted.
            if (PortraitManager.Instance.headLocked)
                GUI.color = Color.green;
            if (Widgets.ButtonText(headBtn, "H"))
            {
                PortraitManager.Instance.headLocked = !PortraitManager.Instance.headLocked;
                Event.current.Use();
            }
            GUI.color = Color.white;

            // Patches Lock button (P) — one button left of H
            Rect patchesBtn = new Rect(headBtn.x - btnGap, rect.y + (rect.height - btnSize) / 2f, btnSize, btnSize);
            if (PortraitManager.Instance.patchesLocked)
                GUI.color = Color.green;
            if (Widgets.ButtonText(patchesBtn, "P"))
            {
                PortraitManager.Instance.patchesLocked = !PortraitManager.Instance.patchesLocked;
                Event.current.Use();
            }
            GUI.color = Color.white;

            // Settings button (≡) — three buttons left of X
            Rect settingsBtn = new Rect(patchesBtn.x - btnGap, rect.y + (rect.height - btnSize) / 2f, btnSize, btnSize);
            if (Widgets.ButtonText(settingsBtn, "≡"))
            {
                Find.WindowStack.Add(new PortraitMod.UI.PortraitSettingsWindow());
                Event.current.Use();
            }

            // Selneren Icon button (S) — four buttons left of X
            Rect selnerenBtn = new Rect(settingsBtn.x - btnGap, rect.y + (rect.height - btnSize) / 2f, btnSize, btnSize);
            if (Widgets.ButtonText(selnerenBtn, "S"))
            {
                var colonists = PawnsFinder.AllMaps_FreeColonists;
                foreach (var pawn in colonists)
                {
                    // A colonist with no entry counts as false. Each colonist's value is flipped
                    // on its own, so mixed settings stay mixed, just inverted.
                    bool current = PortraitManager.Instance.headUseBodyPortrait.TryGetValue(pawn.thingIDNumber, out bool cur) && cur;
                    PortraitManager.Instance.headUseBodyPortrait[pawn.thingIDNumber] = !current;
                }
                HeadIconRenderer.bodyPortraitCache.Clear();
                // After the cache is cleared, its timestamp is set one full refresh interval in
                // the past, so it already reads as a full interval old.
                HeadIconRenderer.bodyPortraitCacheTick = Find.TickManager.TicksGame - PortraitModMain.Settings.bodyPortraitRefreshInterval;
                Event.current.Use();
            }

            // Auto button (A) — five buttons left of X
            Rect autoBtn = new Rect(selnerenBtn.x - btnGap, rect.y + (rect.height - btnSize) / 2f, btnSize, btnSize);
            if (autoMode)
                GUI.color = Color.green;
            if (Widgets.ButtonText(autoBtn, "A"))
            {
                autoMode = !autoMode;
                // Switching auto on applies the collapse or expand at once, based on the current
                // selection. Switching it off leaves the window as it is.
                if (autoMode)
                {
                    var sel = Find.Selector.SingleSelectedThing as Pawn;
                    bool hasPortrait = sel != null && (PortraitManager.Instance?.HasPortrait(sel) ?? false);
                    minimized = !hasPortrait;
                    if (minimized)
                    {
                        windowRect.height = TitleBarHeight;
                    }
                    else
                    {
                        windowRect.width  = expandedWidth;
                        windowRect.height = expandedHeight;
                    }
                }
                Event.current.Use();
            }
            GUI.color = Color.white;

            // Portrait name — start at left, end must not overlap buttons
            float labelWidth = autoBtn.x - rect.x - 4f;
            // The label runs from the left edge to 4 pixels short of the A button. With rect.x at
            // 2 and A at 268, that is 262 pixels. A width of zero or less in a very narrow window
            // skips the label.
            if (labelWidth > 0f)
            {
                Rect labelRect = new Rect(rect.x, rect.y, labelWidth, rect.height);
                Widgets.Label(labelRect, title);
            }
        }
        
        private void DrawContent(Rect rect)
        {
            var selectedPawn = Find.Selector.SingleSelectedThing as Pawn;
            // Nothing is drawn below the title bar when no single pawn is selected, when the pawn
            // has no body portrait, or when its image fails to load.
            if (selectedPawn == null || PortraitManager.Instance == null)
                return;

            if (!PortraitManager.Instance.TryGetPortraitUV(selectedPawn, out string path, out float uMin, out float uMax, out float vMin, out float vMax))
                return;

            var tex = PortraitCache.GetOrLoad(path);
            if (tex == null) return;

            // Background fill
            GUI.color = new Color(0.1f, 0.1f, 0.12f, 0.85f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;

            // The UV rectangle is built from the stored bounds, so texAspect is the aspect of the
            // cropped part, not of the whole image.
            Rect uvRect = new Rect(uMin, vMin, uMax - uMin, vMax - vMin);
            float texAspect = tex.width * uvRect.width / (tex.height * uvRect.height);

            float padding  = 2f;
            float availW = rect.width - padding * 2;
            float availH = rect.height - padding * 2;

            // Maintain UV aspect ratio; fill space if the window is enlarged
            float drawW, drawH;
            // The portrait is fitted inside the padded area. A 1000 by 2000 image with a full crop
            // has aspect 0.5. In a 396 by 300 area the ratio is 1.32, which is greater than 0.5,
            // so the height fills at 300, the width becomes 150, and the rect is then centred.
            if (availW / availH > texAspect)
            {
                drawH = availH;
                drawW = drawH * texAspect;
            }
            else
            {
                drawW = availW;
                drawH = drawW / texAspect;
            }

            Rect portraitMain = new Rect(
                rect.x + (rect.width - drawW) / 2f,
                rect.y + (rect.height - drawH) / 2f,
                drawW,
                drawH);

            GUI.DrawTextureWithTexCoords(portraitMain, tex, uvRect);
            Widgets.DrawBox(portraitMain);
        }
    }
}

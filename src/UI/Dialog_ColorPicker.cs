/*
 * Lets the player choose one named portrait colour from a scrolling list and edit it with a
 * hue/saturation wheel plus brightness and transparency sliders. Pressing a row's Select button
 * copies that key's stored colour into the hue, saturation, brightness and alpha fields. Every
 * wheel or slider change rebuilds the colour from those fields and writes it straight to
 * PortraitManager under the selected key. Until a row is chosen, edits change only the preview
 * swatch. Each row's reset button writes the built-in default back and reloads the editing fields
 * if that row is selected.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;
using PortraitMod.Core;

namespace PortraitMod.UI
{
    public class Dialog_ColorPicker : Window
    {
        /// <summary>
        /// Half of the 200-pixel wheel rect, so a click on the drawn edge maps to saturation 1.
        /// </summary>
        private const float ColorWheelRadius = 100f;
        private const float SliderWidth = 200f;
        private const float RowHeight = 28f;
        private const float ResetBtnSize = 20f;
        /// <summary>
        /// Wheel and brightness values snap to multiples of this, e.g. 0.437 becomes round(43.7) =
        /// 44 steps, so 0.44.
        /// </summary>
        private const float ValueStep = 0.01f; // 1%
        /// <summary>
        /// Alpha snaps in 5% steps, e.g. 0.62 becomes round(12.4) = 12 steps, so 0.60.
        /// </summary>
        private const float AlphaStep = 0.05f; // 5%

        public override Vector2 InitialSize => new Vector2(640f, 550f);

        /// <summary>
        /// Null until a row's Select button is pressed, and while it is null no edit is saved to
        /// the manager.
        /// </summary>
        private string selectedKey = null;
        private Color currentColor = Color.white;
        /// <summary>
        /// Hue, saturation, brightness and alpha hold the editing state, and ApplyColorToCurrent
        /// rebuilds currentColor from them.
        /// </summary>
        private float hue;
        private float saturation;
        private float brightness;
        private float alpha = 1f;
        private Vector2 scrollPos;

        // 默认颜色提供者（用于重置）
        private static readonly Dictionary<string, Color> defaultColors = new Dictionary<string, Color>
        {
            {"NameTextColor", Color.white},
            {"NameOutlineColor", Color.black},
            {"NoteTextColor", Color.white},
            {"NoteOutlineColor", Color.black},
            {"ActionTextColor", Color.white},
            {"ActionOutlineColor", Color.black},
            {"HungerBarForeground", Color.yellow},
            {"HungerBarBackground", new Color(0f, 0f, 0f, 0.6f)},
            {"RestBarForeground", new Color(0.4f, 0.6f, 1.0f)},
            {"RestBarBackground", new Color(0f, 0f, 0f, 0.6f)},
            {"HealthBarForeground", Color.green},
            {"HealthBarBackground", new Color(0f, 0f, 0f, 0.6f)},
            {"MoodBarForeground", new Color(1f, 0.6f, 0.8f)},
            {"MoodBarBackground", new Color(0f, 0f, 0f, 0.6f)},
            {"DefaultHeadBorder", Color.black},
            {"SelectedHeadBorder", Color.white},
            {"DraftedHeadBorder", Color.white},
            {"HeadBgColor", new Color(0.2f, 0.2f, 0.22f, 0.9f)}
        };

        public Dialog_ColorPicker()
        {
            this.doCloseX = true;
            // forcePause stops the game while the dialog is open, and absorbInputAroundWindow
            // keeps clicks outside the window from passing through.
            this.forcePause = true;
            this.draggable = true;
            this.resizeable = true;
            this.absorbInputAroundWindow = true;

            // 初始化
            currentColor = Color.white;
            // White converts to hue 0, saturation 0 and brightness 1, so the sliders start at full
            // brightness and full opacity.
            Color.RGBToHSV(currentColor, out hue, out saturation, out brightness);
            alpha = 1f;
        }

        private void UpdateCurrentColor()
        {
            if (selectedKey == null) return;
            // selectedKey is only ever set from a defaultColors row, so the indexer finds a
            // fallback default to pass to the manager.
            currentColor = PortraitManager.Instance.GetCustomColor(selectedKey, defaultColors[selectedKey]);
            Color.RGBToHSV(currentColor, out hue, out saturation, out brightness);
            // RGBToHSV ignores alpha, so transparency is copied separately.
            alpha = currentColor.a;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // 布局参数
            Rect wheelRect = new Rect(inRect.x + 10f, inRect.y + 10f, SliderWidth, SliderWidth);
            DrawColorWheel(wheelRect);
            HandleColorWheelInput(wheelRect);

            // The sliders sit to the right of the wheel, with a 20-pixel gap.
            Rect sliderRect = new Rect(wheelRect.xMax + ResetBtnSize, wheelRect.y, SliderWidth, wheelRect.height);
            DrawSliders(sliderRect);

            // 颜色预览
            Rect previewRect = new Rect(sliderRect.x, sliderRect.yMax + 8f, 90f, 34f);
            DrawColorPreview(previewRect);

            // 颜色项部分（滚动区域）
            float sliderBlockBottom = Mathf.Max(wheelRect.yMax, previewRect.yMax) + 14f;
            Rect scrollFrame = new Rect(inRect.x + 4f, sliderBlockBottom, inRect.width - 8f, inRect.height - sliderBlockBottom);
            // 16 pixels are left for the vertical scrollbar. The content height reserves RowHeight
            // + 6 for each colour key.
            Rect viewRect = new Rect(0f, 0f, scrollFrame.width - 16f, defaultColors.Count * (RowHeight + 6f) + 10f);
            Widgets.BeginScrollView(scrollFrame, ref scrollPos, viewRect);

            float rowY = 0f;
            bool firstRow = true;
            foreach (var kvp in defaultColors)
            {
                string key = kvp.Key;
                Color defColor = kvp.Value;
                // Read from the manager on every frame with defColor passed as the fallback, so
                // the swatch follows edits made through the wheel and sliders.
                Color currentItemColor = PortraitManager.Instance.GetCustomColor(key, defColor);

                if (!firstRow)
                {
                    // A separator is drawn above every row except the first, 2 pixels into the gap
                    // left below the previous row.
                    Widgets.DrawLine(new Vector2(0f, rowY - 2f), new Vector2(scrollFrame.width - 16f, rowY - 2f), Color.white, 1f);
                }
                firstRow = false;

                Rect labelRect = new Rect(0f, rowY, SliderWidth, RowHeight);
                Widgets.Label(labelRect, ("PortraitMod.Color." + key).Translate());

                // 当前颜色（小方块）
                Rect swatchRect = new Rect(labelRect.xMax + 5f, rowY + 2f, ResetBtnSize, ResetBtnSize);
                // GUI.color tints the white texture into a swatch. It must go back to white, or
                // the following draws would be tinted too.
                GUI.color = currentItemColor;
                GUI.DrawTexture(swatchRect, Texture2D.whiteTexture);
                GUI.color = Color.white;
                Widgets.DrawBox(swatchRect, 1);

                // 选择按钮
                Rect selectRect = new Rect(swatchRect.xMax + 10f, rowY, 60f, RowHeight);
                if (Widgets.ButtonText(selectRect, "PortraitMod.ColorPicker.Select".Translate()))
                {
                    selectedKey = key;
                    // Loads the stored colour into the editing fields, so the wheel indicator and
                    // sliders jump to it.
                    UpdateCurrentColor();
                }

                // 恢复默认按钮（放在选择按钮之后）
                Rect resetBtnRect = new Rect(selectRect.xMax + 10f, rowY + 4f, ResetBtnSize, ResetBtnSize);
                if (Widgets.ButtonText(resetBtnRect, "R"))
                {
                    // The default is written even if the key was never customised. The editing
                    // fields are reloaded only when this row is the selected one, so the sliders
                    // do not keep showing the old colour.
                    PortraitManager.Instance.SetCustomColor(key, defColor);
                    if (selectedKey == key)
                        UpdateCurrentColor();
                }

                rowY += RowHeight + 4f;
            }

            Widgets.EndScrollView();
        }

        private void DrawColorPreview(Rect rect)
        {
            GUI.color = currentColor;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            Widgets.DrawBox(rect, 1);
        }

        private void DrawColorWheel(Rect rect)
        {
            // 生成色环贴图（如果尚未生成）
            if (colorWheelTex == null)
                GenerateColorWheelTexture();
            if (colorWheelTex != null)
            {
                GUI.DrawTexture(rect, colorWheelTex);

                // 绘制当前颜色指示点
                float angle = hue * Mathf.PI * 2f;
                float dist = saturation * ColorWheelRadius;
                Vector2 center = rect.center;
                Vector2 indicator = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(indicator.x - 4, indicator.y - 4, 8, 8), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Static, so the texture is built once and shared by every dialog opened afterwards.
        /// </summary>
        private static Texture2D colorWheelTex = null;

        private void GenerateColorWheelTexture()
        {
            // 生成色环
            int size = 256;
            colorWheelTex = new Texture2D(size, size);
            Color[] pixels = new Color[size * size];
            float center = size / 2f;
            float radius = center;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    // Texture2D row 0 is drawn at the bottom of the rect. Flipping y therefore
                    // makes angles grow toward the bottom of the screen, the same direction as the
                    // y-down mouse angle in UpdateColorFromWheel.
                    float dy = center - y; // 使得y轴向上
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    if (dist > radius)
                    {
                        // Pixels beyond the radius stay transparent, so the square texture shows
                        // as a disc.
                        pixels[y * size + x] = Color.clear;
                        continue;
                    }

                    float h = Mathf.Atan2(dy, dx);
                    // Atan2 gives -π to π. It is shifted into 0 to 2π and then scaled into the 0
                    // to 1 hue range.
                    if (h < 0f) h += 2f * Mathf.PI;
                    h = h / (2f * Mathf.PI);

                    float s = Mathf.Clamp01(dist / radius);
                    pixels[y * size + x] = Color.HSVToRGB(h, s, 1f);
                }
            }

            colorWheelTex.SetPixels(pixels);
            // Apply uploads the pixel array, and without it the drawn texture would not show these
            // pixels.
            colorWheelTex.Apply();
        }

        private void HandleColorWheelInput(Rect rect)
        {
            Event ev = Event.current;
            // Only events inside the wheel rect are handled, so a drag that leaves the rect stops
            // updating. Use() keeps other controls from also acting on the same click.
            if (ev.type == EventType.MouseDown && rect.Contains(ev.mousePosition))
            {
                UpdateColorFromWheel(ev.mousePosition, rect);
                ev.Use();
            }
            if (ev.type == EventType.MouseDrag && rect.Contains(ev.mousePosition))
            {
                UpdateColorFromWheel(ev.mousePosition, rect);
                ev.Use();
            }
        }

        private void UpdateColorFromWheel(Vector2 mouse, Rect rect)
        {
            Vector2 center = rect.center;
            Vector2 diff = mouse - center;
            // Clamping lets clicks in the rect's corners, outside the disc, pick full saturation
            // at that corner's angle.
            float dist = Mathf.Min(diff.magnitude, ColorWheelRadius);
            saturation = Mathf.Clamp01(dist / ColorWheelRadius);

            float angle = Mathf.Atan2(diff.y, diff.x);
            if (angle < 0f) angle += 2f * Mathf.PI;
            hue = angle / (2f * Mathf.PI);

            // 应用精度步进（1%）
            saturation = Mathf.Round(saturation / ValueStep) * ValueStep;
            hue = Mathf.Round(hue / ValueStep) * ValueStep;

            ApplyColorToCurrent();
        }

        private void ApplyColorToCurrent()
        {
            currentColor = Color.HSVToRGB(hue, saturation, brightness);
            currentColor.a = alpha;
            // While a key is selected, every change is saved, including each drag event.
            if (selectedKey != null)
                PortraitManager.Instance.SetCustomColor(selectedKey, currentColor);
        }

        private void DrawSliders(Rect rect)
        {
            float y = rect.y;
            // 亮度
            Widgets.Label(new Rect(rect.x, y, 60f, 24f), "PortraitMod.ColorPicker.Value".Translate());
            float newVal = GUI.HorizontalSlider(new Rect(rect.x + 60f, y + 2f, rect.width - 60f, 20f), brightness, 0f, 1f);
            // The slider returns its value every frame, and comparing after rounding means only
            // real step changes are applied. A loaded brightness off the 1% grid, such as 0.437,
            // differs from its rounded 0.44 and is written back on the next draw.
            newVal = Mathf.Round(newVal / ValueStep) * ValueStep;
            if (newVal != brightness)
            {
                brightness = newVal;
                ApplyColorToCurrent();
            }
            y += 30f;

            // 透明度
            Widgets.Label(new Rect(rect.x, y, 60f, 24f), "PortraitMod.ColorPicker.Alpha".Translate());
            float newAlpha = GUI.HorizontalSlider(new Rect(rect.x + 60f, y + 2f, rect.width - 60f, 20f), alpha, 0f, 1f);
            // Alpha follows the same rule on a 5% grid, so a stored 0.62 snaps to 0.60 and is
            // saved on the next draw.
            newAlpha = Mathf.Round(newAlpha / AlphaStep) * AlphaStep;
            if (newAlpha != alpha)
            {
                alpha = newAlpha;
                ApplyColorToCurrent();
            }
        }
    }
}

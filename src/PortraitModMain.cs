/*
 * Registers the mod with the game, loads its saved settings once into a static property that other
 * code reads, and draws the settings page. The page edits the shared settings object in place: a
 * portrait folder path typed as text and a portrait height fraction chosen on a slider.
 */
using UnityEngine;
using Verse;
using PortraitMod.Core;

namespace PortraitMod
{
    public class PortraitModMain : Mod
    {
        /// <summary>
        /// Set once by the constructor and static, so other classes reach the settings without a
        /// reference to the mod instance.
        /// </summary>
        public static PortraitModSettings Settings { get; private set; }

        public PortraitModMain(ModContentPack content) : base(content)
        {
            Settings = GetSettings<PortraitModSettings>();
        }

        public override string SettingsCategory() => "Portrait Mod";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            base.DoSettingsWindowContents(inRect);

            Listing_Standard listing = new Listing_Standard(GameFont.Small);
            // Begin must be paired with the End call below, since every row is laid out inside
            // inRect between them.
            listing.Begin(inRect);

            // 文件夹路径设置
            string newPath = listing.TextEntryLabeled("PortraitMod.Settings.FolderPath".Translate(), Settings.folderPath);
            // The text field returns its contents every frame, so the setting is only written when
            // the text differs.
            if (newPath != Settings.folderPath)
                Settings.folderPath = newPath;

            // PortraitHeight 设置
            float height = Settings.portraitHeightPercent;
            // The height can only be chosen between 0.1 and 1.0.
            float newHeight = listing.SliderLabeled(
                "PortraitMod.Settings.HeightPercent".Translate(),
                height,
                0.1f,
                1.0f,
                0.5f,
                "PortraitMod.Settings.HeightTooltip".Translate()
            );
            if (newHeight != height)
                Settings.portraitHeightPercent = newHeight;

            listing.Gap();
            listing.Label("PortraitMod.Settings.Info".Translate());

            listing.End();
        }
    }
}

/*
 * Loads portrait images from disk into textures, keeps full-size and thumbnail textures in memory
 * dictionaries, and writes JPEG thumbnails 128 px wide into a folder under Unity's persistent data
 * path. A thumbnail's file name comes from the hash of its source path, so GetThumbnail finds a
 * file only after GenerateAllMissingThumbnails has written it; GetThumbnail never builds one
 * itself. DrawPortrait fills a rect through UV coordinates, cropping to a 5:7 frame when given
 * crop fractions.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Verse;

namespace PortraitMod.Core
{
    [StaticConstructorOnStartup]
    public static class PortraitCache
    {
        private static Dictionary<string, Texture2D> originalCache = new Dictionary<string, Texture2D>();
        private static Dictionary<string, Texture2D> thumbnailCache = new Dictionary<string, Texture2D>();
        private static readonly string ThumbnailCacheDir;

        /// <summary>
        /// The folder is created once, when the type is first initialised.
        /// </summary>
        static PortraitCache()
        {
            ThumbnailCacheDir = Path.Combine(Application.persistentDataPath, "PortraitModThumbs");
            if (!Directory.Exists(ThumbnailCacheDir))
                Directory.CreateDirectory(ThumbnailCacheDir);
        }

        public static Texture2D GetOrLoad(string absolutePath)
        {
            if (absolutePath.NullOrEmpty()) return null;
            // Unity compares a destroyed texture as equal to null, so such entries fall through
            // and the image is loaded again.
            if (originalCache.TryGetValue(absolutePath, out Texture2D tex) && tex != null) return tex;
            if (!File.Exists(absolutePath)) return null;

            byte[] data = File.ReadAllBytes(absolutePath);
            // The 2×2 size is a placeholder that LoadImage replaces with the image's real size. On
            // failure the texture is destroyed and nothing is cached.
            Texture2D loaded = new Texture2D(2, 2);
            if (!loaded.LoadImage(data)) { Object.Destroy(loaded); return null; }
            // Apply(false, true) uploads the texture with no mipmaps and marks it no longer
            // readable.
            loaded.Apply(false, true);
            originalCache[absolutePath] = loaded;
            return loaded;
        }

        public static Texture2D GetThumbnail(string absolutePath)
        {
            if (absolutePath.NullOrEmpty()) return null;
            // The absolute value of the path's hash code, as at least 8 hex digits, names the
            // file; GenerateAllMissingThumbnails builds the same name.
            string hash = Mathf.Abs(absolutePath.GetHashCode()).ToString("X8");
            string thumbPath = Path.Combine(ThumbnailCacheDir, hash + ".jpg");
            if (thumbnailCache.TryGetValue(thumbPath, out Texture2D thumb) && thumb != null) return thumb;
            if (File.Exists(thumbPath))
            {
                byte[] data = File.ReadAllBytes(thumbPath);
                Texture2D tex = new Texture2D(2, 2);
                if (tex.LoadImage(data)) { tex.Apply(false, true); thumbnailCache[thumbPath] = tex; return tex; }
                Object.Destroy(tex);
            }
            return null;
        }

        public static void GenerateAllMissingThumbnails(IEnumerable<string> allPaths)
        {
            foreach (string path in allPaths)
            {
                if (path.NullOrEmpty() || !File.Exists(path)) continue;
                string hash = Mathf.Abs(path.GetHashCode()).ToString("X8");
                string thumbPath = Path.Combine(ThumbnailCacheDir, hash + ".jpg");
                if (File.Exists(thumbPath))
                {
                    continue;
                }
                Texture2D orig = GetOrLoad(path);
                if (orig == null)
                {
                    continue;
                }
                // Height follows the source aspect: a 1000×1400 image has aspect 0.714, giving 128
                // / 0.714 ≈ 179 px. Height never drops below 1.
                int thumbWidth = 128;
                float aspect = (float)orig.width / orig.height;
                int thumbHeight = Mathf.RoundToInt(thumbWidth / aspect);
                if (thumbHeight < 1) thumbHeight = 1;
                // Blit scales the source into the render texture, and ReadPixels copies from
                // whatever is active, so active is set before reading and cleared afterwards.
                RenderTexture rt = RenderTexture.GetTemporary(thumbWidth, thumbHeight);
                Graphics.Blit(orig, rt);
                RenderTexture.active = rt;
                Texture2D thumb = new Texture2D(thumbWidth, thumbHeight, TextureFormat.RGB24, false);
                thumb.ReadPixels(new Rect(0, 0, thumbWidth, thumbHeight), 0, 0);
                thumb.Apply(false);
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(rt);
                // The JPEG is saved at quality 85, and the thumbnail is also kept in memory under
                // the same key that GetThumbnail looks up.
                byte[] data = thumb.EncodeToJPG(85);
                File.WriteAllBytes(thumbPath, data);
                thumbnailCache[thumbPath] = thumb;
            }
        }

        /// <summary>
        /// Destroys every cached texture and empties both dictionaries; thumbnail files on disk
        /// stay.
        /// </summary>
        public static void ClearCache()
        {
            foreach (Texture2D tex in originalCache.Values)      if (tex != null) Object.Destroy(tex);
            originalCache.Clear();
            foreach (Texture2D tex in thumbnailCache.Values) if (tex != null) Object.Destroy(tex);
            thumbnailCache.Clear();
        }

        public static void DrawPortrait(Rect container, Texture2D tex) => DrawPortrait(container, tex, 0.5f, 0.5f);

        /// <summary>
        /// cropU and cropV (0..1) choose which part of the oversize side is kept. A square texture
        /// has aspect 1 &gt; 0.714, giving uvWidth 0.714 and maxOffsetU 0.286, so cropU 0.5 starts
        /// at 0.143. UV v runs bottom-up, hence 1 - cropV: cropV 0 keeps the top of a tall image.
        /// </summary>
        public static void DrawPortrait(Rect container, Texture2D tex, float cropU, float cropV)
        {
            if (tex == null) return;
            float targetAspect = 5f / 7f;
            float texAspect = (float)tex.width / tex.height;
            Rect uv;
            if (texAspect > targetAspect)
            {
                float uvWidth = targetAspect / texAspect;
                float maxOffsetU = 1f - uvWidth;
                float offsetU = maxOffsetU * cropU;
                uv = new Rect(offsetU, 0f, uvWidth, 1f);
            }
            else
            {
                float uvHeight = texAspect / targetAspect;
                float maxOffsetV = 1f - uvHeight;
                float offsetV = (1f - cropV) * maxOffsetV;
                uv = new Rect(0f, offsetV, 1f, uvHeight);
            }
            GUI.DrawTextureWithTexCoords(container, tex, uv);
            Widgets.DrawBox(container);
        }

        public static void DrawPortrait(Rect container, Texture2D tex, Rect uvRect)
        {
            if (tex == null) return;
            GUI.DrawTextureWithTexCoords(container, tex, uvRect);
            Widgets.DrawBox(container);
        }

        /// <summary>
        /// Only the folder's top level is listed, and extensions are matched without regard to
        /// case. A missing folder gives an empty list.
        /// </summary>
        public static List<string> GetImageFiles(string folderPath)
        {
            var list = new List<string>();
            if (!Directory.Exists(folderPath)) return list;
            foreach (var file in Directory.GetFiles(folderPath))
            {
                string ext = Path.GetExtension(file).ToLower();
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") list.Add(file);
            }
            return list;
        }
    }
}

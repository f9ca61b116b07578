// Stand-in for the Unity engine (UnityEngine): only the members the mod calls. Not the engine.
// Textures hold real pixels (decoded/encoded by StbImageSharp/StbImageWriteSharp); drawing is
// written to the text log in GuiState instead of the screen.
using System;
using System.Globalization;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>
        /// Components are compared exactly here, whereas Unity's Vector2 == treats vectors within a
        /// tiny distance of each other as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Rect r) : this(r.x, r.y, r.width, r.height) { }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position => new Vector2(x, y);
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ width.GetHashCode() ^ height.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##},{1:0.##} {2:0.##}x{3:0.##})", x, y, width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color blue => new Color(0, 0, 1);
        public static Color yellow => new Color(1, 0.92f, 0.016f);
        public static Color cyan => new Color(0, 1, 1);
        public static Color magenta => new Color(1, 0, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color grey => gray;
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            v = max; s = max <= 0 ? 0 : d / max;
            if (d <= 0) h = 0;
            else if (max == c.r) h = ((c.g - c.b) / d) / 6f;
            else if (max == c.g) h = (2 + (c.b - c.r) / d) / 6f;
            else h = (4 + (c.r - c.g) / d) / 6f;
            if (h < 0) h += 1;
        }
        public static Color HSVToRGB(float h, float s, float v)
        {
            float hh = (h - (float)Math.Floor(h)) * 6f; int i = (int)hh; float f = hh - i;
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i % 6)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }
        /// <summary>
        /// The four floats are compared exactly here, whereas Unity's Color == compares
        /// approximately, as its Vector4 equality does.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode();
        /// <summary>
        /// Prints "#" and eight hex digits here, unlike Unity, which prints RGBA(r, g, b, a) with
        /// the float values.
        /// </summary>
        public override string ToString() => "#" + ColorUtility.ToHtmlStringRGBA(this);
    }

    public static class ColorUtility
    {
        static int B(float f) => Mathf.Clamp((int)Math.Round(f * 255f), 0, 255);
        public static string ToHtmlStringRGBA(Color c) => $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}{B(c.a):X2}";
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.white;
            if (s == null) return false;
            s = s.TrimStart('#');
            // Only six or eight hex digits are accepted here, with or without a leading "#". Unity
            // also parses the three- and four-digit forms and color names, and it reads a string
            // without "#" as a color name.
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            c = new Color((v >> 24 & 255) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    }

    public static class Random
    {
        /// <summary>
        /// The seed is fixed at 1 here, so every run gives the same sequence, whereas Unity seeds
        /// its generator differently on each start.
        /// </summary>
        public static System.Random Source = new System.Random(1);
        public static int Range(int min, int max) => min >= max ? min : Source.Next(min, max);
    }

    public static class Application
    {
        /// <summary>
        /// Gives the system temp folder here, not Unity's per-company, per-product data folder.
        /// </summary>
        public static string persistentDataPath = Path.GetTempPath();
    }

    public class Object
    {
        public string name = "";
        public bool destroyed;
        /// <summary>
        /// Marks the object at once here, so == null turns true immediately, whereas Unity destroys
        /// it after the current update loop.
        /// </summary>
        public static void Destroy(Object o) { if (o != null) o.destroyed = true; }
        /// <summary>As in the engine, a destroyed object compares equal to null.</summary>
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    /// <summary>Pixels are kept as RGBA floats, row 0 at the bottom as in the engine.</summary>
    public class Texture : Object
    {
        public int width, height;
        public Color[] pixels;
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        protected void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public override string ToString() => $"{name}[{width}x{height}]";
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); this.format = format; }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "white" }; white.SetPixels(Array.ConvertAll(new Color[16], _ => Color.white)); }
                return white;
            }
        }
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Does nothing here, since there is no GPU copy; SetPixels, LoadImage and ReadPixels
        /// already change what GetPixel and the encoders see.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// makeNoLongerReadable is ignored here, so the pixels stay readable; in Unity, true frees
        /// the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Decodes PNG or JPEG bytes; on failure the texture is left as it was.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            Resize(img.Width, img.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                }
            return true;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            // Throws here, whereas Unity reads from the screen when no RenderTexture is active.
            if (src == null) throw new InvalidOperationException("ReadPixels with no active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < width && dy < height) pixels[dy * width + dx] = src.GetPixel((int)source.x + x, (int)source.y + y);
                }
        }

        byte[] Bytes(int comp)
        {
            byte[] bytes = new byte[width * height * comp];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * comp;
                    bytes[i] = (byte)Mathf.Clamp((int)(c.r * 255f + 0.5f), 0, 255);
                    bytes[i + 1] = (byte)Mathf.Clamp((int)(c.g * 255f + 0.5f), 0, 255);
                    bytes[i + 2] = (byte)Mathf.Clamp((int)(c.b * 255f + 0.5f), 0, 255);
                    if (comp == 4) bytes[i + 3] = (byte)Mathf.Clamp((int)(c.a * 255f + 0.5f), 0, 255);
                }
            return bytes;
        }

        public byte[] EncodeToJPG(int quality)
        {
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WriteJpg(Bytes(3), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, quality);
                return ms.ToArray();
            }
        }

        public byte[] EncodeToPNG()
        {
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(Bytes(4), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height) { Resize(width, height); name = "render"; }
        public static RenderTexture active;
        /// <summary>
        /// Always gives a new texture here, whereas Unity keeps a pool and may hand back a released
        /// one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height) { name = "temporary" };
        /// <summary>
        /// Marks the texture destroyed instead of returning it to a pool, so the reference compares
        /// equal to null afterwards.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture rt) { if (rt != null) rt.destroyed = true; }
        internal void Fill(Color c) { for (int i = 0; i < pixels.Length; i++) pixels[i] = c; }
    }

    public static class Graphics
    {
        /// <summary>Scales source into dest by bilinear sampling.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left unchanged here, whereas Unity's Blit leaves dest as the
            // active render target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float sx = (x + 0.5f) * source.width / dest.width - 0.5f, sy = (y + 0.5f) * source.height / dest.height - 0.5f;
                    int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                    float fx = sx - x0, fy = sy - y0;
                    Color top = Color.Lerp(source.GetPixel(x0, y0), source.GetPixel(x0 + 1, y0), fx);
                    Color bottom = Color.Lerp(source.GetPixel(x0, y0 + 1), source.GetPixel(x0 + 1, y0 + 1), fx);
                    dest.pixels[y * dest.width + x] = Color.Lerp(top, bottom, fy);
                }
        }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276 }

    public class Event
    {
        /// <summary>Set by the stand-in's GuiState before each GUI pass.</summary>
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        readonly EventType? raw;
        public Event() { }
        public Event(EventType t) { type = t; raw = t; }
        public EventType rawType => raw ?? type;
        public int button;
        public int clickCount;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;
        /// <summary>The screen position; mousePosition is relative to the current group.</summary>
        public Vector2 screenMouse;
        public Vector2 mousePosition { get => screenMouse - GuiState.Origin; set => screenMouse = value + GuiState.Origin; }
        public bool isMouse => rawType <= EventType.MouseDrag;
        public void Use() { type = EventType.Used; }
        public override string ToString() => $"{rawType} button={button} at {screenMouse}" + (clickCount > 1 ? $" x{clickCount}" : "");
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        public static void BeginGroup(Rect r) => GuiState.Push(r);
        public static void EndGroup() => GuiState.Pop();
        public static void DrawTexture(Rect r, Texture tex) => GuiState.Log("texture", r, TexName(tex) + " " + color);
        public static void DrawTextureWithTexCoords(Rect r, Texture tex, Rect uv) => GuiState.Log("texture", r, TexName(tex) + " uv" + uv + " " + color);
        internal static string TexName(Texture tex) => tex == null ? "null" : tex.ToString();
        public static bool Button(Rect r, string label) { GuiState.Log("button", r, label); return GuiState.Clicked(r); }
        public static float HorizontalSlider(Rect r, float value, float min, float max)
        {
            value = GuiState.Slide(r, value, min, max);
            GuiState.Log("slider", r, value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }
    }
}

/*
 * Loads the mod's embedded art at startup: one sprite atlas per stage, an icon sheet and the glow
 * effects. Each image is paired with a text layout of one space-separated record per line and cut
 * into sprites, which are kept in static dictionaries. Load must run before Anim or Icon can
 * return anything, and both return null on a miss. A missing or undecodable resource throws out of
 * Load, while a failure in the glow effects is only logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RareKnightBELBENOR
{
    internal static class ModAssets
    {
        /// <summary>
        /// Keyed "stage/name", for example "2/idle" for the anim named idle in atlas_2; a later
        /// anim line with the same key replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, SpriteAnim> Anims = new Dictionary<string, SpriteAnim>();
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static int AnimCount { get { return Anims.Count; } }

        public static void Load()
        {
            foreach (StageDef def in SkullDef.Stages) LoadAtlas(def.Stage);

            Texture2D icons = LoadTexture("icons.png");
            // Each record is "icon name x yTop w h pivotX pivotY ppu", and lines with fewer than
            // nine tokens or another keyword are skipped. The pivot is given in pixels and divided
            // by the size, so 16 over a width of 32 gives 0.5.
            foreach (string raw in LoadText("icons.txt").Split('\n'))
            {
                string[] t = raw.Trim().Split(' ');
                if (t.Length < 9 || t[0] != "icon") continue;
                int w = ParseInt(t[4]), h = ParseInt(t[5]);
                Icons[t[1]] = MakeSprite(icons, ParseInt(t[2]), ParseInt(t[3]), w, h, new Vector2(ParseFloat(t[6]) / w, ParseFloat(t[7]) / h), ParseFloat(t[8]), "BELBENOR_" + t[1]);
            }

            // Caught here so the atlases and icons already loaded stay usable without the glow
            // effects.
            try { FxLibrary.Load(); }
            catch (Exception e) { Plugin.Log.LogError("Could not load the glow effects: " + e); }
        }

        private static void LoadAtlas(int stage)
        {
            Texture2D tex = LoadTexture("atlas_" + stage + ".png");
            List<Sprite> frames = new List<Sprite>();
            // Defaults for frames listed before any pivot line: a bottom-centre pivot at 32 pixels
            // per unit.
            Vector2 pivot = new Vector2(0.5f, 0f);
            float ppu = 32f;
            foreach (string raw in LoadText("atlas_" + stage + ".txt").Split('\n'))
            {
                string[] t = raw.Trim().Split(' ');
                if (t.Length < 2) continue;
                switch (t[0])
                {
                    // Applies to every frame line after it, so one sheet can switch pivots part
                    // way through.
                    case "pivot":
                        pivot = new Vector2(ParseFloat(t[1]) / ParseFloat(t[3]), ParseFloat(t[2]) / ParseFloat(t[4]));
                        ppu = ParseFloat(t[5]);
                        break;
                    case "frame":
                        // A frame's index is its position in this list, and anim lines refer to
                        // frames by that index, so frames must come before the anims that use
                        // them.
                        frames.Add(MakeSprite(tex, ParseInt(t[1]), ParseInt(t[2]), ParseInt(t[3]), ParseInt(t[4]), pivot, ppu, "BELBENOR" + stage + "_frame_" + frames.Count));
                        break;
                    case "anim":
                        // The format is "anim name loop length frame:start ...", and every token
                        // after the fourth is one keyframe, so n is the keyframe count.
                        int n = t.Length - 4;
                        SpriteAnim a = new SpriteAnim { Name = t[1], Loop = t[2] == "1", Length = ParseFloat(t[3]), Starts = new float[n], Sprites = new Sprite[n] };
                        for (int i = 0; i < n; i++)
                        {
                            string[] kv = t[4 + i].Split(':');
                            a.Sprites[i] = frames[ParseInt(kv[0])];
                            a.Starts[i] = ParseFloat(kv[1]);
                        }
                        Anims[stage + "/" + a.Name] = a;
                        break;
                }
            }
        }

        public static SpriteAnim Anim(int stage, string name)
        {
            SpriteAnim a;
            return name != null && Anims.TryGetValue(stage + "/" + name, out a) ? a : null;
        }

        public static Sprite Icon(string name) { Sprite s; return Icons.TryGetValue(name, out s) ? s : null; }

        /// <summary>
        /// The invariant culture parses "0.5" the same way whatever the player's locale.
        /// </summary>
        internal static float ParseFloat(string s) { return float.Parse(s, Inv); }
        internal static int ParseInt(string s) { return int.Parse(s, Inv); }

        internal static Sprite MakeSprite(Texture2D tex, int x, int yTop, int w, int h, Vector2 pivot, float ppu, string name)
        {
            // Layout files measure y from the top of the image, while Unity rects measure from the
            // bottom. On a 256-high sheet, yTop 0 with h 32 becomes y 224.
            Rect r = new Rect(x, tex.height - yTop - h, w, h);
            Sprite s = Sprite.Create(tex, r, pivot, ppu, 0, SpriteMeshType.FullRect);
            s.name = name;
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        internal static Texture2D LoadTexture(string name)
        {
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, LoadBytes(name), false)) throw new InvalidDataException("Could not decode " + name);
            // Point filtering keeps pixel art sharp, and clamping stops edge pixels bleeding in
            // from the opposite side.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "BELBENOR_" + name;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        internal static string LoadText(string name)
        {
            string s = Encoding.UTF8.GetString(LoadBytes(name));
            // Strips a leading byte-order mark (U+FEFF), which GetString keeps, so the first
            // keyword on the first line still matches.
            return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
        }

        private static byte[] LoadBytes(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RareKnightBELBENOR." + name))
            {
                if (s == null) throw new FileNotFoundException("Embedded resource missing: " + name);
                byte[] bytes = new byte[s.Length];
                int offset = 0;
                // Read may return fewer bytes than requested, so this loops until the buffer is
                // full or the stream ends.
                while (offset < bytes.Length)
                {
                    int n = s.Read(bytes, offset, bytes.Length - offset);
                    if (n <= 0) break;
                    offset += n;
                }
                return bytes;
            }
        }
    }
}

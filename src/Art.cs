using System.Collections.Generic;
using UnityEngine;

namespace KCMDeckBuilder;

/// Drawing primitives shared by DeckBuilderUI.cs, CardFace.cs and GameCursor.cs.
internal static class Art {
    /// The region of the texture a sprite maps to, in uv units.
    internal static Rect Uv(Sprite s) {
        // A 32 px wide sprite at x = 64 in a 256 px texture gives u 0.25 and width 0.125.
        Rect t = s.textureRect;
        Texture2D tx = s.texture;
        return new Rect(t.x / tx.width, t.y / tx.height, t.width / tx.width, t.height / tx.height);
    }

    /// Displayed width-to-height of a sprite.
    internal static float Aspect(Sprite s) => s.textureRect.width / s.textureRect.height;

    /// Largest rectangle of the given aspect centered in r.
    internal static Rect Fit(Rect r, float aspect) {
        Rect f = r;
        // A 200 x 100 rect at aspect 1 becomes 100 x 100, moved right by 50. A rect narrower than
        // the aspect keeps its width and is centered vertically instead.
        if (r.width / r.height > aspect) { f.width = r.height * aspect; f.x += (r.width - f.width) / 2; }
        else { f.height = r.width / aspect; f.y += (r.height - f.height) / 2; }
        return f;
    }

    /// Draws a sprite centered in r at its own aspect ratio, cropped to the sprite's region of its texture.
    internal static void Draw(Rect r, Sprite s) {
        // A sprite with no texture draws nothing.
        if (s == null || s.texture == null) return;
        GUI.DrawTextureWithTexCoords(Fit(r, Aspect(s)), s.texture, Uv(s));
    }
}

/// A font drawn glyph by glyph from its own atlas.
internal sealed class BitmapText {
    private struct Glyph {
        internal Texture2D tex;        // glyph bitmap, white ink in alpha; null if empty
        internal int advance, minX, maxX, maxY, w, h;
    }

    private readonly Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();
    internal int LineHeight { get; }
    private readonly int ascent;

    internal BitmapText(Font font) {
        // A font that reports no line height falls back to 10 px, and one with no ascent uses the
        // full line height.
        LineHeight = font.lineHeight > 0 ? font.lineHeight : 10;
        ascent = font.ascent > 0 ? font.ascent : LineHeight;
        Texture2D atlas = Readable(font.material != null ? font.material.mainTexture : null);
        if (atlas == null) return;
        bool alphaMask = HasAlpha(atlas);
        // Glyphs are keyed by character code, so a later entry with the same code replaces an
        // earlier one.
        foreach (CharacterInfo ci in font.characterInfo) glyphs[(char)ci.index] = Cut(atlas, ci, alphaMask);
        // Every glyph keeps its own texture, so the readable copy is needed only while cutting.
        Object.Destroy(atlas);
    }

    internal bool Usable => glyphs.Count > 0;

    // Font atlases are imported without Read/Write; a GPU round trip makes them readable.
    private static Texture2D Readable(Texture tex) {
        if (tex == null) return null;
        var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
        var prev = RenderTexture.active;
        Graphics.Blit(tex, rt);
        // ReadPixels reads from the active render texture. The previous target is restored before
        // the temporary is released.
        RenderTexture.active = rt;
        var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
        copy.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        return copy;
    }

    // An atlas with any texel below full alpha carries its ink in alpha; otherwise in its color.
    private static bool HasAlpha(Texture2D atlas) {
        Color32[] px = atlas.GetPixels32();
        // One texel with alpha under 250 makes the whole atlas an alpha mask. Otherwise ink is
        // read from the brightest color channel.
        for (int i = 0; i < px.Length; i++) if (px[i].a < 250) return true;
        return false;
    }

    // Cuts one glyph out of the atlas texels as a white bitmap with the ink in alpha.
    private static Glyph Cut(Texture2D atlas, CharacterInfo ci, bool alphaMask) {
        var g = new Glyph { advance = ci.advance, minX = ci.minX, maxX = ci.maxX, maxY = ci.maxY,
            w = ci.glyphWidth, h = ci.glyphHeight };
        // Glyphs with no size, such as spaces, keep their advance but get no bitmap.
        if (g.w <= 0 || g.h <= 0) return g;
        var px = new Color32[g.w * g.h];
        bool ink = false;
        for (int y = 0; y < g.h; y++) {
            // Sampling is at texel centers, so column 0 of an 8 px glyph is read at s = 0.0625.
            // Interpolating from three uv corners also follows glyphs stored flipped or rotated in
            // the atlas.
            float t = (y + 0.5f) / g.h;
            for (int x = 0; x < g.w; x++) {
                float s = (x + 0.5f) / g.w;
                Vector2 uv = ci.uvBottomLeft + (ci.uvBottomRight - ci.uvBottomLeft) * s
                           + (ci.uvTopLeft - ci.uvBottomLeft) * t;
                Color c = atlas.GetPixel((int)(uv.x * atlas.width), (int)(uv.y * atlas.height));
                byte a = (byte)(255f * (alphaMask ? c.a : Mathf.Max(c.r, Mathf.Max(c.g, c.b))));
                px[y * g.w + x] = new Color32(255, 255, 255, a);
                ink |= a > 0;
            }
        }
        // A glyph whose samples are all transparent draws nothing, so it needs no texture.
        if (!ink) return g;
        g.tex = new Texture2D(g.w, g.h, TextureFormat.RGBA32, false) {
            filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave };
        g.tex.SetPixels32(px);
        g.tex.Apply();
        return g;
    }

    private bool Find(char c, out Glyph g) {
        if (glyphs.TryGetValue(c, out g)) return true;
        // A missing lowercase letter uses its uppercase glyph. A character with neither draws
        // nothing and takes no width.
        char upper = char.ToUpperInvariant(c);
        return upper != c && glyphs.TryGetValue(upper, out g);
    }

    private int Advance(char c) => Find(c, out Glyph g) ? g.advance : 0;

    /// Advance width of s[start, end).
    internal int LineWidth(string s, int start = 0, int end = -1) {
        // A negative end measures to the end of the string.
        if (end < 0) end = s.Length;
        int w = 0;
        for (int i = start; i < end; i++) w += Advance(s[i]);
        return w;
    }

    internal int Width(string s) {
        int w = 0, start = 0;
        // Running i up to s.Length closes the last line, which has no trailing newline.
        for (int i = 0; i <= s.Length; i++) {
            if (i >= s.Length || s[i] == '\n') { w = Mathf.Max(w, LineWidth(s, start, i)); start = i + 1; }
        }
        return w;
    }

    /// <summary>
    /// The last line counts only ascent + 2 px. With line height 12 and ascent 9, three lines are
    /// 36 - 1 = 35 px tall.
    /// </summary>
    internal int Height(string s, float width, bool wrap) =>
        Split(s, width, wrap).Count * LineHeight - (LineHeight - ascent - 2);

    private readonly List<string> lines = new List<string>();

    // word wrap: break after the last space that keeps a line within width, if there is one
    private List<string> Split(string s, float width, bool wrap) {
        // Every call reuses this one list, so a result is valid only until the next Split.
        lines.Clear();
        foreach (string para in s.Split('\n')) {
            if (!wrap || LineWidth(para) <= width) { lines.Add(para); continue; }
            int i = 0;
            while (i < para.Length) {
                int w = i, space = -1, acc = 0;
                while (w < para.Length) {
                    int a = Advance(para[w]);
                    // w > i lets one glyph wider than the box still fill a line, so the loop
                    // always moves forward.
                    if (acc + a > width && w > i) break;
                    if (para[w] == ' ') space = w;
                    acc += a;
                    w++;
                }
                // The line breaks at a space only when it stopped before the paragraph's end and
                // the space is past its first character. Otherwise the word is cut where the width
                // ran out.
                if (w < para.Length && space > i) w = space;
                lines.Add(para.Substring(i, w - i));
                // Spaces at the break are dropped, so the next line starts at a word.
                i = w;
                while (i < para.Length && para[i] == ' ') i++;
            }
        }
        return lines;
    }

    /// Draws s inside r, anchored like GUIStyle.alignment. scrollX pans the text horizontally.
    internal void Draw(Rect r, string s, Color color, TextAnchor anchor, bool wrap, float scrollX = 0f) {
        if (string.IsNullOrEmpty(s) || !Usable) return;
        List<string> lines = Split(s, r.width, wrap);
        int h = lines.Count * LineHeight - (LineHeight - ascent - 2);
        // TextAnchor runs Upper, Middle, Lower rows of Left, Center, Right. Mod 3 gives the column
        // and divide by 3 the row.
        int column = (int)anchor % 3, row = (int)anchor / 3;
        float cy = row == 1 ? r.y + (r.height - h) / 2
                 : row == 0 ? r.y
                 : r.yMax - h;
        Color prev = GUI.color;
        GUI.color = color * prev;   // the atlas ink is white; tint it like GUI.contentColor does
        foreach (string line in lines) {
            int w = InkWidth(line);
            float cx = column == 1 ? r.x + (r.width - w) / 2
                     : column == 0 ? r.x
                     : r.xMax - w;
            // Text panned out of r is cropped away by DrawClipped.
            float x = cx - scrollX;
            foreach (char c in line) {
                if (Find(c, out Glyph g)) {
                    // A glyph's top sits maxY above the baseline, which lies ascent below the
                    // line's top.
                    if (g.tex != null) DrawClipped(new Rect(x + g.minX, cy + ascent - g.maxY, g.w, g.h), g.tex, r);
                    x += g.advance;
                }
            }
            cy += LineHeight;
        }
        GUI.color = prev;
    }

    // Width up to the ink of the last glyph, not its full advance.
    private int InkWidth(string line) {
        int full = LineWidth(line);
        for (int i = line.Length - 1; i >= 0; i--)
            if (Find(line[i], out var g)) return full - g.advance + Mathf.Max(g.advance, g.maxX);
        return full;
    }

    /// Like GUI.DrawTexture but cropped to the clip rect.
    private static void DrawClipped(Rect dest, Texture tex, Rect clip) {
        float x0 = Mathf.Max(dest.x, clip.x), x1 = Mathf.Min(dest.xMax, clip.xMax);
        float y0 = Mathf.Max(dest.y, clip.y), y1 = Mathf.Min(dest.yMax, clip.yMax);
        if (x1 <= x0 || y1 <= y0) return;
        // Glyphs wholly inside the clip rect take the plain draw.
        if (x0 == dest.x && x1 == dest.xMax && y0 == dest.y && y1 == dest.yMax) {
            GUI.DrawTexture(dest, tex);
            return;
        }
        // GUI y grows downward while texture v grows upward, so v counts from the bottom. Cutting
        // 2 px off the bottom of a 10 px glyph starts v at 0.2.
        var uv = new Rect((x0 - dest.x) / dest.width, (dest.yMax - y1) / dest.height,
                          (x1 - x0) / dest.width, (y1 - y0) / dest.height);
        GUI.DrawTextureWithTexCoords(new Rect(x0, y0, x1 - x0, y1 - y0), tex, uv);
    }
}

/*
 * Turns gate names into text the bundled bitmap lettering can set, then measures and draws that
 * text with Unity's immediate-mode GUI. Prepare comes first: it folds text to capitals and returns
 * null if any character lacks a glyph, so Width and Draw receive only text whose glyphs loaded.
 * Glyph bitmaps load on first use and are cached. All sizes are glyph-bitmap pixels scaled by
 * capHeight over CapPx.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Portaler
{
    internal static class PortalFont
    {
        /// <summary>
        /// These are in glyph-bitmap pixels: the cap height, the full bitmap height, the gap from
        /// the bitmap top to the cap top, the overlap between neighbouring glyphs and the width of
        /// a space. For example, a capHeight of 48 gives a scale of 0.5.
        /// </summary>
        private const float CapPx = 96f;
        private const float LinePx = 133f;
        private const float CapTopPx = 16f;
        private const float Overlap = 15f;
        private const float SpacePx = 30f;

        // Punctuation is the only thing outside A-Z that has a named glyph file.
        private static readonly Dictionary<char, string> Names = new Dictionary<char, string>
        {
            {'-', "dash"}, {'_', "underscore"},
            {'.', "dot"}, {',', "comma"},
            {':', "colon"}, {'!', "exclam"}, {'?', "question"},
            {'\'', "apostrophe"}, {'(', "parenleft"}, {')', "parenright"},
            {'+', "plus"}, {'/', "slash"}, {'#', "hash"}, {'&', "ampersand"},
        };

        /// <summary>
        /// Characters whose file failed to load are kept in Missing, so each file is looked up only
        /// once per character.
        /// </summary>
        private static readonly Dictionary<char, Texture2D> Glyphs = new Dictionary<char, Texture2D>();
        private static readonly HashSet<char> Missing = new HashSet<char>();
        private static readonly Dictionary<string, string> Prepared = new Dictionary<string, string>();

        private static Texture2D Glyph(char c)
        {
            Texture2D t;
            if (Glyphs.TryGetValue(c, out t)) return t;
            if (Missing.Contains(c)) return null;

            string name;
            if (!Names.TryGetValue(c, out name)) name = c.ToString();

            // For example, 'A' loads glyph_A.png and '-' loads glyph_dash.png.
            t = Art.LoadPng("glyph_" + name + ".png", true);
            if (t == null) { Missing.Add(c); return null; }
            Glyphs[c] = t;
            return t;
        }

        // What the font can set, or null if it can't.
        //
        // Accents are stripped and every letter is set as a capital.
        public static string Prepare(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            string p;
            if (Prepared.TryGetValue(text, out p)) return p;

            var sb = new StringBuilder();
            // FormD splits an accented letter into its base and combining marks, so é arrives here
            // as e plus a mark. The mark is skipped and the e becomes E.
            foreach (char ch in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                    continue;

                if (ch == '\u00df') { sb.Append("SS"); continue; } // ß
                char u = char.ToUpperInvariant(ch);
                if (u == ' ') { sb.Append(' '); continue; }

                // One unsettable character makes the whole result null, and that null is cached
                // just like a success.
                if (Glyph(u) == null) { sb = null; break; }
                sb.Append(u);
            }

            p = sb == null ? null : sb.ToString();
            if (Prepared.Count > 500) Prepared.Clear();
            Prepared[text] = p;
            return p;
        }

        // Setting width at a given cap height.
        public static float Width(string prepared, float capHeight)
        {
            // prepared must not be null, so callers check Prepare's result first.
            float scale = capHeight / CapPx, w = 0f;
            for (int i = 0; i < prepared.Length; i++)
            {
                char c = prepared[i];
                if (c == ' ') { w += SpacePx * scale; continue; }
                Texture2D t = Glyph(c);
                if (t == null) continue;
                // Each glyph advances by its width less the overlap, and one overlap is added back
                // for the last glyph. Two 75-pixel glyphs at scale 0.5 give 30 + 30 + 7.5 = 67.5,
                // which is the right edge of the second glyph.
                w += (t.width - Overlap) * scale;
            }
            return w + Overlap * scale;
        }

        public static void Draw(string prepared, float x, float capTop, float capHeight, float alpha)
        {
            float s = capHeight / CapPx;
            // Shifting up by CapTopPx puts the cap line, not the bitmap top, at capTop. Each glyph
            // is drawn at full cell height.
            float topY = capTop - CapTopPx * s;
            float cell = LinePx * s;

            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            for (int i = 0; i < prepared.Length; i++)
            {
                char c = prepared[i];
                if (c == ' ') { x += SpacePx * s; continue; }
                Texture2D t = Glyph(c);
                if (t == null) continue;
                GUI.DrawTexture(new Rect(x, topY, t.width * s, cell), t);
                x += (t.width - Overlap) * s;
            }
            // Restoring the colour keeps the alpha tint off later GUI drawing.
            GUI.color = prev;
        }
    }
}

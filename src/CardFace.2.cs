/*
 * Draws Inscryption cards with IMGUI calls, either as a full card face or as just the portrait
 * area. Everything is laid out in a 125×190 reference frame and scaled by the target rect's width.
 * Per-card data is read once through guarded reads into a cached Info record, so a card whose data
 * throws still draws, with defaults. Textures, the font and the text style load lazily, and the
 * draw methods must run inside OnGUI because they use GUI.skin and GUI.color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using TMPro;
using UnityEngine;
using CardAppearance = DiskCardGame.CardAppearanceBehaviour.Appearance;

namespace KCMDeckBuilder
{
    internal static class CardFace
    {
        /// <summary>
        /// Reference card size; every method computes s = r.width / W, so a 250-wide rect gives s =
        /// 2.
        /// </summary>
        internal const float W = 125f, H = 190f;

        private static readonly Color Ink = new Color(0.10f, 0.09f, 0.12f);
        internal static readonly Color Paper = new Color(1f, 0.86f, 0.72f);
        private static readonly Color Gold = new Color(1f, 0.78f, 0.22f);

        /// <summary>
        /// Any of these may stay null if the resource is missing; callers check before drawing,
        /// except Draw, which uses the cached background directly.
        /// </summary>
        private static Texture2D bg, bgRare, bgTerrain;
        private static Font font;
        /// <summary>
        /// Set before anything loads, so a failed load is never retried.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// One style shared by every draw call, so each call resets the colour, alignment and size
        /// it needs.
        /// </summary>
        private static GUIStyle text;

        /// <summary>
        /// Only per-card records are dropped; cost, sigil, portrait and name-fit caches keep their
        /// entries.
        /// </summary>
        internal static void ClearCache() => infoCache.Clear();

        internal static void Report(CardInfo c, string what, Exception e)
        {
            // Once: a card's data always breaks the same way, and the log is already long.
            string key = (c != null ? c.name : "?") + ":" + what;
            // The key joins the card name and the failing part, so a given card logs a given
            // failure at most once.
            if (reported.Add(key))
                Plugin.Log.LogWarning($"Card '{(c != null ? c.name : "?")}': could not read {what} " +
                                      $"({e.GetType().Name}: {e.Message})");
        }

        /// <summary>
        /// When the action throws, whatever it already assigned stays and the rest keeps its
        /// default.
        /// </summary>
        private static void Try(CardInfo c, string what, Action a)
        {
            try { a(); } catch (Exception e) { Report(c, what, e); }
        }

        /// <summary>
        /// The name comes back upper-cased, as cached by Get.
        /// </summary>
        internal static string Name(CardInfo c) => Get(c).name;

        // CardInfo keeps no derived state, so each piece the game computes per call - sigil
        // icons, the tinted background, the portrait - is computed once per card instead.
        // Every rebuild of a column (every expand or sort) otherwise redoes them all, for
        // every card in it, every frame.
        private static Info Get(CardInfo c)
        {
            // The cache is keyed by the CardInfo instance, so an edited card shows stale data
            // until ClearCache runs.
            if (infoCache.TryGetValue(c, out Info v))
                return v;
            // Defaults are set first so each guarded read below can fail on its own: paper tint,
            // plain background, empty lists.
            v = new Info { decals = new List<Texture>(), sigils = new List<Texture>(),
                           tint = Paper, bg = bg };
            Try(c, "background", () => v.bg = Background(c, out v.tint));
            Try(c, "portrait", () =>
            {
                Sprite p = c.portraitTex;
                if (p != null && p.texture != null)
                {
                    v.portrait = p.texture;
                    // Textures wider or taller than 128 are sampled through a UV rect into a fixed
                    // box. Smaller ones are drawn at their pixel size times the scale.
                    v.portraitScaled = p.texture.width > 128 || p.texture.height > 128;
                    Rect r = p.textureRect;
                    // Normalises the sprite's pixel rect to 0..1 UVs; a 128-wide region at x 64 of
                    // a 256-wide texture gives u 0.25 and width 0.5.
                    v.portraitUv = new Rect(r.x / p.texture.width, r.y / p.texture.height,
                                            r.width / p.texture.width, r.height / p.texture.height);
                }
                else
                    v.portrait = FallbackPortrait(c);
            });
            Try(c, "decals", () => v.decals = Decals(c).ToList());
            Try(c, "cost", () => v.cost = Cost(c));
            // Duplicate abilities show one icon, abilities with no icon are dropped, and a null
            // ability list yields an empty list.
            Try(c, "sigils", () => v.sigils = c.Abilities?.Distinct().Select(Sigil).Where(t => t != null).ToList()
                                              ?? new List<Texture>());
            Try(c, "stat icon", () =>
            {
                // The icon is kept only when it applies to attack; Draw then shows it in place of
                // the attack number.
                StatIconInfo icon = c.SpecialStatIcon != SpecialStatIcon.None
                    ? StatIconInfo.GetIconInfo(c.SpecialStatIcon) : null;
                if (icon != null && icon.iconGraphic != null && StatIconInfo.IconAppliesToAttack(c.SpecialStatIcon))
                    v.statIcon = icon.iconGraphic;
            });
            // This read is not guarded, so a throw here escapes Get and nothing is cached.
            v.name = CardRules.DisplayName(c).ToUpperInvariant();
            v.attack = "?";
            v.health = "?";
            // A throw leaves "?" for both stats.
            Try(c, "stats", () => { v.attack = c.Attack.ToString(); v.health = c.Health.ToString(); });
            infoCache[c] = v;
            return v;
        }

        private class Info
        {
            internal Texture2D bg;
            internal Color tint;
            internal Texture2D portrait;
            internal Rect portraitUv;
            internal bool portraitScaled;
            internal List<Texture> decals;
            internal Texture cost;
            internal List<Texture> sigils;
            internal Texture statIcon;
            internal string name;
            internal string attack, health;
            /// <summary>
            /// Fitted font size for the name at the base size recorded in nameSize.
            /// </summary>
            internal int nameFit;
            /// <summary>
            /// -1 matches no base size, so Draw measures the name on its first call.
            /// </summary>
            internal int nameSize = -1;
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            bg = Resources.Load<Texture2D>("art/cards/card_empty");
            bgRare = Resources.Load<Texture2D>("art/cards/card_empty_rare");
            bgTerrain = Resources.Load<Texture2D>("art/cards/card_terrain_empty");
            font = FindFont();
            Plugin.Log.LogDebug($"Card face: background={(bg != null)}, " +
                                $"font={(font != null ? font.name : "fallback")}");
        }

        /// <summary>
        /// Tries a resource path, then any loaded font with the given name, then the source font of
        /// a TextMeshPro asset. It returns null, which means bold default text, when all three
        /// fail.
        /// </summary>
        private static Font FindFont()
        {
            Font f = Resources.Load<Font>("fonts/3d scene fonts/heavyweight");
            if (f != null) return f;
            f = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(x => x.name == "HEAVYWEIGHT");
            if (f != null) return f;
            try { var tmp = Resources.Load<TMP_FontAsset>("fonts/3d scene fonts/heavyweight");
                  if (tmp != null && tmp.sourceFontFile != null) return tmp.sourceFontFile; }
            catch { }
            return null;
        }

        private static bool Has(CardInfo c, CardAppearance a) => c.appearanceBehaviour.Contains(a);

        /// <summary>
        /// Terrain layout wins over rarity, and a missing rare texture falls back to the plain one;
        /// gold emission only changes the tint.
        /// </summary>
        private static Texture2D Background(CardInfo c, out Color tint)
        {
            tint = Has(c, CardAppearance.GoldEmission) ? Gold : Paper;
            if (Has(c, CardAppearance.TerrainLayout) && bgTerrain != null) return bgTerrain;
            if (Has(c, CardAppearance.Rare) || CardRules.IsRare(c))
                return bgRare != null ? bgRare : bg;
            return bg;
        }

        /// <summary>
        /// Forces loading and reports whether the plain background exists, the one texture the full
        /// face cannot do without.
        /// </summary>
        internal static bool Available
        {
            get { Load(); return bg != null; }
        }

        private static readonly Dictionary<string, Texture> costCache = new Dictionary<string, Texture>();

        /// <summary>
        /// Blood cost takes precedence over bones; 2 blood gives "cost_2blood", and a card costing
        /// neither gets no cost icon.
        /// </summary>
        private static Texture Cost(CardInfo c)
        {
            string p = c.BloodCost > 0 ? $"cost_{c.BloodCost}blood"
                     : c.BonesCost > 0 ? $"cost_{c.BonesCost}bone" : null;
            if (p == null) return null;
            // A failed load is cached as null too, so a missing texture is looked up only once.
            if (!costCache.TryGetValue(p, out Texture t))
                costCache[p] = t = Resources.Load<Texture>("art/cards/costs/" + p);
            return t;
        }

        private static readonly Dictionary<string, Texture2D> portraitCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// The portrait the game ships under the card's name, for a card with no portrait of its own.
        /// </summary>
        internal static Texture2D FallbackPortrait(CardInfo c)
        {
            // Cached per card name, null results included; the lookup uses the lower-cased name.
            if (!portraitCache.TryGetValue(c.name, out Texture2D p))
                portraitCache[c.name] = p = Resources.Load<Texture2D>("art/cards/portraits/portrait_" + c.name.ToLowerInvariant());
            return p;
        }

        private static IEnumerable<Texture> Decals(CardInfo c)
        {
            List<Texture> list;
            try { list = c.Decals.Where(t => t != null).ToList(); }
            catch { list = new List<Texture>(); }
            // Animated-portrait cards get one extra fixed decal from resources after their own.
            if (c.appearanceBehaviour.Contains(CardAppearance.AnimatedPortrait))
            {
                Texture t = Resources.Load<Texture>("art/cards/decals/decal_snelk_main");
                if (t != null) list.Add(t);
            }
            return list;
        }

        private static readonly Dictionary<Ability, Texture> sigilCache = new Dictionary<Ability, Texture>();

        internal static Texture Sigil(Ability a)
        {
            if (!sigilCache.TryGetValue(a, out Texture t))
            {
                try { t = AbilitiesUtil.LoadAbilityIcon(a.ToString(), false, false); }
                catch { t = null; }
                // Null is cached as well, so an ability whose icon fails to load is not retried
                // each frame.
                sigilCache[a] = t;
            }
            return t;
        }

        /// <summary>The portrait box of a card: background, art, decals.</summary>
        internal static void DrawPortraitBox(Rect r, CardInfo c)
        {
            Load();
            Info v = Get(c);
            // Samples a sub-region of the background texture; decals use the same region below so
            // they stay aligned with it.
            Rect bgUv = new Rect(0.04f, 0.33684212f, 0.912f, 0.49473685f);
            if (v.bg != null)
            {
                Color prev = GUI.color;
                GUI.color = v.tint;
                GUI.DrawTextureWithTexCoords(r, v.bg, bgUv);
                GUI.color = prev;
            }
            if (v.portrait != null)
            {
                // Both branches stretch the art to fill r, unlike Draw, which keeps small
                // portraits at their pixel size.
                if (v.portraitScaled)
                    GUI.DrawTextureWithTexCoords(r, v.portrait, v.portraitUv);
                else
                    GUI.DrawTexture(r, v.portrait);
            }
            if (v.decals != null)
                foreach (Texture decal in v.decals)
                    GUI.DrawTextureWithTexCoords(r, decal, bgUv);
        }

        /// <summary>
        /// A plain card: the card background, an icon fitted into the portrait box and a name.
        /// </summary>
        internal static void DrawPlain(Rect r, string name, Texture icon, Rect iconUv, float iconAspect,
                                       bool gold = false)
        {
            Load();
            // All layout goes through At, which maps reference coordinates to r; at s = 2, At(12,
            // 38, 100, 82) is offset by 24, 76 and sized 200×164.
            float s = r.width / W;
            Rect At(float x, float y, float w, float h) =>
                new Rect(r.x + x * s, r.y + y * s, w * s, h * s);

            Color prev = GUI.color;
            GUI.color = gold ? Gold : Paper;
            // Without the background texture a tinted white rect stands in.
            if (bg != null) GUI.DrawTexture(r, bg); else GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;

            if (icon != null)
            {
                Rect box = At(12f, 38f, 100f, 82f);
                float w = box.width, h = box.height;
                // Fits the icon inside the box at its aspect ratio. For the 100×82 box with aspect
                // 2, 1.22 < 2, so h becomes 50 and the icon is 100×50, centred.
                if (w / h > iconAspect) w = h * iconAspect; else h = w / iconAspect;
                GUI.DrawTextureWithTexCoords(new Rect(box.center.x - w / 2f, box.center.y - h / 2f, w, h),
                                             icon, iconUv);
            }

            // Created on first use because GUI.skin is only available during OnGUI.
            if (text == null)
            {
                text = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, padding = new RectOffset(), margin = new RectOffset(), wordWrap = false };
                if (font != null) text.font = font; else text.fontStyle = FontStyle.Bold;
            }
            text.normal.textColor = Ink;
            text.alignment = TextAnchor.MiddleCenter;
            // The size and its fitted count are both constant for a card name; measuring
            // every one every frame is what this method costs otherwise.
            int baseSize = Mathf.Max(1, Mathf.RoundToInt(22f * s));
            // The base size is part of the key, so zooming measures the name again at the new
            // size.
            string key = baseSize + "|" + name;
            if (!plainNameFit.TryGetValue(key, out int size))
            {
                text.fontSize = baseSize;
                float maxW = 115f * s;
                float wName = text.CalcSize(new GUIContent(name)).x;
                // A name that is too wide shrinks in proportion. At s = 1 with base 22, a 230-wide
                // name against 115 gives floor(22×115/230) = 11.
                plainNameFit[key] = size = wName > maxW ? Mathf.Max(1, Mathf.FloorToInt(baseSize * maxW / wName))
                                                        : baseSize;
            }
            text.fontSize = size;
            GUI.Label(At(5f, 4f, 115f, 28f), name, text);
        }

        /// <summary>Draws the card into a rect.</summary>
        internal static void Draw(Rect r, CardInfo c)
        {
            Load();
            float s = r.width / W;
            Rect At(float x, float y, float w, float h) =>
                new Rect(r.x + x * s, r.y + y * s, w * s, h * s);
            Info v = Get(c);

            // background
            Color prev = GUI.color;
            GUI.color = v.tint;
            GUI.DrawTexture(r, v.bg);
            GUI.color = prev;

            // portrait
            if (v.portrait != null)
            {
                // The fixed 114×94 box is for large art; small art keeps its own pixel size,
                // scaled, at the same corner.
                if (v.portraitScaled)
                    GUI.DrawTextureWithTexCoords(At(5f, 32f, 114f, 94f), v.portrait, v.portraitUv);
                else
                    GUI.DrawTexture(At(5f, 32f, v.portrait.width, v.portrait.height), v.portrait);
            }
            // Decals span the whole card here, unlike the portrait-box view.
            foreach (Texture decal in v.decals)
                GUI.DrawTexture(r, decal);

            // cost button
            if (v.cost != null)
                GUI.DrawTexture(At(59f, 14f, 64f, 64f), v.cost);

            // sigils
            var sigils = v.sigils;
            // At most two sigils are drawn: one gets a large centred slot, and from two on only
            // the first two appear, side by side.
            if (sigils.Count == 1)
                GUI.DrawTexture(At(38f, 133f, 49f, 49f), sigils[0]);
            else if (sigils.Count >= 2)
            {
                GUI.DrawTexture(At(28f, 140f, 34f, 34f), sigils[0]);
                GUI.DrawTexture(At(63f, 140f, 34f, 34f), sigils[1]);
            }

            // name
            if (text == null)
            {
                text = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, padding = new RectOffset(), margin = new RectOffset(), wordWrap = false };
                if (font != null) text.font = font;
                else text.fontStyle = FontStyle.Bold;
            }
            text.normal.textColor = Ink;
            int baseSize = Mathf.Max(1, Mathf.RoundToInt(22f * s));
            text.alignment = TextAnchor.MiddleCenter;
            // The fit only changes with the zoom (base size), so the name is measured once per size.
            if (v.nameSize != baseSize)
            {
                text.fontSize = baseSize;
                float maxW = 115f * s;
                float wName = text.CalcSize(new GUIContent(v.name)).x;
                // Records the base size the fit belongs to, so the next frame at the same zoom
                // skips measuring.
                v.nameSize = baseSize;
                v.nameFit = wName > maxW ? Mathf.Max(1, Mathf.FloorToInt(baseSize * maxW / wName))
                                         : baseSize;
            }
            text.fontSize = v.nameFit;
            GUI.Label(At(5f, 4f, 115f, 28f), v.name, text);

            // attack / health
            text.fontSize = Mathf.Max(1, Mathf.RoundToInt(40f * s));
            text.alignment = TextAnchor.MiddleLeft;
            // The attack area shows either the stat icon or the attack number, never both.
            Texture stat = v.statIcon;
            if (stat != null) GUI.DrawTexture(At(4f, 138f, 40f, 40f), stat);
            else GUI.Label(At(10f, 136f, 40f, 50f), v.attack, text);
            text.alignment = TextAnchor.MiddleCenter;
            // Health is centred in its own box at the lower right, whatever the attack area shows.
            GUI.Label(At(92f, 146f, 30f, 46f), v.health, text);
        }

        // Fitted name sizes for plain cards, keyed by base size and name.
        private static readonly Dictionary<string, int> plainNameFit = new Dictionary<string, int>();
        // Per card, so a rebuild of a column does not redo all of this for every card in it.
        private static readonly Dictionary<CardInfo, Info> infoCache = new Dictionary<CardInfo, Info>();
        /// <summary>
        /// Keys are "card name:part", filled by Report.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();
    }
}

/*
 * Renders cards with Unity IMGUI from a fixed 125x190 layout that is scaled by the width of the
 * target rect. Get builds one Info per CardInfo, reading each part inside Try, so a part that
 * throws is logged once and keeps its default. Draw, DrawPortraitBox and Name then read that
 * cached Info. Load has to run before the textures and font are used; the draw methods and
 * Available call it, and its body runs only once. The cost, sigil, portrait and plain-name caches
 * live for the process, and ClearCache empties only the per-card cache.
 */
using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using UnityEngine;

namespace KCMDeckBuilder;

/// Draws a card as the game shows one.
internal static class CardFace {
    /// <summary>
    /// Every layout coordinate below is in this 125x190 space; drawing scales it by s = r.width /
    /// W, so a 250-wide rect gives s = 2.
    /// </summary>
    internal const float W = 125f, H = 190f;    // card size in points
    private static readonly Color Ink = new Color(0.100f, 0.090f, 0.120f);
    internal static readonly Color Paper = new Color(1f, 0.86f, 0.72f);
    private static readonly Color Gold = new Color(1f, 0.78f, 0.22f);

    private static Texture2D bg, bgRare, bgTerrain;
    private static Font font;
    private static bool loaded;
    private static GUIStyle text;
    /// <summary>
    /// Built on first draw from the skin's label style; when no font was found it keeps the skin
    /// font but makes it bold.
    /// </summary>
    private static GUIStyle NewTextStyle() {
        var s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft,
            padding = new RectOffset(), margin = new RectOffset(), wordWrap = false };
        if (font != null) s.font = font; else s.fontStyle = FontStyle.Bold;
        return s;
    }

    /// <summary>
    /// One card's face, resolved once by Get and reused on every frame it is drawn.
    /// </summary>
    private class Info {
        internal Texture2D bg;          // card_empty, or rare/terrain per its appearances
        internal Color tint;            // Paper, or Gold per its appearance
        internal Texture2D portrait;
        internal Rect portraitUv;       // the sprite's region, used when portraitScaled
        internal bool portraitScaled;   // larger than 128px: drawn through portraitUv into the slot
        internal List<Texture> decals;
        internal Texture cost;          // blood/bone indicator
        internal List<Texture> sigils;
        internal Texture statIcon;
        internal string name, attack, health;
        /// <summary>
        /// nameSize starts at -1 so the first Draw always measures the name.
        /// </summary>
        internal int nameFit, nameSize = -1;    // font size the name fits at, and the size it was fit from
    }

    private static readonly Dictionary<CardInfo, Info> cache = new Dictionary<CardInfo, Info>();
    private static readonly Dictionary<string, Texture> costCache = new Dictionary<string, Texture>();
    private static readonly Dictionary<Ability, Texture> sigilCache = new Dictionary<Ability, Texture>();
    /// <summary>
    /// Keys look like the card name, a colon and the part, for example "Stoat:portrait".
    /// </summary>
    private static readonly HashSet<string> reported = new HashSet<string>();  // "card:what" already logged
    private static readonly Dictionary<string, Texture2D> portraitCache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Keyed by the font size, a bar and the name, because the fitted size depends on both.
    /// </summary>
    private static readonly Dictionary<string, int> plainNameFit = new Dictionary<string, int>();

    /// Drop cached card faces: card definitions are rebuilt when the card database refreshes.
    internal static void ClearCache() => cache.Clear();

    /// <summary>
    /// Logs the first failure for each card and part, so a part that throws on every frame produces
    /// a single warning.
    /// </summary>
    internal static void Report(CardInfo c, string what, System.Exception e) {
        string key = (c != null ? c.name : "?") + ":" + what;
        if (!reported.Add(key)) return;
        Plugin.Log.LogWarning($"Card '{(c != null ? c.name : "?")}': could not read {what} ({e.GetType().Name}: {e.Message})");
    }

    private static void Try(CardInfo c, string what, System.Action a) {
        try { a(); } catch (System.Exception e) { Report(c, what, e); }
    }

    internal static string Name(CardInfo c) => Get(c).name;

    /// <summary>
    /// The defaults are empty lists, the Paper tint and the plain background; each Try overwrites a
    /// field only on success, so a failed read leaves its default in place.
    /// </summary>
    private static Info Get(CardInfo c) {
        if (cache.TryGetValue(c, out Info info)) return info;
        info = new Info { decals = new List<Texture>(), sigils = new List<Texture>(), tint = Paper, bg = bg };
        Try(c, "background", () => info.bg = Background(c, out info.tint));
        Try(c, "portrait", () => {
            var p = c.portraitTex;
            if (p != null && p.texture != null) {
                info.portrait = p.texture;
                // A 114x94 portrait draws at its own size; a 256x208 portrait is scaled into the
                // slot through its uv region.
                info.portraitScaled = p.texture.width > 128 || p.texture.height > 128;
                info.portraitUv = Art.Uv(p);
            } else info.portrait = FallbackPortrait(c);
        });
        Try(c, "decals", () => info.decals = Decals(c).ToList());
        Try(c, "cost", () => info.cost = Cost(c));
        // Distinct shows a repeated ability only once, and abilities without an icon are dropped.
        Try(c, "sigils", () => info.sigils = c.Abilities == null ? new List<Texture>() :
            c.Abilities.Distinct().Select(Sigil).Where(t => t != null).ToList());
        Try(c, "stat icon", () => {
            StatIconInfo si = c.SpecialStatIcon != SpecialStatIcon.None
                ? StatIconInfo.GetIconInfo(c.SpecialStatIcon) : null;
            // The icon is kept only when it applies to attack, because Draw shows it in place of
            // the attack number.
            if (si != null && si.iconGraphic != null && StatIconInfo.IconAppliesToAttack(c.SpecialStatIcon))
                info.statIcon = si.iconGraphic;
        });
        info.name = CardRules.DisplayName(c).ToUpperInvariant();
        info.attack = "?";
        info.health = "?";
        Try(c, "stats", () => {
            info.attack = c.Attack.ToString();
            info.health = c.Health.ToString();
        });
        cache[c] = info;
        return info;
    }

    /// <summary>
    /// loaded is set before any loading, so a texture or font that is missing stays null and is
    /// never looked up again.
    /// </summary>
    private static void Load() {
        if (loaded) return;
        loaded = true;
        bg = Resources.Load<Texture2D>("art/cards/card_empty");
        bgRare = Resources.Load<Texture2D>("art/cards/card_empty_rare");
        bgTerrain = Resources.Load<Texture2D>("art/cards/card_terrain_empty");
        font = FindFont();
        Plugin.Log.LogDebug($"Card face: background={bg != null}, font={(font != null ? font.name : "fallback")}");
    }

    private static Font FindFont() {
        // HEAVYWEIGHT from resources, else any loaded font of that name, else the TMP asset's source font
        Font f = Resources.Load<Font>("fonts/3d scene fonts/heavyweight");
        if (f != null) return f;
        f = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(x => x.name == "HEAVYWEIGHT");
        if (f != null) return f;
        try {
            var asset = Resources.Load<TMPro.TMP_FontAsset>("fonts/3d scene fonts/heavyweight");
            if (asset != null && asset.sourceFontFile != null) return asset.sourceFontFile;
        } catch { }
        return null;
    }

    private static bool Has(CardInfo c, CardAppearanceBehaviour.Appearance a) =>
        c.appearanceBehaviour.Contains(a);

    /// <summary>
    /// The tint is chosen independently of the background. A terrain layout wins over rare, and
    /// when a variant texture is missing the plain background is used.
    /// </summary>
    private static Texture2D Background(CardInfo c, out Color tint) {
        tint = Has(c, CardAppearanceBehaviour.Appearance.GoldPelt) ? Gold : Paper;
        if (Has(c, CardAppearanceBehaviour.Appearance.TerrainLayout) && bgTerrain != null) return bgTerrain;
        if ((Has(c, CardAppearanceBehaviour.Appearance.RareCardBackground) || CardRules.IsRare(c)) && bgRare != null)
            return bgRare;
        return bg;
    }

    /// <summary>
    /// Also triggers Load; true only when the plain background texture was found.
    /// </summary>
    internal static bool Available { get { Load(); return bg != null; } }

    /// <summary>
    /// Blood takes priority over bones: BloodCost 2 gives "cost_2blood". With both costs at zero no
    /// indicator is drawn. A failed load stores null, so it is not retried.
    /// </summary>
    private static Texture Cost(CardInfo c) {
        string name = c.BloodCost > 0 ? $"cost_{c.BloodCost}blood"
                    : c.BonesCost > 0 ? $"cost_{c.BonesCost}bone" : null;
        if (name == null) return null;
        if (!costCache.TryGetValue(name, out Texture t)) costCache[name] = t = Resources.Load<Texture>("art/cards/costs/" + name);
        return t;
    }

    /// <summary>
    /// Looks the portrait up by the lowercased card name; a missing texture is cached as null as
    /// well.
    /// </summary>
    internal static Texture2D FallbackPortrait(CardInfo c) {
        if (!portraitCache.TryGetValue(c.name, out Texture2D t))
            portraitCache[c.name] = t = Resources.Load<Texture2D>("art/cards/portraits/portrait_" + c.name.ToLowerInvariant());
        return t;
    }

    /// <summary>
    /// If reading Decals throws, the list starts empty. A card with AlternatingMainDecal also gets
    /// the snelk main decal.
    /// </summary>
    private static IEnumerable<Texture> Decals(CardInfo c) {
        List<Texture> dl;
        try { dl = c.Decals.Where(t => t != null).ToList(); } catch { dl = new List<Texture>(); }
        if (c.appearanceBehaviour.Contains(CardAppearanceBehaviour.Appearance.AlternatingMainDecal)) {
            var snelk = Resources.Load<Texture>("art/cards/decals/decal_snelk_main");
            if (snelk != null) dl.Add(snelk);
        }
        return dl;
    }

    /// <summary>
    /// Icons that fail to load are cached as null; Get filters them out.
    /// </summary>
    internal static Texture Sigil(Ability a) {
        if (!sigilCache.TryGetValue(a, out Texture t)) {
            try { t = AbilitiesUtil.LoadAbilityIcon(a.ToString(), false, false); } catch { t = null; }
            sigilCache[a] = t;
        }
        return t;
    }

    /// The card's portrait box drawn over its own background and decals.
    internal static void DrawPortraitBox(Rect r, CardInfo c) {
        Load();
        Info info = Get(c);
        // This is the portrait area as a fraction of the background: 0.04*125 = 5 and 0.912*125 =
        // 114 across, and 0.3368*190 = 64 and 0.4947*190 = 94 up from the bottom. That matches the
        // 114x94 slot at (5, 32) that Draw uses.
        var uv = new Rect(0.04f, 0.33684212f, 0.912f, 0.49473685f);
        if (info.bg != null) {
            Color prev = GUI.color;
            GUI.color = info.tint;
            GUI.DrawTextureWithTexCoords(r, info.bg, uv);
            GUI.color = prev;
        }
        if (info.portrait != null) {
            if (info.portraitScaled)
                GUI.DrawTextureWithTexCoords(r, info.portrait, info.portraitUv);
            else
                GUI.DrawTexture(r, info.portrait);
        }
        // Decals are cropped with the same uv so they line up with the cropped background.
        foreach (Texture d in info.decals) GUI.DrawTextureWithTexCoords(r, d, uv);
    }

    /// A plain parchment card: name and icon only — for cards without full art.
    /// `icon` shows centered under the name, cropped by `iconUv` and sized to `iconAspect` like Art.Draw.
    internal static void DrawPlain(Rect r, string name, Texture icon, Rect iconUv, float iconAspect, bool gold = false) {
        Load();
        float s = r.width / W;
        Rect P(float x, float y, float w, float h) => new Rect(r.x + x * s, r.y + y * s, w * s, h * s);
        Color prev = GUI.color;
        GUI.color = gold ? Gold : Paper;
        // With no background texture, a white texture takes the parchment or gold tint instead.
        if (bg != null) GUI.DrawTexture(r, bg); else GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = prev;
        if (icon != null) {
            Rect ip = P(12f, 38f, 100f, 82f);
            float w = ip.width, h = ip.height;
            // Fits the icon the way Art.Fit does: with a 100x82 box and aspect 2, 100/82 is about
            // 1.22, which is less than 2, so the height becomes 100/2 = 50.
            if (w / h > iconAspect) w = h * iconAspect; else h = w / iconAspect;
            GUI.DrawTextureWithTexCoords(new Rect(ip.center.x - w / 2, ip.center.y - h / 2, w, h), icon, iconUv);
        }
        if (text == null) text = NewTextStyle();
        text.normal.textColor = Ink;
        text.alignment = TextAnchor.MiddleCenter;
        int maxSize = Mathf.Max(1, Mathf.RoundToInt(22f * s));
        string key = maxSize + "|" + name;
        // Example: at maxSize 22, a name measuring 138 against a limit of 115 fits at
        // floor(22*115/138) = 18.
        if (!plainNameFit.TryGetValue(key, out int fit)) {
            text.fontSize = maxSize;
            float max = 115f * s;
            float w = text.CalcSize(new GUIContent(name)).x;
            plainNameFit[key] = fit = w <= max ? maxSize
                : Mathf.Max(1, Mathf.FloorToInt(maxSize * max / w));
        }
        text.fontSize = fit;
        GUI.Label(P(5f, 4f, 115f, 28f), name, text);
    }

    /// Draws c as the game shows it — name, portrait, decals, blood/bone cost, sigils and stats.
    internal static void Draw(Rect r, CardInfo c) {
        Load();
        float s = r.width / W;
        Rect P(float x, float y, float w, float h) => new Rect(r.x + x * s, r.y + y * s, w * s, h * s);
        Info info = Get(c);

        Color prev = GUI.color;
        GUI.color = info.tint;
        GUI.DrawTexture(r, info.bg);
        GUI.color = prev;
        if (info.portrait != null) {
            // the portrait slot is 114x94; large portraits scale to it, small ones draw at their own size
            if (info.portraitScaled)
                GUI.DrawTextureWithTexCoords(P(5, 32, 114, 94), info.portrait, info.portraitUv);
            else
                GUI.DrawTexture(P(5, 32, info.portrait.width, info.portrait.height), info.portrait);
        }
        foreach (Texture d in info.decals) GUI.DrawTexture(r, d);
        // Cost indicator in the top-right corner.
        if (info.cost != null) GUI.DrawTexture(P(59, 14, 64, 64), info.cost);
        List<Texture> sg = info.sigils;
        // A single sigil is drawn large and centered. With two or more, the first two sit side by
        // side and any others are not drawn.
        if (sg.Count == 1) GUI.DrawTexture(P(38, 133, 49, 49), sg[0]);
        else if (sg.Count >= 2) {
            GUI.DrawTexture(P(28, 140, 34, 34), sg[0]);
            GUI.DrawTexture(P(63, 140, 34, 34), sg[1]);
        }

        if (text == null) text = NewTextStyle();
        text.normal.textColor = Ink;
        // the name shrinks to fit its box; it is measured again only when the size changes
        int nameSize = Mathf.Max(1, Mathf.RoundToInt(22f * s));
        text.alignment = TextAnchor.MiddleCenter;
        // The name is measured only when the scale changes the base size; the result is stored in
        // the card's Info.
        if (info.nameSize != nameSize) {
            text.fontSize = nameSize;
            float maxWidth = 115f * s;
            float w = text.CalcSize(new GUIContent(info.name)).x;
            info.nameSize = nameSize;
            info.nameFit = w <= maxWidth ? nameSize : Mathf.Max(1, Mathf.FloorToInt(nameSize * maxWidth / w));
        }
        text.fontSize = info.nameFit;
        GUI.Label(P(5, 4, 115, 28), info.name, text);
        // Stats use a font of 40*s: attack at the bottom left and health centered in the
        // bottom-right box.
        text.fontSize = Mathf.Max(1, Mathf.RoundToInt(40f * s));
        text.alignment = TextAnchor.MiddleLeft;
        // A special stat icon replaces the attack number.
        if (info.statIcon != null) GUI.DrawTexture(P(4, 138, 40, 40), info.statIcon);
        else GUI.Label(P(10, 136, 40, 50), info.attack, text);
        text.alignment = TextAnchor.MiddleCenter;
        GUI.Label(P(92, 146, 30, 46), info.health, text);
    }
}

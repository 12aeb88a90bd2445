/*
 * Draws a full-screen immediate-mode panel over the ascension deck edit screen. On it the player
 * builds a starting deck from a filtered card pool, picks up to three start items and a totem (a
 * tribe head plus a sigil base), keeps named saved decks and share codes, and changes deck rules.
 * Update closes the panel and drives the cursor, and OnGUI runs DrawUI for every GUI event. DrawUI
 * sets a scale matrix, then draws either the panel or a small open button. Open must run first: it
 * builds the pool, item and sigil choices and loads the stored deck. Every edit goes through
 * DeckChanged or ExtrasChanged, which rebuild the strings the Repaint pass only reads. Hover works
 * by letting controls claim hoverKey during Repaint; the pass ends by comparing it with
 * lastHoverKey.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DiskCardGame;
using HarmonyLib;
using UnityEngine;

namespace KCMDeckBuilder
{
    // The whole UI: an IMGUI panel laid over the ascension deck screen.
    // Everything is scaled to screen height, so 4K shows as much as
    // 1080p does.
    internal class DeckBuilderUI : MonoBehaviour
    {
        /// <summary>
        /// Instance is set in Awake. Menu is only read here: OnDeckScreen checks its current
        /// screen, and FindPixelFont searches its children for the font.
        /// </summary>
        internal static DeckBuilderUI Instance;
        internal static AscensionMenuScreens Menu;

        /// <summary>
        /// True between Open and Close. While false, OnGUI draws at most the fallback button, and
        /// Update only resets a leftover pointer.
        /// </summary>
        private bool open;
        private Page page = Page.Cards;
        /// <summary>
        /// Told on each Update and Draw whether any control is hovered. Take(true) and Take(false)
        /// bracket the open panel.
        /// </summary>
        private readonly GameCursor cursor = new GameCursor();
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Counts calls to Fail so only the first three exceptions reach the log; the panel is
        /// still closed on every one.
        /// </summary>
        private int errorsLogged;

        // Pool: the cards you can pick.
        private List<CardInfo> pool = new List<CardInfo>();
        /// <summary>
        /// Starter card names from CardRules, passed both to BuildPool and to every Matches call in
        /// the grid filter.
        /// </summary>
        private HashSet<string> starterNames = new HashSet<string>();
        /// <summary>
        /// Filter tabs for the current pool. RebuildPool resets filter to "ALL" when the old filter
        /// is no longer among them.
        /// </summary>
        private string[] filters = DeckLogic.BaseFilters;
        private string filter = "ALL";
        private string search = "";
        private int sort;
        // The grid's filtered list, rebuilt only when these inputs change.
        private List<CardInfo> visibleCache;
        /// <summary>
        /// Inputs that visibleCache was last built from. DrawGrid compares them with the live
        /// filter, search, pack and sort.
        /// </summary>
        private string visibleFilter, visibleSearch;
        /// <summary>
        /// Start at -1 so they can never match a real index, and the first DrawGrid call builds the
        /// list even if visibleCache is set.
        /// </summary>
        private int visiblePack = -1, visibleSort = -1;
        /// <summary>
        /// Per-card data that Matches keeps between calls, and built card tips. RebuildPool clears
        /// both because a new pool brings new CardInfo objects.
        /// </summary>
        private readonly Dictionary<CardInfo, string> searchCache = new Dictionary<CardInfo, string>();
        private readonly Dictionary<CardInfo, CardTip> tipCache = new Dictionary<CardInfo, CardTip>();

        // Which mods the cards come from.
        private int pack;
        /// <summary>
        /// Card name to pack name, from DeckLogic.PackNames. GetTip looks up its "FROM" line here,
        /// and InPack uses it to filter the grid.
        /// </summary>
        private Dictionary<string, string> packNames = new Dictionary<string, string>();
        /// <summary>
        /// packs and packLabels are parallel arrays indexed by pack, so the label at pack always
        /// describes the pack being filtered.
        /// </summary>
        private string[] packs = { "ALL" };
        private string[] packLabels = { "PACK: ALL" };

        // Deck being edited, and the saved decks list.
        private List<CardInfo> deck = new List<CardInfo>();
        /// <summary>
        /// Card name to an "xN" copy count badge, rebuilt by DeckChanged and drawn on grid tiles
        /// whose name appears in the deck.
        /// </summary>
        private readonly Dictionary<string, string> copyBadges = new Dictionary<string, string>();
        private Vector2 poolScroll, deckScroll, savedScroll, itemScroll, tribeScroll;
        /// <summary>
        /// The card under the mouse this pass, with its rect in virtual-canvas coordinates outside
        /// any scroll view, so DrawCardTip can place the tip next to it from anywhere.
        /// </summary>
        private CardInfo hovered;
        private Rect hoveredRect;
        /// <summary>
        /// Flash sets message and a deadline 2.5 seconds ahead. The deck panel shows it instead of
        /// the validation line until then.
        /// </summary>
        private string message = "";
        private float messageUntil;
        /// <summary>
        /// deckError is null when DeckLogic.Validate accepts the deck. START WITH THIS DECK and the
        /// status line both test for null.
        /// </summary>
        private string deckError, deckTotals, deckCountText;
        private bool deckFull;
        private string deckName = "";
        /// <summary>
        /// Name of the saved deck armed for deletion and the time the arming lapses. A second click
        /// within three seconds deletes it.
        /// </summary>
        private string deleting;
        private float deletingUntil;
        /// <summary>
        /// Saved decks as name and deck text pairs, in list order. The whole list is written back
        /// on every save or delete.
        /// </summary>
        private List<KeyValuePair<string, string>> savedDecks = new List<KeyValuePair<string, string>>();

        // What the run starts with. Items are one pick each (max three);
        // the totem is a tribe head with one sigil on the base.
        private List<string> startItems = new List<string>();
        /// <summary>
        /// Items the player may pick, from RunStart.Items. Item names in startItems are kept only
        /// if one of these has the same name.
        /// </summary>
        private List<ConsumableItemData> itemChoices = new List<ConsumableItemData>();
        /// <summary>
        /// Tribe.None means no head is picked. A null totemSigil means no base. TotemValue needs
        /// both to be set.
        /// </summary>
        private Tribe totemTribe = Tribe.None;
        private AbilityInfo totemSigil;
        private List<AbilityInfo> sigilChoices = new List<AbilityInfo>();
        /// <summary>
        /// Filtered copy of sigilChoices for the sigil search. It is null when it must be rebuilt,
        /// and it is the same list as sigilChoices when the query is blank.
        /// </summary>
        private List<AbilityInfo> visibleSigils;
        private string sigilSearch = "";
        private string visibleSigilSearch;
        private Vector2 sigilScroll;
        /// <summary>
        /// Summary strings built by ExtrasChanged. Each is null when there is nothing to say, and
        /// the deck panel draws only the non-null ones.
        /// </summary>
        private string extrasText, itemsLine, totemLine;

        // Tip for a hovered item, tribe or sigil.
        private CardTip hoverTip;

        // Hovering an item or sigil shows its name and effect text.
        private readonly Dictionary<object, CardTip> extraTipCache = new Dictionary<object, CardTip>();
        /// <summary>
        /// Text-only tip for the third item slot. Its single entry has a null texture, so
        /// DrawCardTip gives the text the full width with no icon square.
        /// </summary>
        private static readonly CardTip lastSlotTip = new CardTip
        {
            header = "LAST SLOT",
            pack = "",
            sigils = new List<KeyValuePair<Texture, string>>
            {
                new KeyValuePair<Texture, string>(null,
                    "If you take the Less Consumables challenge, you start with one item less: "
                    + "the one in this slot stays behind. Challenges are picked after this screen.")
            }
        };
        /// <summary>
        /// Item name to an "xN" badge. Items may be picked more than once, so a tile can show x2 or
        /// x3.
        /// </summary>
        private readonly Dictionary<string, string> itemBadges = new Dictionary<string, string>();

        // Placement state, set while OnGUI runs: `u` is the layout unit in
        // GUI units (full scale = 1), `vw`/`vh` the virtual canvas size in
        // GUI units.
        private float vw, vh, u;

        // hoverKey is rebuilt every Repaint from the controls still drawn
        // (0 = nothing hovered); lastHoverKey has been acted on already.
        private int hoverKey, lastHoverKey;
        /// <summary>
        /// Time the hover key last changed. BlinkOn measures elapsed time from here, so every newly
        /// hovered control starts its blink in the lit phase.
        /// </summary>
        private float hoverSince;
        /// <summary>
        /// Integer GUI scale from DrawUI, always at least 1. It divides screen points back into
        /// virtual-canvas units.
        /// </summary>
        private float guiScale = 1f;
        // Blink period in seconds, taken from the menu's
        // AscensionMenuBlinkEffect when one is found.
        private float blinkFrequency = 0.2f;

        // Styles shared with the vanilla Ascension screens: the marksman
        // crisp font and the red on near-black palette, so the panel
        // reads as part of the game.
        private GUISkin skin;
        /// <summary>
        /// Null when no font was found. Then the copied skin keeps its default font and TextScale
        /// always returns 1.
        /// </summary>
        private Font pixelFont;
        private GUIStyle text;
        private GUIStyle frame, frameHover, frameFilled, frameFilledHover;
        private Texture2D texBg, texRed, texRedBright, texDash, texScan;
        private Texture texBack, texContinue;
        // Font metrics, rebuilt once per GUI scale instead of once per
        // layout pass.
        private readonly Dictionary<int, Dictionary<string, float>> measureCache = new Dictionary<int, Dictionary<string, float>>();
        /// <summary>
        /// Wrapped heights keyed by "size|width|text", in layout units. It is emptied when u
        /// differs from heightU.
        /// </summary>
        private readonly Dictionary<string, float> heightCache = new Dictionary<string, float>();
        private float measureU = -1f, heightU = -1f;
        // Saved deck contents and label strings, built once instead of
        // once per frame.
        private readonly Dictionary<string, List<CardInfo>> savedCardsCache = new Dictionary<string, List<CardInfo>>();
        private readonly Dictionary<string, string> savedExtrasCache = new Dictionary<string, string>();
        /// <summary>
        /// Uppercased saved deck names. It grows by one entry for each distinct name shown.
        /// </summary>
        private readonly Dictionary<string, string> upperCache = new Dictionary<string, string>();

        /// <summary>
        /// Built in the same order as DeckLogic.Sorts, so the single index sort picks both the
        /// label shown and the sort applied.
        /// </summary>
        private static readonly string[] SortLabels =
            DeckLogic.Sorts.Select(s => "SORT: " + s).ToArray();

        /// <summary>
        /// Palette for every frame, label and badge. Bg is also the text color on filled red
        /// buttons and badges.
        /// </summary>
        private static readonly Color Red = new Color(0.8f, 0.16f, 0.19f);
        private static readonly Color RedDim = new Color(0.42f, 0.08f, 0.1f);
        private static readonly Color RedBright = new Color(1f, 0.32f, 0.34f);
        private static readonly Color Bg = new Color(0.075f, 0.06f, 0.07f, 1f);

        private enum Page { Cards, Items, Totem, Decks, Settings }

        /// <summary>
        /// Tip contents. The pack line is omitted when empty. Each sigils entry pairs an icon with
        /// its text; a null icon gives a plain paragraph at 320 units wide.
        /// </summary>
        private class CardTip
        {
            internal string header;
            internal string pack;
            internal List<KeyValuePair<Texture, string>> sigils;
        }

        // Mouse position outside any scroll view, and the scroll view being
        // drawn: hover only counts where the view actually shows it.
        private Vector2 outerMouse;
        /// <summary>
        /// The visible rect of the scroll view being drawn, in virtual-canvas units, or null
        /// outside one. Inside a scroll view Event.current.mousePosition is in content coordinates,
        /// so Over also checks outerMouse against this rect. That keeps rows scrolled out of sight
        /// from taking hover.
        /// </summary>
        private Rect? clipView;

        // The panel only shows while the game is on the ascension deck
        // screen.
        private bool OnDeckScreen
        {
            // Both conditions matter: Menu may be missing or disabled, and it may be on another
            // ascension screen.
            get { return Menu != null && Menu.isActiveAndEnabled && Menu.CurrentScreen == AscensionMenuScreens.Screen.DeckEditScreen; }
        }

        /// <summary>
        /// Registers the singleton. useGUILayout = false makes Unity skip the Layout event for
        /// OnGUI, so every control here uses absolute rects and GUILayout can't be used.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            useGUILayout = false;
        }

        /// <summary>
        /// Exceptions go to Fail, like those in OnGUI, so the game keeps running.
        /// </summary>
        private void Update()
        {
            try
            {
                if (open)
                {
                    // The cursor needs to know whether the last Repaint had a hovered control.
                    cursor.Update(lastHoverKey != 0);
                    // Back out like the other ascension screens, or if
                    // the player left this one by other means.
                    if (!OnDeckScreen || Input.GetKeyDown(KeyCode.Escape)) Close(false);
                }
                else if (cursor.PointerForced && !OnDeckScreen)
                {
                    // Closed without the cursor ever coming back.
                    cursor.SetPointer(false);
                    // Clearing the key also keeps the next hover on the fallback button from being
                    // treated as unchanged.
                    lastHoverKey = 0;
                }
            }
            catch (Exception e) { Fail(e); }
        }

        // Anything unexpected in a frame closes the window and logs the
        // first few exceptions instead of taking the game down.
        private void OnGUI()
        {
            // While closed, the fallback button is drawn only when OpenButtonPatch.Added is false.
            if (!open && OpenButtonPatch.Added) return;
            if (!OnDeckScreen) return;
            // ExitGUIException is how Unity aborts a GUI pass on purpose, so it is passed on
            // instead of closing the panel.
            try
            {
                DrawUI();
            }
            catch (ExitGUIException) { throw; }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// The scaled matrix is reset so a failure in mid-draw doesn't leave the scale for later
        /// GUI code. If Close itself throws, open is forced false, so the panel doesn't fail again
        /// on every event.
        /// </summary>
        private void Fail(Exception e)
        {
            if (errorsLogged++ < 3) Plugin.Log.LogError("Deck builder error, closing it: " + e);
            GUI.matrix = Matrix4x4.identity;
            try { if (open) Close(false); } catch { open = false; }
        }

        /// <summary>
        /// Recomputed on every GUI event, so a window resize takes effect on the next event.
        /// </summary>
        private void DrawUI()
        {
            InitStyles();
            GUI.skin = skin;
            // The scale is the whole number of 700-pixel steps in the screen height. At 1080 rows
            // it is 1, so vw = 1920, vh = 1080 and u = 1.5. At 2160 rows it is 3, so vh = 720 and
            // u = 1. Below 700 rows it stays 1 and u drops below 1.
            guiScale = Mathf.Max(1f, Mathf.Floor(Screen.height / 700f));
            vw = Screen.width / guiScale;
            vh = Screen.height / guiScale;
            u = vh / 720f;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(guiScale, guiScale, 1));
            // Taken before any scroll view begins, so it stays in virtual-canvas coordinates for
            // Over.
            outerMouse = Event.current.mousePosition;
            clipView = null;
            var repaint = Event.current.type == EventType.Repaint;
            // Only Repaint clears the key, because Hover only sets it during Repaint. Mouse and
            // key events in between leave the last frame's value in place.
            if (repaint) hoverKey = 0;

            if (open) DrawPanel();
            else DrawFallbackButton();

            // Hover changes are settled once per frame, at the end of Repaint, after every control
            // has had its chance to claim the key.
            if (!repaint) return;
            if (hoverKey != lastHoverKey)
            {
                // Moving onto a new control plays the click. Moving onto empty space only resets
                // the timer.
                if (hoverKey != 0) CommandLineTextDisplayer.PlayCommandLineClickSound();
                lastHoverKey = hoverKey;
                hoverSince = Time.unscaledTime;
                // With the panel closed the GUI cursor isn't drawn, so the pointer is switched for
                // the fallback button instead.
                if (!open) cursor.SetPointer(hoverKey != 0);
            }
            // Drawn last so the cursor lies over the panel and the tip.
            if (open) cursor.Draw(lastHoverKey != 0);
        }

        // If the other mod that draws on this screen isn't around, show a
        // slim button instead of the full panel, right under the bar.
        private void DrawFallbackButton()
        {
            // Marks the button when the starter deck saved in the ascension data is this custom
            // deck's id.
            bool sel = AscensionSaveData.Data.currentStarterDeck == "brivalix.inscryption.kcmdeckbuilder_Custom";
            // Positions are in layout units, which R multiplies by u. vw / u / 2 - 150 centers a
            // 300-unit button; at vw = 1920 and u = 1.5 it starts at 490.
            if (FrameButton(R(vw / u / 2f - 150f, 32f + 84f, 300f, 34f),
                            sel ? "CUSTOM DECK [SELECTED]" : "BUILD CUSTOM DECK", false, 16))
                Open();
        }

        // ---------------------------------------------------------------
        // Open / close.
        // ---------------------------------------------------------------

        internal void Open()
        {
            // Times the whole open, and separately the pool rebuild, for the debug line below.
            var sw = Stopwatch.StartNew();
            // Reloads the config first, so values changed on disk since the last open are used.
            Plugin.Instance.Config.Reload();
            // Must come before the lines that follow. Resolve needs the pool, and SetExtras checks
            // names against the itemChoices and sigilChoices that RebuildPool fills through
            // RebuildExtras.
            RebuildPool();
            var listDone = sw.Elapsed.TotalMilliseconds;
            var saved = DeckCode.ParseList(Plugin.Deck.Value);
            // Cards that don't resolve against the pool come back as null and are left out.
            SetDeck(DeckLogic.Resolve(saved, pool).Where(c => c != null).ToList());
            var items = DeckCode.ParseList(Plugin.Items.Value);
            SetExtras(items, Plugin.Totem.Value);
            savedDecks = DeckStorage.LoadSavedDecks();
            DeckStorage.WriteCardList(pool, packNames);
            // Every open starts on the card grid.
            page = Page.Cards;
            open = true;
            Plugin.Log.LogDebug(string.Format("Deck builder opened in {0:0.0} ms ({1} cards; rules and lists {2:0.0} ms).",
                sw.Elapsed.TotalMilliseconds, pool.Count, listDone));
            CommandLineTextDisplayer.PlayCommandLineClickSound();
            // Clearing both keys makes the first Repaint count whatever is under the mouse as a
            // new hover.
            cursor.Take(true);
            lastHoverKey = hoverKey = 0;
        }

        /// <summary>
        /// Only save = true writes anything. Back, Escape, Cancel, leaving the screen and errors
        /// all close without saving.
        /// </summary>
        private void Close(bool save)
        {
            if (save)
            {
                // Saves the deck, items and totem together. A null TotemValue stands for no totem.
                DeckLogic.SaveDeck(deck, startItems, TotemValue);
                Plugin.Log.LogInfo("Deck saved: " + Plugin.Deck.Value
                                   + (extrasText != null ? " (" + extrasText + ")" : ""));
            }
            // Tip state is cleared so nothing is left to draw when the panel next opens.
            open = false;
            hovered = null;
            hoverTip = null;
            cursor.Take(false);
            lastHoverKey = hoverKey = 0;
        }

        /// <summary>
        /// Every cache built from the old pool is dropped before the new pool is made.
        /// </summary>
        private void RebuildPool()
        {
            starterNames = CardRules.StarterCardNames();
            CardFace.ClearCache();
            visibleCache = null;
            tipCache.Clear();
            savedCardsCache.Clear();
            searchCache.Clear();
            pool = DeckLogic.BuildPool(starterNames);
            filters = DeckLogic.Filters(pool);
            if (Array.IndexOf(filters, filter) < 0) filter = "ALL";
            // The selected pack is kept by name, since its index may move in the new array.
            var keepPack = packs[pack];
            packNames = DeckLogic.PackNames(pool);
            packs = DeckLogic.Packs(packNames);
            packLabels = packs.Select(p => "PACK: " + p).ToArray();
            // A pack that no longer exists gives IndexOf -1, which Max turns into 0, the first
            // entry.
            pack = Mathf.Max(0, Array.IndexOf(packs, keepPack));
            // Runs last because RebuildExtras reads the new pool for sigil choices.
            RebuildExtras();
        }

        /// <summary>
        /// Every replacement of the deck goes through here so the derived strings can't fall out of
        /// step.
        /// </summary>
        private void SetDeck(List<CardInfo> cards)
        {
            deck = cards;
            DeckChanged();
        }

        // Copy counts, header count, validation and stats, recomputed once
        // per change: the deck panel reads them every Repaint.
        private void DeckChanged()
        {
            // For a deck holding two cards named "Stoat" the badge is "x2". Cards not in the deck
            // get no badge.
            copyBadges.Clear();
            foreach (var g in deck.GroupBy(c => c.name)) copyBadges[g.Key] = "x" + g.Count();
            deckError = DeckLogic.Validate(deck)?.ToUpperInvariant();
            deckTotals = DeckLogic.Totals(deck);
            int max = Plugin.MaxCards.Value;
            // With MaxCards at 20 and 20 cards it reads "20/20" and deckFull lights the count.
            // With 0 there is no cap, so just the count is shown.
            deckCountText = max > 0 ? deck.Count + "/" + max : deck.Count.ToString();
            deckFull = max > 0 && deck.Count >= max;
        }

        private void Flash(string msg)
        {
            // Stored in upper case to match the rest of the panel's text.
            message = msg.ToUpperInvariant();
            messageUntil = Time.unscaledTime + 2.5f;
        }

        // ---------------------------------------------------------------
        // Panel.
        // ---------------------------------------------------------------

        private void DrawPanel()
        {
            // lw is the canvas width in layout units. At vw = 1920 and u = 1.5, lw is 1280.
            float lw = vw / u, y = 12f; // everything below: GUI units, full-scale = u
            GUI.DrawTexture(new Rect(0, 0, vw, vh), texBg);
            // y moves to 22 here, so every header control below sits at 22 plus its offset.
            Dash(R(0, y, lw, 2)); y += 10f;

            // Back button and the title, in the ascension menu's own style.
            if (IconButton(R(30f, y + 2f, 36f, 36f), texBack)) Close(false);
            Label(R(0, y, lw, 40f), "BUILD YOUR DECK", 30, Red, TextAnchor.MiddleCenter);

            // SETTINGS, TOTEM and ITEMS tabs at the right, each turning
            // into CARDS while its page is open.
            const float tabW = 130f;
            const float tabH = 32f;
            const float tabGap = 12f;
            // Three tabs from the right edge inward, each toggling between its page and the cards.
            // At lw = 1280, SETTINGS starts at 1106, TOTEM at 964 and ITEMS at 822.
            if (FrameButton(R(lw - 24f - 150f, y + 5f, 150f, tabH),
                            page == Page.Settings ? "CARDS" : "SETTINGS", false, 15)) page = page == Page.Settings ? Page.Cards : Page.Settings;
            if (FrameButton(R(lw - 24f - 150f - tabGap - tabW, y + 5f, tabW, tabH),
                            page == Page.Totem ? "CARDS" : "TOTEM", false, 15)) page = page == Page.Totem ? Page.Cards : Page.Totem;
            if (FrameButton(R(lw - 24f - 150f - tabGap - tabW - tabGap - tabW, y + 5f, tabW, tabH),
                            page == Page.Items ? "CARDS" : "ITEMS", false, 15)) page = page == Page.Items ? Page.Cards : Page.Items;
            Dash(R(0, y + 48f, lw, 2));

            // The body starts 84 layout units down. The left column gets what the 330-unit deck
            // panel and 72 units of margins leave, 878 units at lw = 1280.
            float bodyTop = y + 62f, rightW = 330f;
            float leftW = lw - rightW - 72f;

            const float pad = 24f;
            float ly = bodyTop;
            // Only the card page has filter tabs and a search row, so only it moves the view down
            // by 78 units.
            if (page == Page.Cards)
            {
                float tx = pad;
                foreach (var f in filters)
                {
                    // Tab width is the label's width converted back to layout units plus 24, and
                    // never under 60.
                    float tw = Mathf.Max(60f, Measure(f, 16) / u + 24f);
                    if (TabButton(R(tx, bodyTop, tw, 28f), f, f == filter)) filter = f;
                    tx += tw + 8f;
                }
                ly = bodyTop + 40f;
                DrawSearchRow(ly, leftW, pad);
                ly = bodyTop + 78f;
            }

            Rect view = R(pad, ly, leftW, 0);
            // The view reaches down to 92 layout units above the bottom, leaving room for the
            // footer.
            view.height = vh - view.y - 92f * u;

            // Cleared before the pages draw, so only a control drawn this pass can set a tip.
            // DrawCardTip runs after the deck panel so the tip lies over it.
            hovered = null;
            hoverTip = null;
            if (page == Page.Decks) DrawSavedDecks(view);
            else if (page == Page.Settings) DrawSettings(view);
            else if (page == Page.Items) DrawItems(view);
            else if (page == Page.Totem) DrawTotem(view);
            else DrawGrid(view);
            DrawFooter(leftW, pad);
            DrawDeckPanel(lw, rightW, pad, bodyTop);
            // The tip is drawn after both columns so nothing covers it.
            DrawCardTip();

            // Scanlines over the whole panel.
            GUI.DrawTextureWithTexCoords(new Rect(0, 0, vw, vh), texScan, new Rect(0, 0, 1f, vh / 3f));
        }

        // Search field, the sort and the pack filter.
        private void DrawSearchRow(float top, float leftW, float pad)
        {
            // The sort button is pinned 200 units wide at the right end of the left column, and
            // the pack button and search field share the room before it.
            float labelW = Measure("SEARCH", 15) / u + 10f;
            Label(R(pad, top, labelW, 28f), "SEARCH", 15, RedDim, TextAnchor.MiddleLeft);
            float sortRight = pad + leftW - 200f;
            if (FrameButton(R(sortRight, top, 200f, 28f), SortLabels[sort], false, 15))
                sort = (sort + 1) % SortLabels.Length;
            // Search gets the room between the label and the pack button,
            // so longer mod names never cover it.
            float searchLeft = pad + labelW + 6f;
            // searchRight holds the field's width, not a coordinate. It starts at 240 layout
            // units.
            float searchRight = 240f;
            if (packs.Length > 1)
            {
                // Pack button width is its label plus 24 units, capped at 300. The button is
                // anchored 12 units left of the sort button.
                float packW = Mathf.Min(Measure(packLabels[pack], 15) / u + 24f, 300f);
                // The Max keeps at least 100 units of search field plus a 12-unit gap, even when
                // the pack label is long.
                float packRight = Mathf.Max(searchLeft + 100f + 12f, sortRight - 12f - packW);
                // With only the "ALL" pack this block is skipped and the field stays 240 units
                // wide.
                searchRight = Mathf.Min(searchRight, packRight - 12f - searchLeft);
                if (FrameButton(R(packRight, top, sortRight - 12f - packRight, 28f),
                                packLabels[pack], false, 15))
                    pack = (pack + 1) % packs.Length;
            }
            Rect field = R(searchLeft, top, searchRight, 28f);
            GUI.Box(field, GUIContent.none, frame);
            Rect inner;
            // The text field draws through the same scaled text style as the labels, so the typed
            // text matches them. The caller restores the matrix afterward.
            Matrix4x4 bgm = BeginText(new Rect(field.x + 6f * u, field.y, field.width - 12f * u, field.height), 15, RedBright, TextAnchor.MiddleLeft, out inner);
            search = GUI.TextField(inner, search, text);
            GUI.matrix = bgm;
            // Placeholder drawn over the empty field, since GUI.TextField has no placeholder of
            // its own.
            if (search.Length == 0)
                Label(new Rect(field.x + 8f * u, field.y, field.width - 16f * u, field.height), "NAME OR SIGIL", 15, RedDim, TextAnchor.MiddleLeft);
        }

        // Help line under the panel, one per page.
        private void DrawFooter(float leftW, float pad)
        {
            // A full-width dashed rule 84 units above the bottom, just above the help line.
            Dash(new Rect(0, vh - 84f * u, vw, 2 * u));
            var foot = new Rect(pad * u, vh - 76f * u, (leftW + pad) * u, 70f * u);
            // text is a shared style. Wrapping is switched on only for the help line and off
            // again, because the other labels expect single lines.
            text.wordWrap = true;
            if (page == Page.Decks)
                Label(foot, "SAVE YOUR DECK UNDER A NAME, OR SHARE IT: COPY CODE PUTS IT IN YOUR CLIPBOARD, PASTE CODE LOADS ONE.", 14, RedDim, TextAnchor.UpperLeft);
            else if (page == Page.Settings)
                Label(foot, "CHANGES ARE SAVED RIGHT AWAY.", 14, RedDim, TextAnchor.UpperLeft);
            else if (page == Page.Items)
                Label(foot, "THE ITEMS YOUR RUN STARTS WITH. CLICK AN ITEM TO ADD IT, RIGHT-CLICK TO TAKE ONE OUT.", 14, RedDim, TextAnchor.UpperLeft);
            else if (page == Page.Totem)
                Label(foot, "A TOTEM READY FROM THE FIRST BATTLE. PICK A HEAD AND A BASE; CLICK AGAIN TO DROP ONE. HOVER A SIGIL TO READ IT.", 14, RedDim, TextAnchor.UpperLeft);
            else Label(foot, "CLICK A CARD TO ADD IT, RIGHT-CLICK TO TAKE ONE OUT. HOVER IT TO READ ITS SIGILS.  ESC OR X TO GO BACK.", 14, RedDim, TextAnchor.UpperLeft);
            text.wordWrap = false;
        }

        /// <summary>
        /// Built once per CardInfo and cached. The pack line joins the card's tribes and "FROM
        /// &lt;pack&gt;" with two spaces, and is empty if the card has neither.
        /// </summary>
        private CardTip GetTip(CardInfo c)
        {
            CardTip t;
            if (tipCache.TryGetValue(c, out t)) return t;
            var info = new List<string>();
            info.AddRange(DeckLogic.Tribes(c));
            string pk;
            if (packNames.TryGetValue(c.name, out pk)) info.Add("FROM " + pk);
            t = new CardTip { header = DeckLogic.Header(c), pack = string.Join("  ", info.ToArray()), sigils = DeckLogic.Sigils(c) };
            tipCache[c] = t;
            return t;
        }

        // The card tip: name, tribes and pack, then each sigil on a paper
        // square beside its text.
        private void DrawCardTip()
        {
            // hoverTip, from items, tribes, sigils or slots, wins over a hovered card.
            if (hovered == null && hoverTip == null) return;
            var t = hoverTip ?? GetTip(hovered);
            // Tip heights are summed in layout units first. 20 covers the 10-unit padding above
            // and below.
            const float tipW = 286f; // wrap width, clear of the 34px icon
            float headerH = Mathf.Max(18f, WrappedHeight(t.header, 16, 320f));
            float packH = t.pack.Length > 0 ? Mathf.Max(18f, WrappedHeight(t.pack, 14, 320f)) : 0f;
            float h = 20f + headerH + packH;
            foreach (var part in t.sigils)
                h += 8f + (part.Key != null ? Mathf.Max(26f, WrappedHeight(part.Value, 14, tipW)) : WrappedHeight(part.Value, 14, 320f));
            // Placed 10 units right of the hovered control. If it would pass the right edge, it
            // flips to the left side.
            var box = new Rect(hoveredRect.xMax + 10f * u, 0, 340f * u, h * u);
            if (box.xMax > vw - 4f * u) box.x = hoveredRect.x - 10f * u - box.width;
            // Vertically it starts level with the control but is clamped 4 units inside the
            // canvas. A tall tip near the bottom is pushed up.
            box.y = Mathf.Clamp(hoveredRect.y, 4f * u, vh - box.height - 4f * u);
            GUI.DrawTexture(box, texBg);
            GUI.Box(box, GUIContent.none, frame);
            float x = box.x + 10f * u, y = box.y + 10f * u;
            text.wordWrap = true;
            Label(new Rect(x, y, 320f * u, headerH * u), t.header, 16, RedBright, TextAnchor.MiddleLeft);
            text.wordWrap = false;
            y += headerH * u;
            if (t.pack.Length > 0)
            {
                text.wordWrap = true;
                Label(new Rect(x, y, 320f * u, packH * u),
                      t.pack, 14, Red, TextAnchor.MiddleLeft);
                text.wordWrap = false;
                y += packH * u;
            }
            text.wordWrap = true;
            foreach (var part in t.sigils)
            {
                y += 8f * u;
                // Text-only entries, such as item effects and the last-slot note, take the full
                // width.
                if (part.Key == null)
                {
                    float th = WrappedHeight(part.Value, 14, 320f);
                    Label(new Rect(x, y, 320f * u, th * u), part.Value, 14, Red, TextAnchor.UpperLeft);
                    y += th * u;
                    continue;
                }
                var sq = new Rect(x, y, 26f * u, 26f * u);
                var keep = GUI.color;
                // A paper-colored square behind the sigil icon, the same backing CardFace uses on
                // cards.
                GUI.color = CardFace.Paper;
                GUI.DrawTexture(sq, Texture2D.whiteTexture);
                GUI.color = keep;
                if (part.Key != null) GUI.DrawTexture(sq, part.Key);
                float th2 = Mathf.Max(26f, WrappedHeight(part.Value, 14, tipW));
                Label(new Rect(x + 34f * u, y, tipW * u, th2 * u),
                      part.Value, 14, Red, TextAnchor.UpperLeft);
                y += th2 * u;
            }
            text.wordWrap = false;
        }

        // ---------------------------------------------------------------
        // Card grid (virtualized: only the visible tiles are built).
        // ---------------------------------------------------------------

        private void DrawGrid(Rect view)
        {
            // The filtered list is rebuilt only when its inputs change.
            if (visibleCache == null || visibleFilter != filter || visibleSearch != search
                || visiblePack != pack || visibleSort != sort)
            {
                // Keeps the cards in the selected pack that match the filter tab and search, then
                // applies the selected sort. This is the only place the grid's list is built.
                visibleCache = DeckLogic.Sort(pool.Where(
                    c => DeckLogic.InPack(c, packs[pack], packNames) && DeckLogic.Matches(c, filter, search, starterNames, searchCache)), DeckLogic.Sorts[sort]).ToList();
                visibleFilter = filter; visibleSearch = search; visiblePack = pack; visibleSort = sort;
            }
            var visible = visibleCache;
            // The tile scale is a whole number, so card faces are drawn at whole multiples of 125
            // by 190. At u = 1.5, s is 1.
            float s = Mathf.Max(1f, Mathf.Floor(u));
            float tw = 125f * s, th = 190f * s, g = 14f * u;
            // Columns that fit after 24 units of margin, at least one. At a view 1317 units wide
            // and u = 1.5, (1317 - 36) / 146 gives 8.
            int cols = Mathf.Max(1, (int)((view.width - 24f * u) / (tw + g)));
            int rows = (visible.Count + cols - 1) / cols;
            // Centers the columns, allowing for the scrollbar. In the 1317-unit example, 1269 -
            // 1147 leaves 122 spare, so left is 9 + 61 = 70.
            float left = 6f * u + Mathf.Max(0, view.width - 20f * u - 12f * u - (cols * (tw + g) - g)) / 2f;
            var content = new Rect(0, 0, view.width - 20f * u, rows * (th + g) + 10f * u);

            // Set for the Over and Label checks made inside the scroll view. It is cleared as soon
            // as the view ends.
            clipView = view;
            poolScroll = GUI.BeginScrollView(view, poolScroll, content, false, true);
            // Only rows near the visible band are built. One row above the first visible row and
            // one below the last are included. With rows 211 units tall and scroll.y = 1000, first
            // is floor(988 / 211) - 1 = 3.
            int first = Mathf.Max(0, Mathf.FloorToInt((poolScroll.y - 8f * u) / (th + g)) - 1);
            int last = Mathf.CeilToInt((poolScroll.y + view.height) / (th + g)) + 1;
            for (int i = first * cols; i < visible.Count && i / cols <= last; i++)
            {
                var r = new Rect(left + (i % cols) * (tw + g), 8f * u + (i / cols) * (th + g), tw, th);
                DrawTile(r, visible[i]);
            }
            GUI.EndScrollView();
            clipView = null;
        }

        private void DrawTile(Rect r, CardInfo c)
        {
            // The hover key depends on the card name only, not on position.
            bool over = Hover(r, Key(Kind.Card, c.name, false, r));
            if (over) SetHovered(c, r);

            var e = Event.current;
            // Right-click is caught on MouseDown and the event used, so GUI.Button never sees it.
            // Left-click comes from GUI.Button and is checked for button 0.
            if (over && e.type == EventType.MouseDown && e.button == 1)
            {
                RemoveOne(c);
                e.Use();
            }
            else if (GUI.Button(r, GUIContent.none, GUIStyle.none) && e.button == 0) TryAdd(c);

            string badge;
            if (CardFace.Available)
            {
                // A hovered card is drawn slightly larger, 3 units wider on each side and 5 units
                // taller at the top.
                var face = over ? new Rect(r.x - 3f * u, r.y - 5f * u, r.width + 6f * u, r.height + 9f * u) : r;
                // A card face that fails to draw is reported and replaced by an empty frame, so
                // one bad card doesn't close the panel.
                try { CardFace.Draw(face, c); }
                catch (Exception ex) { CardFace.Report(c, "card face", ex); GUI.Box(r, GUIContent.none, frame); }
            }
            else
            {
                // Without CardFace, a frame, portrait and name stand in for the card.
                GUI.Box(r, GUIContent.none, frame);
                DrawPortrait(new Rect(r.x + 8f, r.y + 8f, r.width - 16f, r.height * 0.5f), c);
                Label(new Rect(r.x, r.y + r.height * 0.55f, r.width, 30f * u), CardFace.Name(c), 13, Red, TextAnchor.MiddleCenter);
            }
            if (copyBadges.TryGetValue(c.name, out badge))
            {
                // k scales the badge's offset with the tile size, so it sits at the same spot on
                // larger tiles.
                float k = r.width / 125f;
                var b = new Rect(r.x + 5f * k, r.y + 32f * k, 32f * u, 24f * u);
                GUI.DrawTexture(b, texRed);
                Label(b, badge, 15, Bg, TextAnchor.MiddleCenter);
            }
        }

        private void SetHovered(CardInfo c, Rect r)
        {
            hovered = c;
            // GUIToScreenPoint applies the scroll offset and the GUI matrix, giving screen pixels.
            // Dividing by guiScale gives virtual-canvas units for DrawCardTip.
            Vector2 screen = GUIUtility.GUIToScreenPoint(r.position) / guiScale;
            hoveredRect = new Rect(screen.x, screen.y, r.width, r.height);
        }

        private void TryAdd(CardInfo c)
        {
            // CannotAdd returns the reason as text, or null when the card may be added.
            string why = DeckLogic.CannotAdd(deck, c);
            if (why != null) { Flash(why); return; }
            deck.Add(c);
            DeckChanged();
            CommandLineTextDisplayer.PlayCommandLineClickSound();
        }

        private void RemoveOne(CardInfo c)
        {
            // Removes the last copy with that name, so the order of the other cards is kept. A
            // card not in the deck does nothing.
            int i = deck.FindLastIndex(d => d.name == c.name);
            if (i < 0) return;
            deck.RemoveAt(i);
            DeckChanged();
            CommandLineTextDisplayer.PlayCommandLineClickSound();
        }

        // ---------------------------------------------------------------
        // Deck panel (right column): editing actions and validation.
        // ---------------------------------------------------------------

        private void DrawDeckPanel(float lw, float rightW, float pad, float y)
        {
            // The deck panel sits at the right of the body and ends 96 units above the bottom.
            Rect panel = R(lw - rightW - pad, y, rightW, 0);
            panel.height = vh - panel.y - 96f * u;
            GUI.Box(panel, GUIContent.none, frame);

            // The title and the "n/cap" count share one rect, one aligned left and one aligned
            // right.
            Label(R(lw - rightW - pad + 14f, y + 8f, rightW - 28f, 28f), "YOUR DECK", 22, Red, TextAnchor.MiddleLeft);
            // "n/cap" when the card limit is set.
            Label(R(lw - rightW - pad + 14f, y + 8f, rightW - 28f, 28f), deckCountText, 22,
                  deckFull ? RedBright : RedDim, TextAnchor.MiddleRight);
            Dash(R(lw - rightW - pad + 14f, y + 42f, rightW - 28f, 2));

            Rect deckView = R(lw - rightW - pad + 8f, y + 52f, rightW - 16f, 0);
            // The list stops 262 units above the panel's bottom, leaving room for the totals,
            // summaries, status and buttons.
            deckView.height = panel.yMax - deckView.y - 262f * u;
            float rowH = 54f; // tall enough for a wrapped card name, 2 lines
            var deckContent = new Rect(0, 0, deckView.width - 20f * u, deck.Count * rowH * u);
            clipView = deckView;
            deckScroll = GUI.BeginScrollView(deckView, deckScroll, deckContent, false, false);
            // Only rows in the visible band are drawn. last is capped at the final index, so an
            // empty deck runs no rows.
            int last = Mathf.Min(deck.Count - 1, Mathf.CeilToInt((deckScroll.y + deckView.height) / (rowH * u)));
            for (int i = Mathf.Max(0, Mathf.FloorToInt(deckScroll.y / (rowH * u))); i <= last; i++)
            {
                var c = deck[i];
                var row = new Rect(0, i * rowH * u, deckContent.width, (rowH - 6f) * u);
                bool rowOver = Over(row);
                if (rowOver) GUI.Box(row, GUIContent.none, frameHover);
                var face = new Rect(row.x + 4f * u, row.y + 2f * u, 55f * u, 45f * u);
                DrawPortraitBox(face, c);
                GUI.Box(face, GUIContent.none, frame);
                Label(new Rect(row.x + 68f * u, row.y, 190f * u, row.height),
                      CardFace.Name(c), 15, rowOver ? RedBright : Red, TextAnchor.MiddleLeft);
                var rm = new Rect(row.xMax - 30f * u, row.y + 6f * u, 26f * u, 26f * u);
                // Removing shifts every later row. The loop stops, and the rest is drawn on the
                // next pass.
                if (IconButton(rm, texBack)) { deck.RemoveAt(i); DeckChanged(); break; }
            }
            GUI.EndScrollView();
            clipView = null;
            if (deck.Count == 0)
                Label(R(lw - rightW - pad + 14f, y + 60f, rightW - 28f, 60f),
                      "EMPTY.\nPICK CARDS ON THE LEFT.", 14, RedDim, TextAnchor.UpperLeft);

            // The lower block is placed from the panel's bottom in layout units: totals 30 above
            // it, the status line on it, buttons from 36 below.
            float bottom = panel.yMax / u - 180f;
            if (deck.Count > 0)
                Label(R(lw - rightW - pad + 14f, bottom - 30f, rightW - 28f, 26f), deckTotals, 15, RedDim, TextAnchor.MiddleLeft);

            float summaryY = bottom - 56f;
            if (totemLine != null)
            {
                // If the full totem line is too wide, the "TOTEM: " prefix is dropped to make it
                // fit.
                string shown = Measure(totemLine, 14) / u > rightW - 28f
                    ? totemLine.Replace("TOTEM: ", "") : totemLine;
                Label(R(lw - rightW - pad + 14f, summaryY, rightW - 28f, 24f),
                      shown, 14, Red, TextAnchor.MiddleLeft);
                // The items line goes above the totem line when both are shown.
                summaryY -= 22f;
            }
            if (itemsLine != null)
                Label(R(lw - rightW - pad + 14f, summaryY, rightW - 28f, 24f),
                      itemsLine, 14, Red, TextAnchor.MiddleLeft);
            var status = R(lw - rightW - pad + 14f, bottom, rightW - 28f, 30f);
            // A flashed message wins over the validation error, and the error over "DECK READY."
            if (Time.unscaledTime < messageUntil) Label(status, message, 14, RedBright, TextAnchor.MiddleLeft);
            else if (deckError != null) Label(status, deckError, 14, RedDim, TextAnchor.MiddleLeft);
            else Label(status, "DECK READY.", 14, Red, TextAnchor.MiddleLeft);

            // RANDOM / DECKS / CLEAR in three, CANCEL / SAVE in two.
            float wTri = (rightW - 28f - 16f) / 3f;
            if (FrameButton(R(lw - rightW - pad + 14f, bottom + 36f, wTri, 32f), "RANDOM", false, 15)) Randomize();
            if (FrameButton(R(lw - rightW - pad + 22f + wTri, bottom + 36f, wTri, 32f), page == Page.Decks ? "CARDS" : "DECKS", false, 15)) page = page == Page.Decks ? Page.Cards : Page.Decks;
            if (FrameButton(R(lw - rightW - pad + 30f + wTri * 2f, bottom + 36f, wTri, 32f), "CLEAR", false, 15)) { deck.Clear(); DeckChanged(); }

            float wDuo = (rightW - 28f - 8f) / 2f;
            if (FrameButton(R(lw - rightW - pad + 14f, bottom + 74f, wDuo, 32f), "CANCEL", false, 15)) Close(false);
            if (FrameButton(R(lw - rightW - pad + 22f + wDuo, bottom + 74f, wDuo, 32f), "SAVE", false, 15)) Close(true);

            // The primary button, filled red and with the continue arrow.
            if (FrameButton(R(lw - rightW - pad + 14f, bottom + 116f, rightW - 28f, 44f),
                            "START WITH THIS DECK", true, 17, true))
            {
                // An invalid deck can't start a run; the error is flashed instead.
                if (deckError != null) { Flash("Invalid deck: " + deckError); return; }
                StartWithDeck();
            }
        }

        /// <summary>
        /// RandomDeck returns null when the pool can't fill a deck, and the current deck is then
        /// left alone.
        /// </summary>
        private void Randomize()
        {
            var d = DeckLogic.RandomDeck(pool, rng);
            if (d == null) { Flash("Not enough unlocked cards to randomize."); return; }
            SetDeck(d);
            page = Page.Cards;
        }

        /// <summary>
        /// Closes without saving to config, then passes the deck, items and totem straight on.
        /// </summary>
        private void StartWithDeck()
        {
            Close(false);
            DeckLogic.StartWithDeck(deck, startItems, TotemValue);
        }

        // ---------------------------------------------------------------
        // Saved decks.
        // ---------------------------------------------------------------

        private void DrawSavedDecks(Rect view)
        {
            Label(new Rect(view.x, view.y, 70f * u, 30f * u), "NAME", 15, RedDim, TextAnchor.MiddleLeft);
            var box = new Rect(view.x + 72f * u, view.y, 260f * u, 30f * u);
            GUI.Box(box, GUIContent.none, frame);
            Rect inner;
            Matrix4x4 bgm = BeginText(new Rect(box.x + 6f * u, box.y, box.width - 12f * u, box.height), 15, RedBright, TextAnchor.MiddleLeft, out inner);
            // Names are limited to 24 characters as they are typed.
            deckName = GUI.TextField(inner, deckName, 24, text);
            GUI.matrix = bgm;
            if (FrameButton(new Rect(box.xMax + 10f * u, view.y, 200f * u, 30f * u),
                            "SAVE CURRENT DECK", false, 15)) SaveCurrentAs();

            Label(new Rect(view.x, view.y + 38f * u, 70f * u, 30f * u), "SHARE", 15, RedDim, TextAnchor.MiddleLeft);
            if (FrameButton(new Rect(view.x + 72f * u, view.y + 38f * u, 160f * u, 30f * u),
                            "COPY CODE", false, 15)) CopyCode();
            if (FrameButton(new Rect(view.x + 242f * u, view.y + 38f * u, 160f * u, 30f * u),
                            "PASTE CODE", false, 15)) PasteCode();

            // The list fills the view below the two 38-unit rows of controls.
            Rect list = new Rect(view.x, view.y + 84f * u, view.width, view.height - 84f * u);
            Dash(new Rect(list.x, list.y - 6f * u, list.width - 20f * u, 2 * u));
            if (savedDecks.Count == 0)
            {
                Label(new Rect(list.x, list.y + 10f * u, list.width, 30f * u),
                      "NO SAVED DECKS YET.", 15, RedDim, TextAnchor.MiddleLeft);
                return;
            }
            const float rowH = 64f;
            var listContent = new Rect(0, 0, list.width - 20f * u, savedDecks.Count * rowH * u);
            clipView = list;
            savedScroll = GUI.BeginScrollView(list, savedScroll, listContent, false, true);
            // Only rows in the visible band are drawn, as in the deck list.
            int last = Mathf.Min(savedDecks.Count - 1, Mathf.CeilToInt((savedScroll.y + list.height) / (rowH * u)));
            for (int i = Mathf.Max(0, Mathf.FloorToInt(savedScroll.y / (rowH * u))); i <= last; i++)
            {
                var d = savedDecks[i];
                var row = new Rect(0, i * rowH * u, listContent.width, (rowH - 8f) * u);
                bool rowOver = Over(row);
                if (rowOver) GUI.Box(row, GUIContent.none, frameHover);
                Label(new Rect(row.x + 8f * u, row.y, 220f * u, row.height), Upper(d.Key), 16,
                      rowOver ? RedBright : Red, TextAnchor.MiddleLeft);
                List<CardInfo> sdCards;
                if (!savedCardsCache.TryGetValue(d.Value, out sdCards))
                    savedCardsCache[d.Value] = sdCards = DeckLogic.Resolve(DeckCode.Parse(d.Value).Cards, pool);
                // What a loaded deck also brings: its items and totem, one
                // line under the name.
                string sdExtras;
                // The summary reads "N ITEMS" and "TOTEM: TRIBE + SIGIL". A totem that doesn't
                // parse is shown as stored, with ":" turned into " + ".
                if (!savedExtrasCache.TryGetValue(d.Value, out sdExtras))
                {
                    var spec = DeckCode.Parse(d.Value);
                    var parts = new List<string>();
                    if (spec.Items.Count > 0) parts.Add(spec.Items.Count == 1 ? "1 ITEM" : spec.Items.Count + " ITEMS");
                    if (spec.Totem != null)
                    {
                        Tribe tt; AbilityInfo ta;
                        parts.Add("TOTEM: " + (RunStart.ParseTotem(spec.Totem, out tt, out ta)
                            ? RunStart.TribeName(tt) + " + " + DeckLogic.AbilityName(ta.ability)
                            : spec.Totem.Replace(":", " + ")).ToUpperInvariant());
                    }
                    savedExtrasCache[d.Value] = sdExtras = parts.Count > 0 ? string.Join("  ", parts.ToArray()) : null;
                }
                if (sdExtras != null)
                    Label(new Rect(row.x + 8f * u, row.yMax - 20f * u, 225f * u, 18f * u),
                          sdExtras, 12, RedDim, TextAnchor.MiddleLeft);
                float pipX = row.x + 236f * u;
                // Portrait pips run left to right and stop before the last 170 units of the row,
                // which hold the buttons.
                foreach (var c in sdCards)
                {
                    var pip = new Rect(pipX, row.y + 4f * u, 59f * u, 48f * u);
                    if (pip.xMax > row.xMax - 170f * u) break;
                    if (c != null)
                    {
                        DrawPortraitBox(pip, c);
                        if (Over(pip)) SetHovered(c, pip);
                    }
                    GUI.Box(pip, GUIContent.none, frame);
                    pipX += 65f * u;
                }
                // The first click on the X arms deletion for three seconds. Only then does the row
                // show DELETE?, and clicking it removes the deck.
                if (d.Key == deleting && Time.unscaledTime < deletingUntil)
                {
                    if (FrameButton(new Rect(row.xMax - 160f * u, row.y + 12f * u, 148f * u, 32f * u),
                                    "DELETE?", true, 15))
                    {
                        // The list has changed under the loop, so it writes the file and leaves
                        // the loop.
                        savedDecks.RemoveAt(i);
                        DeckStorage.WriteSavedDecks(savedDecks);
                        Flash("Deleted '" + d.Key + "'.");
                        deleting = null;
                        break;
                    }
                }
                else
                {
                    if (FrameButton(new Rect(row.xMax - 160f * u, row.y + 12f * u, 100f * u, 32f * u),
                                    "LOAD", false, 15)) { LoadSaved(d, sdCards); break; }
                    if (IconButton(new Rect(row.xMax - 44f * u, row.y + 14f * u, 28f * u, 28f * u), texBack))
                    { deleting = d.Key; deletingUntil = Time.unscaledTime + 3f; }
                }
            }
            GUI.EndScrollView();
            clipView = null;
        }

        // ToUpperInvariant once per name instead of per frame.
        private string Upper(string s)
        {
            // Same as s.ToUpperInvariant(), but each distinct name is converted once and then read
            // from the cache.
            string r;
            if (!upperCache.TryGetValue(s, out r)) upperCache[s] = r = s.ToUpperInvariant();
            return r;
        }

        private void SaveCurrentAs()
        {
            // Removes "|" and turns newlines into spaces before trimming. A name made only of
            // these counts as empty.
            string name = deckName.Replace("|", "").Replace("\n", " ").Trim();
            if (name.Length == 0) { Flash("Type a name first."); return; }
            if (deck.Count == 0) { Flash("Deck is empty."); return; }
            // Identical name: overwrite in place instead of a duplicate row.
            var entry = new KeyValuePair<string, string>(
                name, DeckCode.ToText(CurrentSpec(), ", "));
            // Case-insensitive, so "Stoat Rush" replaces "stoat rush" in place and takes the new
            // spelling.
            int at = savedDecks.FindIndex(d => string.Equals(d.Key, name, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) savedDecks[at] = entry; else savedDecks.Add(entry);
            DeckStorage.WriteSavedDecks(savedDecks);
            Flash(at >= 0 ? "Updated '" + name + "'." : "Saved '" + name + "'.");
        }

        private void LoadSaved(KeyValuePair<string, string> d, List<CardInfo> cards)
        {
            var spec = DeckCode.Parse(d.Value);
            // The count adds skipped cards to dropped items and an unusable totem.
            int missing = LoadCards(cards) + SetExtras(spec.Items, spec.Totem);
            deckName = d.Key;
            Flash(missing > 0
                ? string.Format("Loaded '{0}' ({1} locked or missing card(s) skipped).", d.Key, missing)
                : "Loaded '" + d.Key + "'.");
        }

        // Deck codes go through the system clipboard; the player shares
        // them by whatever they already use to talk.
        private void CopyCode()
        {
            if (deck.Count == 0) { Flash("Deck is empty."); return; }
            GUIUtility.systemCopyBuffer = DeckCode.Encode(CurrentSpec());
            Flash("Deck code copied to the clipboard.");
        }

        private void PasteCode()
        {
            // DecodeSpec returns null when the clipboard holds no deck code, and nothing is
            // changed then.
            var spec = DeckCode.DecodeSpec(GUIUtility.systemCopyBuffer);
            if (spec == null) { Flash("No deck code in the clipboard."); return; }
            // Unlike saved decks, the code's cards are resolved fresh against the current pool.
            int missing = LoadCards(DeckLogic.Resolve(spec.Cards, pool)) + SetExtras(spec.Items, spec.Totem);
            Flash(missing > 0
                ? string.Format("Deck loaded ({0} locked or missing card(s) skipped).", missing)
                : "Deck loaded from the code.");
        }

        // ---------------------------------------------------------------
        // Deck rule settings.
        // ---------------------------------------------------------------

        private int LoadCards(List<CardInfo> cards)
        {
            SetDeck(cards.Where(c => c != null).ToList());
            page = Page.Cards;
            return cards.Count - deck.Count;
        }

        private void DrawSettings(Rect v)
        {
            float y = v.y + 4f * u;
            // Card and copy limits only need the deck's derived strings redone. The two toggles
            // change which cards are allowed, so they rebuild the pool.
            if (Stepper(v.x, ref y, "MAX CARDS IN DECK", "HOW MANY CARDS YOU CAN PICK. 0 = NO LIMIT.",
                        Plugin.MaxCards.Value, out int maxCards))
                SetRule(Plugin.MaxCards, maxCards, false);
            if (Stepper(v.x, ref y, "MAX COPIES OF A CARD", "HOW MANY OF THE SAME CARD YOU CAN PICK. 0 = NO LIMIT.",
                        Plugin.MaxCopies.Value, out int maxCopies))
                SetRule(Plugin.MaxCopies, maxCopies, false);
            if (Toggle(v.x, ref y, "ONLY UNLOCKED CARDS", "ONLY CARDS YOU HAVE UNLOCKED IN KAYCEE'S MOD.", Plugin.OnlyUnlocked.Value))
                SetRule(Plugin.OnlyUnlocked, !Plugin.OnlyUnlocked.Value, true);
            if (Toggle(v.x, ref y, "BOSS AND SPECIAL CARDS", "BOSS CARDS, TERRAIN AND OTHER CARDS YOU CAN'T NORMALLY DRAFT.", Plugin.AllowSpecial.Value))
                SetRule(Plugin.AllowSpecial, !Plugin.AllowSpecial.Value, true);
        }

        private void SetRule<T>(ConfigEntry<T> entry, T value, bool rebuild)
        {
            // Saved to the config file at once, so the page needs no save button.
            entry.Value = value;
            Plugin.Instance.Config.Save();
            if (!rebuild) { DeckChanged(); return; }
            RebuildPool();
            // Cards not found in the new pool are removed. If 30 cards remain 27, it flashes
            // "Removed 3".
            int removed = deck.Count;
            SetDeck(deck.Where(pool.Contains).ToList());
            if (deck.Count < removed) Flash(string.Format("Removed {0} card(s) that are no longer allowed.", removed - deck.Count));
        }

        private bool Stepper(float x, ref float y, string label, string hint, int value, out int result)
        {
            SettingLabel(x, y, label, hint);
            float right = x + 360f * u;
            result = value;
            // Steps by one between 0 and 99. A press at either end leaves result equal to value,
            // and no change is reported.
            if (FrameButton(new Rect(right, y, 34f * u, 34f * u), "-", false, 24)) result = Mathf.Max(0, value - 1);
            Label(new Rect(right + 40f * u, y, 130f * u, 34f * u), value > 0 ? value.ToString() : "NO LIMIT", 16, RedBright, TextAnchor.MiddleCenter);
            if (FrameButton(new Rect(right + 176f * u, y, 34f * u, 34f * u), "+", false, 24)) result = Mathf.Min(99, value + 1);
            y += 76f * u;
            // True only when a press changed the value.
            return result != value;
        }

        private bool Toggle(float x, ref float y, string label, string hint, bool value)
        {
            SettingLabel(x, y, label, hint);
            bool pressed = FrameButton(new Rect(x + 360f * u, y, 210f * u, 34f * u),
                                       value ? "[X] ON" : "[ ] OFF", false, 16);
            y += 76f * u;
            return pressed;
        }

        private void SettingLabel(float x, float y, string label, string hint)
        {
            Label(new Rect(x, y, 350f * u, 34f * u), label, 17, Red, TextAnchor.MiddleLeft);
            Label(new Rect(x, y + 36f * u, 800f * u, 26f * u), hint, 15, RedDim, TextAnchor.MiddleLeft);
        }

        // ---------------------------------------------------------------
        // Items and totem (the run's starting extras).
        // ---------------------------------------------------------------

        private string TotemValue
        {
            get
            {
                // Both halves are needed. A totem with only a head or only a base is treated as
                // none when saving or starting.
                if (totemTribe == Tribe.None || totemSigil == null) return null;
                return RunStart.TotemText(totemTribe, totemSigil);
            }
        }

        private DeckSpec CurrentSpec()
        {
            return new DeckSpec
            {
                Cards = deck.Select(c => c.name).ToList(),
                Items = new List<string>(startItems),
                Totem = TotemValue
            };
        }

        // How many item slots the Less Consumables challenge leaves open.
        private static int ItemSlots()
        {
            // Each active Less Consumables challenge takes one slot, floored at 0. If the lookup
            // throws, all three slots are assumed.
            try
            {
                return Mathf.Max(0, 3 - AscensionSaveData.Data.GetNumChallengesOfTypeActive(
                    AscensionChallenge.LessConsumables));
            }
            catch { return 3; }
        }

        private void RebuildExtras()
        {
            LoadItems();
            // Sigil choices depend on the pool, so a sigil picked before but not offered now is
            // dropped. The tribe is kept.
            sigilChoices = RunStart.TotemSigils(pool);
            visibleSigils = null;
            extraTipCache.Clear();
            if (totemSigil != null && !sigilChoices.Contains(totemSigil)) totemSigil = null;
            ExtrasChanged();
        }

        private void LoadItems()
        {
            var sw = Stopwatch.StartNew();
            itemChoices = RunStart.Items();
            int before = startItems.Count;
            // Items that are no longer available leave the pick.
            startItems.RemoveAll(n => !itemChoices.Exists(i => i.name == n));
            if (startItems.Count < before)
                Flash(string.Format("Removed {0} item(s) that aren't available.", before - startItems.Count));
            ExtrasChanged();
            Plugin.Log.LogDebug(string.Format("Items listed in {0:0.0} ms.", sw.Elapsed.TotalMilliseconds));
        }

        // Codes and saved decks may name items the player doesn't own or
        // totems that don't exist. Keep what fits, drop the rest.
        private int SetExtras(List<string> items, string totem)
        {
            // Keeps only known item names, in order, then the first three. For [A, B, Z, C, D]
            // with Z unknown it keeps A, B, C and counts 2 dropped.
            startItems = items.Where(n => itemChoices.Exists(i => i.name == n)).Take(3).ToList();
            int dropped = items.Count - startItems.Count;
            totemTribe = Tribe.None;
            totemSigil = null;
            if (!string.IsNullOrEmpty(totem))
            {
                Tribe tr;
                AbilityInfo ab;
                // A totem that doesn't parse, or whose sigil isn't offered, adds one to dropped
                // and leaves no totem.
                if (RunStart.ParseTotem(totem, out tr, out ab) && sigilChoices.Contains(ab))
                {
                    totemTribe = tr;
                    totemSigil = ab;
                }
                else dropped++;
            }
            ExtrasChanged();
            return dropped;
        }

        private void ExtrasChanged()
        {
            itemBadges.Clear();
            // Same "xN" form as the card badges, here for repeated items.
            foreach (var g in startItems.GroupBy(n => n)) itemBadges[g.Key] = "x" + g.Count();
            var parts = new List<string>();
            if (startItems.Count > 0) parts.Add(startItems.Count == 1
                ? "1 ITEM" : startItems.Count + " ITEMS");
            // This runs only when TotemValue is non-null, so totemSigil is set here.
            if (TotemValue != null) parts.Add("TOTEM: "
                + RunStart.TribeName(totemTribe).ToUpperInvariant()
                + " + " + DeckLogic.AbilityName(totemSigil.ability).ToUpperInvariant());
            extrasText = parts.Count > 0 ? string.Join("   ", parts.ToArray()) : null;
            // When items are picked they are the first part, and the totem, if any, is always the
            // last. Both lines come from the same parts list.
            itemsLine = startItems.Count > 0 ? parts[0] : null;
            totemLine = TotemValue != null ? parts[parts.Count - 1] : null;
        }

        /// <summary>
        /// Same conversion as SetHovered: screen point over guiScale gives virtual-canvas units for
        /// DrawCardTip.
        /// </summary>
        private void SetHoverTip(CardTip tip, Rect r)
        {
            hoverTip = tip;
            Vector2 screen = GUIUtility.GUIToScreenPoint(r.position) / guiScale;
            hoveredRect = new Rect(screen.x, screen.y, r.width, r.height);
        }

        private CardTip ItemTip(ConsumableItemData i)
        {
            CardTip t;
            // Cached per item object in extraTipCache, which sigil tips share, as the key is typed
            // as object. A blank pack line means no "FROM" line is drawn.
            if (!extraTipCache.TryGetValue(i, out t))
            {
                var mod = CardRules.ModOfAsset(i.name);
                extraTipCache[i] = t = new CardTip
                {
                    header = RunStart.ItemName(i),
                    pack = mod != null ? "FROM " + mod.ToUpperInvariant() : "",
                    sigils = new List<KeyValuePair<Texture, string>>
                    {
                        new KeyValuePair<Texture, string>(null, RunStart.ItemText(i))
                    }
                };
            }
            return t;
        }

        private CardTip SigilTip(AbilityInfo a)
        {
            CardTip t;
            if (!extraTipCache.TryGetValue(a, out t))
            {
                string text;
                // A description that is null or throws becomes an empty string, so the tip still
                // shows the sigil's name and icon.
                try { text = a.LocalizedRulebookDescription ?? ""; } catch { text = ""; }
                extraTipCache[a] = t = new CardTip
                {
                    header = DeckLogic.AbilityName(a.ability).ToUpperInvariant(),
                    pack = CardRules.ModOfSigil(a.ability) is string m
                        ? "FROM " + m.ToUpperInvariant() : "",
                    sigils = new List<KeyValuePair<Texture, string>>
                    {
                        new KeyValuePair<Texture, string>(CardFace.Sigil(a.ability),
                            text.Replace("[creature]", "The card"))
                    }
                };
            }
            return t;
        }

        // ---------------------------------------------------------------
        // Tile grids for items, tribes and sigils.
        // ---------------------------------------------------------------

        // tile builds one tile and returns a click: 0 = none, 1 = left,
        // 2 = right.
        private void TileGrid<T>(Rect view, List<T> entries, ref Vector2 scroll,
                                 Func<Rect, T, int> tile, Action<T, int> onClick,
                                 bool scrollbar = true, float size = 1f)
        {
            // Same tile sizes and layout as DrawGrid, scaled by size. 0.75 gives three-quarter
            // tiles.
            float s = Mathf.Max(1f, Mathf.Floor(u)) * size;
            float tw = 125f * s, th = 190f * s, g = 14f * u;
            int cols = Mathf.Max(1, (int)((view.width - 24f * u) / (tw + g)));
            int rows = (entries.Count + cols - 1) / cols;
            float left = 6f * u + Mathf.Max(0, view.width - 20f * u - 12f * u - (cols * (tw + g) - g)) / 2f;
            var content = new Rect(0, 0, view.width - 20f * u, rows * (th + g) + 10f * u);
            clipView = view;
            scroll = GUI.BeginScrollView(view, scroll, content, false, scrollbar);
            // Only rows near the visible band are built, with one row of margin each way, as in
            // DrawGrid.
            int first = Mathf.Max(0, Mathf.FloorToInt((scroll.y - 8f * u) / (th + g)) - 1);
            int last = Mathf.CeilToInt((scroll.y + view.height) / (th + g)) + 1;
            T clicked = default(T);
            int how = 0;
            for (int i = first * cols; i < entries.Count && i / cols <= last; i++)
            {
                var r = new Rect(left + (i % cols) * (tw + g), 8f * u + (i / cols) * (th + g), tw, th);
                int b = tile(r, entries[i]);
                // The click is stored and not acted on here, so the list being looped over isn't
                // changed in mid-loop.
                if (b != 0) { clicked = entries[i]; how = b; }
            }
            GUI.EndScrollView();
            clipView = null;
            // Runs after EndScrollView, so onClick may change the list and the page.
            if (how != 0) onClick(clicked, how);
        }

        private void DrawItems(Rect v)
        {
            float y = v.y;
            Label(new Rect(v.x, y, 100f * u, 30f * u), "ITEMS", 18, Red, TextAnchor.MiddleLeft);
            string slotNote;
            bool slotWarn;
            // Three slot boxes sit right of the title. They also give the note and whether to show
            // it bright.
            DrawItemSlots(v.x + 100f * u, y, out slotNote, out slotWarn);
            // Emptying the pick falls back to the game's usual items, as the slot note says, so
            // the button shows only when something is picked.
            if (startItems.Count > 0 && FrameButton(new Rect(v.xMax - 220f * u, y, 200f * u, 30f * u),
                                                    "USUAL ITEMS", false, 15))
            { startItems.Clear(); ExtrasChanged(); }
            if (FrameButton(new Rect(v.xMax - 360f * u, y, 130f * u, 30f * u), "RANDOM", false, 15)) RandomItems();
            y += 36f * u;
            Label(new Rect(v.x, y, v.width, 24f * u), slotNote, 15,
                  slotWarn ? RedBright : RedDim, TextAnchor.MiddleLeft);
            y += 30f * u;
            if (itemChoices.Count == 0)
            {
                Label(new Rect(v.x, y, v.width, 30f * u), "NO ITEMS AVAILABLE.", 15, RedDim, TextAnchor.MiddleLeft);
                return;
            }
            TileGrid(new Rect(v.x, y, v.width, v.yMax - y), itemChoices, ref itemScroll,
                     (r, item) =>
                     {
                         string badge;
                         // Items use "item:" in the hover key so they don't share keys with cards
                         // of the same name.
                         int kind = PlainCard(r, Key(Kind.Card, "item:" + item.name, false, r),
                                 RunStart.ItemName(item), ItemSprite(item), false,
                                 itemBadges.TryGetValue(item.name, out badge) ? badge : null);
                         if (Over(r)) SetHoverTip(ItemTip(item), r);
                         return kind;
                     },
                     (item, click) =>
            {
                // Left-click adds a copy up to three in all, and repeats are allowed. Right-click
                // removes the last copy of that item; an item not picked does nothing.
                if (click == 1)
                {
                    if (startItems.Count >= 3)
                        Flash(string.Format("At most {0} items.", 3));
                    else startItems.Add(item.name);
                }
                else
                {
                    int at = startItems.LastIndexOf(item.name);
                    if (at >= 0) startItems.RemoveAt(at);
                }
                ExtrasChanged();
            });
        }

        // The three start slots: picked items on paper, the rest empty.
        // The last slot is the one the Less Consumables challenge takes
        // away.
        private void DrawItemSlots(float x, float y, out string note, out bool warn)
        {
            // adept is true when at least one Less Consumables challenge is active.
            var adept = ItemSlots() < 3;
            const float s = 30f;
            for (int i = 0; i < 3; i++)
            {
                var box = new Rect(x + i * (s + 6f) * u, y, s * u, s * u);
                // The third slot is always the one marked with "!".
                bool lost = i == 2;
                var it = i < startItems.Count
                    ? itemChoices.Find(c => c.name == startItems[i]) : null;
                // A filled third slot gets a bright outline while the challenge is active.
                if (lost && it != null && adept)
                    GUI.Box(new Rect(box.x - 2f * u, box.y - 2f * u, box.width + 4f * u, box.height + 4f * u),
                            GUIContent.none, frameFilledHover);
                if (i < startItems.Count)
                {
                    var keep = GUI.color;
                    GUI.color = CardFace.Paper;
                    GUI.DrawTexture(box, Texture2D.whiteTexture);
                    GUI.color = keep;
                    var art = it != null ? ItemSprite(it) : null;
                    // The sprite's texture rect is turned into UVs and fitted to the box with its
                    // own aspect, as in PlainCard.
                    if (art != null && art.texture != null)
                    {
                        var tr = art.textureRect;
                        GUI.DrawTextureWithTexCoords(
                            Fit(new Rect(box.x + 2f * u, box.y + 2f * u, box.width - 4f * u, box.height - 4f * u),
                                tr.width / tr.height),
                            art.texture, new Rect(tr.x / art.texture.width, tr.y / art.texture.height,
                                                  tr.width / art.texture.width, tr.height / art.texture.height));
                    }
                }
                GUI.Box(box, GUIContent.none, frame);
                if (lost)
                {
                    var b = new Rect(box.xMax - 12f * u, box.y - 6f * u, 16f * u, 16f * u);
                    // The "!" badge is brighter while the challenge is active.
                    GUI.DrawTexture(b, adept ? texRedBright : texRed);
                    Label(b, "!", 13, Bg, TextAnchor.MiddleCenter);
                }
                if (Over(box))
                {
                    // The third slot always shows the last-slot note, even when an item fills it.
                    if (lost) SetHoverTip(lastSlotTip, box);
                    else if (it != null) SetHoverTip(ItemTip(it), box);
                }
            }
            bool full = startItems.Count >= 3;
            // Bright only when all three slots are filled and the challenge takes one.
            warn = full && adept;
            note = startItems.Count == 0 ? "NONE PICKED = THE GAME'S USUAL ITEMS. "
                    + "THE LAST SLOT (!) IS LOST WITH THE LESS CONSUMABLES CHALLENGE."
                 : full ? "WITH THE LESS CONSUMABLES CHALLENGE, THE ITEM IN THE LAST SLOT (!) STAYS BEHIND."
                 : "THE LAST SLOT (!) IS LOST WITH THE LESS CONSUMABLES CHALLENGE.";
        }

        private void RandomItems()
        {
            if (itemChoices.Count == 0) { Flash("No items to pick from."); return; }
            // Three draws with replacement, so the same item may come up more than once.
            startItems = Enumerable.Range(0, 3)
                .Select(_ => itemChoices[rng.Next(itemChoices.Count)].name).ToList();
            ExtrasChanged();
        }

        private void RandomTotem()
        {
            if (sigilChoices.Count == 0) { Flash("No sigils to pick from."); return; }
            var tribes = RunStart.Tribes();
            // Head and base are drawn independently from the tribes and the offered sigils.
            totemTribe = tribes[rng.Next(tribes.Count)];
            totemSigil = sigilChoices[rng.Next(sigilChoices.Count)];
            ExtrasChanged();
        }

        // The totem page: a grid of tribes for the head, and a searchable
        // grid of sigils for the base.
        private void DrawTotem(Rect v)
        {
            float y = v.y;
            Label(new Rect(v.x, y, 100f * u, 30f * u), "TOTEM", 18, Red, TextAnchor.MiddleLeft);
            string tribeName = RunStart.TribeName(totemTribe).ToUpperInvariant();
            // States the finished totem, or which half is still missing.
            string summary = TotemValue != null
                ? tribeName + " + " + DeckLogic.AbilityName(totemSigil.ability).ToUpperInvariant()
                  + ". EVERY " + tribeName + " CARD GETS THE SIGIL."
                : totemTribe != Tribe.None ? "NOW PICK ITS BASE BELOW."
                : totemSigil != null ? "NOW PICK ITS HEAD." : "NONE. PICK A HEAD AND A BASE.";
            if (FrameButton(new Rect(v.xMax - 360f * u, y, 130f * u, 30f * u), "RANDOM", false, 15)) RandomTotem();
            // NO TOTEM shows once either half is picked, and clears both.
            if (totemTribe != Tribe.None || totemSigil != null)
                if (FrameButton(new Rect(v.xMax - 220f * u, y, 200f * u, 30f * u),
                                "NO TOTEM", false, 15))
                { totemTribe = Tribe.None; totemSigil = null; ExtrasChanged(); }
            y += 34f * u;
            Label(new Rect(v.x, y, v.width, 24f * u), summary, 15,
                  TotemValue != null ? RedBright : RedDim, TextAnchor.MiddleLeft);
            y += 30f * u;

            // The tribe grid, at three quarters of the card size, showing
            // at most two rows.
            const float tileSize = 0.75f;
            // tw holds the tile height and th the width here. With u = 1, s = 0.75 and a tile is
            // 93.75 wide and 142.5 tall, the sizes TileGrid draws at this size.
            float s = Mathf.Max(1f, Mathf.Floor(u)) * tileSize;
            float tw = 190f * s, th = 125f * s;
            var tribes = RunStart.Tribes();
            // Columns use the 125-based tile width plus the gap, matching TileGrid's count at size
            // 0.75.
            int cols = Mathf.Max(1, (int)((v.width - 24f * u) / (th + 14f * u)));
            int visibleRows = Mathf.Min(2, (tribes.Count + cols - 1) / cols);
            Label(new Rect(v.x, y, 400f * u, 26f * u), "1. HEAD: THE TRIBE", 15, Red, TextAnchor.MiddleLeft);
            y += 26f * u;
            // Tall enough for at most two rows. With u = 1 that is 2 × (142.5 + 14) + 4 = 317
            // units.
            float gridH = visibleRows * (tw + 14f * u) + 4f * u;
            TileGrid(new Rect(v.x, y, v.width, gridH), tribes, ref tribeScroll,
                     (r, tribe) =>
                     {
                         Rect uv; float aspect;
                         var art = RunStart.TribeArt(tribe, out uv, out aspect);
                         // When the tribe has no art of its own, Squirrel falls back to the
                         // Squirrel card's portrait.
                         if (art == null && tribe == Tribe.Squirrel && SquirrelCard?.portraitTex != null)
                             return PlainCard(r, Key(Kind.Card, "tribe:" + tribe, false, r),
                                              "SQUIRREL", SquirrelCard.portraitTex,
                                              totemTribe == tribe, null);
                         int res = PlainCard(r, Key(Kind.Card, "tribe:" + (int)tribe, false, r),
                                          RunStart.TribeName(tribe).ToUpperInvariant(),
                                          art, uv, aspect, totemTribe == tribe, null);
                         if (Over(r))
                         {
                             // The tip only shows for tribes that RunStart.TribeMod names a mod
                             // for.
                             string m = RunStart.TribeMod(tribe);
                             if (m != null) SetHoverTip(new CardTip
                             {
                                 header = RunStart.TribeName(tribe).ToUpperInvariant(),
                                 pack = "FROM " + m.ToUpperInvariant(),
                                 sigils = new List<KeyValuePair<Texture, string>>()
                             }, r);
                         }
                         return res;
                     },
                     (tribe, click) =>
            {
                // Only left-clicks count. Clicking the picked tribe again clears it.
                if (click != 1) return;
                totemTribe = totemTribe == tribe ? Tribe.None : tribe;
                ExtrasChanged();
            }, scrollbar: tribes.Count > visibleRows * cols, size: tileSize);
            y += gridH + 8f * u;

            // The sigil search over one grid of tiles.
            Label(new Rect(v.x, y, 300f * u, 30f * u), "2. BASE: THE SIGIL", 15, Red, TextAnchor.MiddleLeft);
            var searchBox = new Rect(v.x + 210f * u, y, 240f * u, 30f * u);
            GUI.Box(searchBox, GUIContent.none, frame);
            Rect inner;
            Matrix4x4 sgm = BeginText(new Rect(searchBox.x + 6f * u, searchBox.y, searchBox.width - 12f * u, searchBox.height), 15, RedBright, TextAnchor.MiddleLeft, out inner);
            sigilSearch = GUI.TextField(inner, sigilSearch, text);
            GUI.matrix = sgm;
            if (sigilSearch.Length == 0)
                Label(new Rect(searchBox.x + 8f * u, searchBox.y, searchBox.width - 16f * u, searchBox.height),
                      "SEARCH", 15, RedDim, TextAnchor.MiddleLeft);
            y += 36f * u;
            // Rebuilt only when the raw query text changes. The filter itself uses the trimmed
            // text.
            if (visibleSigils == null || visibleSigilSearch != sigilSearch)
            {
                string q = sigilSearch.Trim();
                // Case-insensitive substring match on the sigil's name. A blank query shows every
                // offered sigil.
                visibleSigils = q.Length == 0 ? sigilChoices
                    : sigilChoices.Where(a => DeckLogic.AbilityName(a.ability).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                visibleSigilSearch = sigilSearch;
            }
            if (visibleSigils.Count == 0)
            {
                Label(new Rect(v.x, y, v.width, 30f * u), "NO SIGILS MATCH.", 15, RedDim, TextAnchor.MiddleLeft);
                return;
            }
            TileGrid(new Rect(v.x, y, v.width, v.yMax - y), visibleSigils, ref sigilScroll,
                     (r, a) =>
                     {
                         int res = PlainCard(r, Key(Kind.Card, "sigil:" + RunStart.SigilKey(a), false, r),
                                      DeckLogic.AbilityName(a.ability).ToUpperInvariant(),
                                      CardFace.Sigil(a.ability), new Rect(0, 0, 1, 1), 1f,
                                      a == totemSigil, null);
                         if (Over(r)) SetHoverTip(SigilTip(a), r);
                         return res;
                     },
                     (a, click) =>
            {
                if (click != 1) return;
                // Clicking the picked sigil again clears it.
                totemSigil = totemSigil == a ? null : a;
                ExtrasChanged();
            }, scrollbar: true, size: 0.75f);
        }

        /// <summary>
        /// Turns a sprite's texture rect into UVs in 0..1 and an aspect. A 32 by 32 rect at (64, 0)
        /// in a 128 by 64 texture gives UV (0.5, 0, 0.25, 0.5) and aspect 1. A missing sprite or
        /// texture gives a null texture.
        /// </summary>
        private int PlainCard(Rect r, int id, string name, Sprite sprite, bool picked,
                              string badge)
        {
            Texture tex = null; Rect uv = new Rect(0, 0, 1, 1); float aspect = 1f;
            if (sprite != null && sprite.texture != null)
            {
                tex = sprite.texture;
                Rect rect = sprite.textureRect;
                uv = new Rect(rect.x / tex.width, rect.y / tex.height,
                              rect.width / tex.width, rect.height / tex.height);
                aspect = rect.width / rect.height;
            }
            return PlainCard(r, id, name, tex, uv, aspect, picked, badge);
        }

        private int PlainCard(Rect r, int id, string name, Texture tex, Rect uv,
                              float aspect, bool picked, string badge)
        {
            // Same click handling as DrawTile, returned as 0, 1 for left or 2 for right.
            bool over = Hover(r, id);
            var e = Event.current;
            int click = 0;
            if (over && e.type == EventType.MouseDown && e.button == 1)
            { click = 2; e.Use(); }
            else if (GUI.Button(r, GUIContent.none, GUIStyle.none) && e.button == 0) click = 1;
            if (click != 0) CommandLineTextDisplayer.PlayCommandLineClickSound();
            // Picked tiles stay enlarged like hovered ones, so the choice stands out.
            var face = over || picked
                ? new Rect(r.x - 3f * u, r.y - 5f * u, r.width + 6f * u, r.height + 9f * u) : r;
            if (picked)
                // The picked one gets a red band around it.
                GUI.DrawTexture(new Rect(face.x - 4f * u, face.y - 4f * u,
                                         face.width + 8f * u, face.height + 8f * u), texRed);
            // A failing face draw falls back to an empty frame.
            try { CardFace.DrawPlain(face, name, tex, uv, aspect); }
            catch { GUI.Box(r, GUIContent.none, frame); }
            if (badge != null)
            {
                float k = r.width / 125f;
                var b = new Rect(r.x + 5f * k, r.y + 32f * k, 32f * u, 24f * u);
                GUI.DrawTexture(b, texRed);
                Label(b, badge, 15, Bg, TextAnchor.MiddleCenter);
            }
            return click;
        }

        // Fallback art for the Squirrel tribe: the Squirrel card's portrait.
        private static CardInfo SquirrelCard
        {
            // Looked up on first use and kept. If the lookup throws, it stays null and is tried
            // again on the next read.
            get
            {
                if (squirrelCard == null)
                    try { squirrelCard = CardLoader.GetCardByName("Squirrel"); } catch { }
                return squirrelCard;
            }
        }
        private static CardInfo squirrelCard;

        private static Sprite ItemSprite(ConsumableItemData i)
        {
            // An item whose sprite lookup throws is drawn without art.
            try { return i.rulebookSprite; } catch { return null; }
        }

        // ---------------------------------------------------------------
        // Helpers.
        // ---------------------------------------------------------------

        private Rect R(float x, float y, float w, float h)
        {
            // Layout units to GUI units. With u = 1.5, R(10, 20, 100, 30) is (15, 30, 150, 45).
            return new Rect(x * u, y * u, w * u, h * u);
        }

        private int F(int size)
        {
            // Font size in GUI pixels, at least 8. Size 16 at u = 1.5 gives 24.
            return Mathf.Max(8, Mathf.RoundToInt(size * u));
        }

        private bool Over(Rect r)
        {
            // Both tests must pass inside a scroll view: the content-space mouse on the rect, and
            // the outer mouse inside the visible view.
            if (!r.Contains(Event.current.mousePosition)) return false;
            if (clipView.HasValue && !clipView.Value.Contains(outerMouse)) return false;
            return true;
        }

        // Under the mouse; on Repaint the control also claims the hover
        // key.
        private bool Hover(Rect r, int id)
        {
            // Hover shows on every event, but only Repaint claims the key. The last control drawn
            // under the mouse wins.
            if (!Over(r)) return false;
            if (Event.current.type == EventType.Repaint) hoverKey = id;
            return true;
        }

        // Control ids for hover: kind and label, plus the screen position
        // when the same label repeats. Never 0.
        private static int Key(Kind kind, string label, bool byPosition = false, Rect r = default(Rect))
        {
            // Kind and label hash mixed with 397. With byPosition, the control's screen position
            // is mixed in too, so equal labels at different spots get different keys.
            int k = ((int)kind * 397) ^ (label != null ? label.GetHashCode() : 0);
            if (byPosition)
            {
                var s = GUIUtility.GUIToScreenPoint(r.position);
                k = (k * 397 ^ (int)s.x) * 397 ^ (int)s.y;
            }
            // 0 means nothing is hovered, so a hash that lands on 0 becomes 1.
            return k == 0 ? 1 : k;
        }

        private enum Kind { Button = 1, Tab = 2, Icon = 3, Card = 4 }

        private bool BlinkOn(int id)
        {
            // Lit and dark phases alternate every blinkFrequency seconds, starting lit. At 0.2 s
            // it is lit for 0–0.2 s, dark for 0.2–0.4 s, and so on.
            return id == lastHoverKey
                   && (int)((Time.unscaledTime - hoverSince) / blinkFrequency) % 2 == 0;
        }

        // ---------------------------------------------------------------
        // Font.
        // ---------------------------------------------------------------

        // Integer scale for a bitmap font, so `size` is the letter height
        // in pixels. A dynamic font scales freely, so there fontSize stays
        // as passed.
        private int TextScale(int size)
        {
            // Without a bitmap font there is no scaling and the font size does the work.
            if (pixelFont == null || pixelFont.dynamic) return 1;
            int lh = pixelFont.lineHeight > 0 ? pixelFont.lineHeight : 10;
            // Rounds the wanted pixel size to a multiple of the font's line height. With
            // lineHeight 10, size 20 at u = 1 gives scale 2. A missing line height is treated as
            // 10.
            return Mathf.Max(1, Mathf.RoundToInt(F(size) / (float)lh));
        }

        // One place both paths share: font size/color/anchor plus the
        // scale matrix. The caller restores the returned matrix.
        private Matrix4x4 BeginText(Rect r, int size, Color color, TextAnchor anchor,
                                    out Rect inner)
        {
            var m = GUI.matrix;
            int scale = TextScale(size);
            // A fontSize of 0 uses the font's own size, which the matrix then scales.
            text.fontSize = scale == 1 ? F(size) : 0;
            text.normal.textColor = color;
            text.alignment = anchor;
            inner = r;
            // Scaled around the label's own corner, so only the label is
            // affected.
            if (scale > 1)
            {
                // Scales the GUI matrix around the label's top-left corner. inner is shrunk by the
                // same factor, so after scaling it covers r.
                GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), r.position);
                inner = new Rect(r.x, r.y, r.width / scale, r.height / scale);
            }
            return m;
        }

        private void Label(Rect r, string s, int size, Color color, TextAnchor anchor)
        {
            // Labels inside a scroll view that fall outside its visible
            // band are skipped, estimated from the line count.
            if (clipView.HasValue)
            {
                // Estimates the label's height as 1.2 times the pixel size per line, placed by the
                // anchor.
                int lines = 1;
                foreach (var ch in s) if (ch == '\n') lines++;
                float lh = F(size) * 1.2f * lines;
                float top = r.y, bot = r.yMax;
                if (anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.MiddleCenter || anchor == TextAnchor.MiddleRight)
                { top = r.center.y - lh / 2f; bot = r.center.y + lh / 2f; }
                else if (anchor == TextAnchor.UpperLeft || anchor == TextAnchor.UpperCenter || anchor == TextAnchor.UpperRight)
                    bot = Mathf.Min(r.yMax, r.y + lh);
                float screenTop = GUIUtility.GUIToScreenPoint(new Vector2(r.x, top)).y / guiScale;
                float screenBot = GUIUtility.GUIToScreenPoint(new Vector2(r.x, bot)).y / guiScale;
                // The estimate is compared in virtual-canvas units with the visible view. A label
                // reaching more than one unit past its top or bottom is skipped, including labels
                // only partly visible.
                if (screenTop < clipView.Value.y - 1f || screenBot > clipView.Value.yMax + 1f) return;
            }
            Rect inner;
            var m = BeginText(r, size, color, anchor, out inner);
            GUI.Label(inner, s, text);
            GUI.matrix = m;
        }

        private float Measure(string s, int size)
        {
            // Widths depend on u, so a change of u empties the whole cache.
            if (measureU != u) { measureCache.Clear(); measureU = u; }
            Dictionary<string, float> bySize;
            if (!measureCache.TryGetValue(size, out bySize))
                measureCache[size] = bySize = new Dictionary<string, float>();
            float cached;
            if (bySize.TryGetValue(s, out cached)) return cached;
            int scale = TextScale(size);
            text.fontSize = scale == 1 ? F(size) : 0;
            // CalcSize measures at the font's own size, so the result is multiplied by the scale
            // to give GUI units.
            return bySize[s] = text.CalcSize(new GUIContent(s)).x * scale;
        }

        private float WrappedHeight(string s, int size, float width)
        {
            if (heightU != u) { heightCache.Clear(); heightU = u; }
            // Width and result are in layout units. The key takes size and width, since either
            // changes the wrapping.
            string key = size + "|" + width + "|" + s;
            float cached;
            if (heightCache.TryGetValue(key, out cached)) return cached;
            int scale = TextScale(size);
            text.fontSize = scale == 1 ? F(size) : 0;
            bool wrap = text.wordWrap;
            // Wrapping is forced on only for the measurement, and the caller's setting is put
            // back.
            text.wordWrap = true;
            // Measured at the unscaled width, width × u / scale, then scaled back and divided by
            // u.
            float h = text.CalcHeight(new GUIContent(s), width * u / scale) * scale / u;
            text.wordWrap = wrap;
            return heightCache[key] = h;
        }

        // Dashed line in the menu's alternating pattern.
        private void Dash(Rect r)
        {
            // texDash is 5 red pixels and 3 clear ones, repeating. The UV width makes one 8-pixel
            // pattern per 8 layout units.
            GUI.DrawTextureWithTexCoords(r, texDash, new Rect(0, 0, r.width / (8f * u), 1f));
        }

        // Framed button; it blinks while the mouse rests on it.
        private bool FrameButton(Rect r, string label, bool primary, int size,
                                 bool arrow = false)
        {
            // Keyed by label and screen position, so two "CARDS" buttons don't share hover.
            int key = Key(Kind.Button, label, true, r);
            bool hover = Hover(r, key);
            bool blink = hover && BlinkOn(key);
            // Primary buttons are always filled and brighten while blinking. Others go outline,
            // brighter outline on hover, then filled while blinking.
            var frameStyle = primary ? (blink ? frameFilledHover : frameFilled)
                           : blink ? frameFilledHover : hover ? frameHover : frame;
            bool pressed = GUI.Button(r, GUIContent.none, frameStyle);
            // Dark text on filled backgrounds, red text on outlines.
            Label(r, label, size, primary || blink ? Bg : hover ? RedBright : Red, TextAnchor.MiddleCenter);
            // The menu's continue arrow at the right end of the button.
            if (arrow && texContinue != null)
            {
                var keep = GUI.color;
                GUI.color = Bg;
                GUI.DrawTexture(new Rect(r.xMax - r.height * 0.8f, r.y + r.height * 0.2f,
                                         r.height * 0.6f, r.height * 0.6f), texContinue);
                GUI.color = keep;
            }
            if (pressed) CommandLineTextDisplayer.PlayCommandLineClickSound();
            return pressed;
        }

        // Plain tab button for the filters. Active is solid red with dark
        // text.
        private bool TabButton(Rect r, string label, bool active)
        {
            // Keyed by label only, which is enough since filter labels differ.
            int key = Key(Kind.Tab, label, false, r);
            bool hover = Hover(r, key);
            // The active tab doesn't blink, since it is already solid red.
            bool blink = hover && !active && BlinkOn(key);
            if (active || blink) GUI.DrawTexture(r, blink ? texRedBright : texRed);
            bool pressed = GUI.Button(r, GUIContent.none, active || blink ? GUIStyle.none
                : hover ? frameHover : GUIStyle.none);
            Label(r, label, 16, active || blink ? Bg : hover ? RedBright : Red, TextAnchor.MiddleCenter);
            if (pressed) CommandLineTextDisplayer.PlayCommandLineClickSound();
            return pressed;
        }

        // Icon button, tinted red; white while blinking. Falls back to an
        // "X" when the icon is missing.
        private bool IconButton(Rect r, Texture icon)
        {
            // Icon buttons have no label, so the key comes from the kind and position.
            int key = Key(Kind.Icon, null, true, r);
            bool hover = Hover(r, key);
            bool pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
            var keep = GUI.color;
            // The icon is tinted through GUI.color, which is restored after drawing.
            GUI.color = hover && BlinkOn(key) ? Color.white : hover ? RedBright : Red;
            if (icon != null) GUI.DrawTexture(r, icon); else Label(r, "X", 20, GUI.color, TextAnchor.MiddleCenter);
            GUI.color = keep;
            if (pressed) CommandLineTextDisplayer.PlayCommandLineClickSound();
            return pressed;
        }

        private static void DrawPortraitBox(Rect r, CardInfo c)
        {
            // Portrait errors are reported and swallowed, so a bad card can't close the panel.
            try { CardFace.DrawPortraitBox(r, c); }
            catch (Exception e) { CardFace.Report(c, "portrait", e); }
        }

        private static void DrawPortrait(Rect r, CardInfo c)
        {
            // Prefers the full portrait and falls back to the pixel portrait. A card with neither
            // draws nothing.
            Sprite art = c.portraitTex != null ? c.portraitTex : c.pixelPortrait;
            if (art == null || art.texture == null) return;
            var rect = art.textureRect;
            var tex = art.texture;
            GUI.DrawTextureWithTexCoords(Fit(r, rect.width / rect.height), tex,
                new Rect(rect.x / tex.width, rect.y / tex.height,
                         rect.width / tex.width, rect.height / tex.height));
        }

        // Largest rect of the given aspect inside r, centered.
        private static Rect Fit(Rect r, float aspect)
        {
            var out_ = r;
            // A rect wider than the aspect narrows and centers horizontally, otherwise it shortens
            // and centers vertically. A 100 by 50 rect at aspect 1 becomes 50 by 50, moved 25
            // right.
            if (r.width / r.height > aspect) { out_.width = r.height * aspect; out_.x += (r.width - out_.width) / 2f; }
            else { out_.height = r.width / aspect; out_.y += (r.height - out_.height) / 2f; }
            return out_;
        }

        private static Texture2D Tex(int w, int h, Func<int, int, Color> px,
                                     TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Point filtering keeps the pixel patterns sharp when stretched. HideAndDontSave hides
            // the texture and keeps Unity from unloading it as unused.
            t.filterMode = FilterMode.Point;
            t.wrapMode = wrap;
            t.hideFlags = HideFlags.HideAndDontSave;
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                    t.SetPixel(x, y, px(x, y));
            t.Apply();
            return t;
        }

        // 3x3 frame: a 1-pixel `border` around the `fill`.
        private static GUIStyle FrameStyle(Color border, Color fill)
        {
            // With a 1-pixel border, Unity stretches only the center pixel, so the frame stays one
            // texel wide at any size.
            return new GUIStyle
            {
                normal = { background = Tex(3, 3, (x, y) => x == 1 && y == 1 ? fill : border) },
                border = new RectOffset(1, 1, 1, 1)
            };
        }

        // The menu's own pixel font: the defaultFont of its PixelText
        // instances, or the marksman crisp font from resources.
        private static Font FindPixelFont()
        {
            try
            {
                foreach (var pt in Menu.GetComponentsInChildren<GBC.PixelText>(true))
                {
                    // Reads the PixelText's non-public defaultFont field through Harmony's
                    // Traverse. The first non-null font wins.
                    var f = Traverse.Create(pt).Field("defaultFont").GetValue<Font>();
                    if (f != null) return f;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pixel font lookup failed: " + e.Message); }
            // Also reached when the lookup throws or finds no font.
            return Resources.Load<Font>("fonts/pixel art fonts/marksman crisp/marksman (crisp)");
        }

        private void InitStyles()
        {
            // Everything is built on the first call and again if either the skin or the background
            // texture is missing.
            if (skin != null && texBg != null) return;

            var clear = new Color(0, 0, 0, 0);
            var redTint = new Color(Red.r, Red.g, Red.b, 0.15f);
            texBg = Tex(1, 1, (x, y) => Bg);
            texRed = Tex(1, 1, (x, y) => Red);
            texRedBright = Tex(1, 1, (x, y) => RedBright);
            // The dash pattern and scanlines repeat. The flat colors clamp.
            texDash = Tex(8, 1, (x, y) => x < 5 ? Red : clear, TextureWrapMode.Repeat);
            texScan = Tex(1, 3, (x, y) => y == 0 ? new Color(0, 0, 0, 0.22f) : clear, TextureWrapMode.Repeat);
            frame = FrameStyle(Red, clear);
            frameHover = FrameStyle(RedBright, redTint);
            frameFilled = FrameStyle(Red, Red);
            frameFilledHover = FrameStyle(RedBright, RedBright);
            // The menu's own back and continue arrows.
            texBack = Resources.Load<Texture>("art/ui/ascension/ascensionmenu_back");
            texContinue = Resources.Load<Texture>("art/ui/ascension/ascensionmenu_continue");
            // Blink at the same rate as the menu's own buttons.
            var blink = Resources.FindObjectsOfTypeAll<AscensionMenuBlinkEffect>()
                .FirstOrDefault(b => b.originalFrequency > 0f);
            // Keeps the 0.2-second default unless a blink effect with a positive frequency exists.
            if (blink != null) blinkFrequency = blink.originalFrequency;

            pixelFont = FindPixelFont();
            Plugin.Log.LogDebug("Menu font: " + (pixelFont != null
                ? string.Format("{0} (dynamic={1}, lineHeight={2})", pixelFont.name, pixelFont.dynamic, pixelFont.lineHeight)
                : "default"));
            // Works on a copy, so the default skin other GUI code uses is unchanged.
            skin = Instantiate(GUI.skin);
            if (pixelFont != null) skin.font = pixelFont;
            // Slim red scrollbar without arrow buttons.
            skin.verticalScrollbar = new GUIStyle
            {
                normal = { background = Tex(1, 1, (x, y) => redTint) },
                fixedWidth = 8f,
                margin = new RectOffset(6, 0, 0, 0)
            };
            skin.verticalScrollbarThumb = new GUIStyle
            {
                normal = { background = texRed },
                fixedWidth = 8f
            };
            // With no arrow buttons, the scrollbar is just the slim track and thumb.
            skin.verticalScrollbarUpButton = GUIStyle.none;
            skin.verticalScrollbarDownButton = GUIStyle.none;
            skin.settings.cursorColor = Red;
            skin.settings.selectionColor = new Color(Red.r, Red.g, Red.b, 0.4f);
            // Every label and text field draws with this one style, which BeginText sets up for
            // each call. Clipping keeps overflowing text inside its rect.
            text = new GUIStyle { font = pixelFont, richText = false, wordWrap = false, clipping = TextClipping.Clip };
        }
    }
}

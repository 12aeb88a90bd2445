/*
 * Draws a deck-building overlay with Unity's immediate-mode GUI on top of the ascension menu, but
 * only while the challenge or starter-deck screen is showing. Open reloads the config, builds the
 * card pool and restores the saved deck, items and totem. OnGUI then redraws the panel for every
 * GUI event, and Close can write the choices back through DeckLogic. The Cards, Items, Totem,
 * Decks and Settings pages share the deck list, the picked items, the totem and many caches.
 * DeckChanged, ExtrasChanged and RebuildPool refresh or clear that shared state whenever it
 * changes. Hover state is gathered during each Repaint and compared with the previous frame at the
 * end of DrawUI to drive the hover sound, the blinking highlight and the cursor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using DiskCardGame;
using UnityEngine;

namespace KCMDeckBuilder
{
    /// <summary>
    /// Layout is done by hand: Awake turns automatic GUI layout off, so every control gets an
    /// explicit Rect. Most rects come from R, which scales coordinates given in a 720-high layout
    /// by u, and everything is drawn under a whole-number GUI.matrix scale.
    /// </summary>
    internal class DeckBuilderUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the component that woke; the class never clears it.
        /// </summary>
        internal static DeckBuilderUI Instance;
        /// <summary>
        /// While this is null, OnDeckScreen is false, so OnGUI draws nothing and Update closes an
        /// open builder. FindPixelFont also searches its children for the menu font.
        /// </summary>
        internal static AscensionMenuScreens Menu;

        // Labels of the sort button, in DeckLogic.Sorts' order.
        private static readonly string[] SortLabels = DeckLogic.Sorts.Select(s => "SORT: " + s).ToArray();

        /// <summary>
        /// DrawFooter indexes this by the current page, so every Page value needs an entry; a
        /// missing key throws inside OnGUI and Fail closes the builder.
        /// </summary>
        private static readonly Dictionary<Page, string> PageHints = new Dictionary<Page, string>
        {
            { Page.Cards, "CLICK A CARD TO ADD IT, RIGHT-CLICK TO TAKE ONE OUT. HOVER IT TO READ ITS SIGILS.  ESC OR X TO GO BACK." },
            { Page.Items, "THE ITEMS YOUR RUN STARTS WITH. CLICK AN ITEM TO ADD IT, RIGHT-CLICK TO TAKE ONE OUT." },
            { Page.Totem, "A TOTEM READY FROM THE FIRST BATTLE. PICK A HEAD AND A BASE; CLICK AGAIN TO DROP ONE. HOVER A SIGIL TO READ IT." },
            { Page.Decks, "SAVE YOUR DECK UNDER A NAME, OR SHARE IT: COPY CODE PUTS IT IN YOUR CLIPBOARD, PASTE CODE LOADS ONE." },
            { Page.Settings, "CHANGES ARE SAVED RIGHT AWAY. DEFAULTS PUTS EVERY SETTING BACK (IT ASKS FIRST)." },
        };

        /// <summary>
        /// Shown in place of an item's own tip when the cursor is over the last item slot, whether
        /// or not that slot holds an item.
        /// </summary>
        private static readonly CardTip lastSlotTip = new CardTip("LAST SLOT", "",
            "If you take the Less Consumables challenge, you start with one item less: the one in this slot stays behind. Challenges are picked after this screen.");

        /// <summary>
        /// Index i is cast to SettingsTab in DrawSettings, so the order here must match that enum's
        /// values 0, 1 and 2.
        /// </summary>
        private static readonly string[] SettingsTabLabels = { "RULES", "RANDOM", "DISPLAY" };

        /// <summary>
        /// True between Open and Close; Update, OnGUI and DrawUI branch on it every frame.
        /// </summary>
        private bool open;
        /// <summary>
        /// Stored by its enum name in SaveView and parsed back in RestoreView.
        /// </summary>
        private Page page;

        // One appears under the title for each filter.
        private string[] filters = DeckLogic.BaseFilters;
        /// <summary>
        /// RestoreView may set any saved string here; the RebuildPool that follows in Open puts it
        /// back to "ALL" when it is not among the current filters.
        /// </summary>
        private string filter = "ALL";

        // Card name -> its pack.
        private Dictionary<string, string> packNames = new Dictionary<string, string>();
        /// <summary>
        /// Pack names, with packLabels as a parallel array of button captions; both start with the
        /// single entry "ALL" and are replaced by RebuildPool.
        /// </summary>
        private string[] packs = { "ALL" };
        private string[] packLabels = { "PACK: ALL" };
        /// <summary>
        /// Index into packs. RebuildPool and Open keep it in range by falling back to 0 when
        /// IndexOf returns -1.
        /// </summary>
        private int pack;

        /// <summary>
        /// Free text matched by DeckLogic.Matches; a change here invalidates visibleCache through
        /// the comparison in DrawGrid.
        /// </summary>
        private string search = "";
        /// <summary>
        /// Index into both SortLabels and DeckLogic.Sorts; the sort button cycles it and
        /// RestoreView accepts only values inside the array.
        /// </summary>
        private int sort;
        /// <summary>
        /// -1 never equals a real index, so it cannot look like a match before the first build of
        /// the list.
        /// </summary>
        private int visiblePack = -1, visibleSort = -1; // See DrawGrid.
        /// <summary>
        /// The filtered and sorted pool currently on the grid. Null forces a rebuild, which
        /// RebuildPool uses when the pool is replaced.
        /// </summary>
        private List<CardInfo> visibleCache;
        private string visibleFilter, visibleSearch;
        /// <summary>
        /// Handed to DeckLogic.Matches for reuse across frames and cleared by RebuildPool along
        /// with the pool.
        /// </summary>
        private Dictionary<CardInfo, string> searchCache = new Dictionary<CardInfo, string>();

        /// <summary>
        /// The builder's own pointer. Update feeds it whether anything is under the mouse, DrawUI
        /// draws it last, and Open and Close hand it over with Take.
        /// </summary>
        private readonly GameCursor cursor = new GameCursor();

        /// <summary>
        /// A method group passed as a Func allocates a new delegate each time, so DrawGrid creates
        /// this one and the click handler below only once.
        /// </summary>
        private Func<Rect, CardInfo, Click> cardTile; // Cached to avoid allocating.
        private Action<CardInfo, Click> cardClick;
        /// <summary>
        /// One generator is shared by Randomize, RandomItems and RandomTotem.
        /// </summary>
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Every card the rules currently allow. It is rebuilt by RebuildPool, which the grid,
        /// random decks, deck resolution and totem sigils all read.
        /// </summary>
        private List<CardInfo> pool = new List<CardInfo>();
        /// <summary>
        /// Names of starter cards from CardRules, read before the pool is built because the filter
        /// tabs and the search use them.
        /// </summary>
        private HashSet<string> starterNames = new HashSet<string>();
        private string message = "";
        /// <summary>
        /// Flash sets this 2.5 seconds ahead; DrawDeckStatus shows the message instead of the usual
        /// status until the unscaled time passes it.
        /// </summary>
        private float messageUntil;

        /// <summary>
        /// One scroll offset per scroll view, kept while switching pages so each list reopens where
        /// it was.
        /// </summary>
        private Vector2 poolScroll, deckScroll, savedScroll, itemScroll, tribeScroll, sigilScroll;

        /// <summary>
        /// Copies are repeated entries. Every change must go through DeckChanged (or SetDeck) so
        /// the badges, the validation error, the totals and the count text stay in step.
        /// </summary>
        private List<CardInfo> deck = new List<CardInfo>();
        /// <summary>
        /// Rebuilt by DeckChanged from the whole deck, so every card in the deck has a badge,
        /// including "x1" for a single copy.
        /// </summary>
        private readonly Dictionary<string, string> copyBadges = new Dictionary<string, string>(); // Card name -> "x2".

        // Names of the consumable items the run starts with, at most three.
        private List<string> startItems = new List<string>();
        /// <summary>
        /// Filled by LoadItems from RunStart.Items. startItems stores only names, which are matched
        /// against this list to find art and tips.
        /// </summary>
        private List<ConsumableItemData> itemChoices = new List<ConsumableItemData>();

        /// <summary>
        /// The sigils a totem base may use, taken from the pool by RebuildExtras; SetExtras and
        /// RebuildExtras drop a totem sigil that is not in this list.
        /// </summary>
        private List<AbilityInfo> sigilChoices = new List<AbilityInfo>();
        private string sigilSearch = "";
        /// <summary>
        /// The sigil grid's filtered list, with visibleSigilSearch as the text it was built for;
        /// null forces a re-filter.
        /// </summary>
        private List<AbilityInfo> visibleSigils;
        private string visibleSigilSearch;
        /// <summary>
        /// One cache for item, tribe and sigil tips. Tribe keys are boxed enums, which compare by
        /// value, and a tribe entry may hold null when the tribe has no tip.
        /// </summary>
        private readonly Dictionary<object, CardTip> extraTipCache = new Dictionary<object, CardTip>();
        /// <summary>
        /// Item name to "xN", rebuilt by ExtrasChanged for the picked items.
        /// </summary>
        private readonly Dictionary<string, string> itemBadges = new Dictionary<string, string>();

        // A totem (tribe + base sigil) makes every card of that tribe start with
        // the sigil. 0 is the vanilla "no tribe".
        private Tribe totemTribe;
        /// <summary>
        /// Every tribe offered as a totem head, from RunStart.Tribes.
        /// </summary>
        private List<Tribe> tribeChoices = new List<Tribe>();
        /// <summary>
        /// The totem counts only when both this and totemTribe are set, which is what TotemValue
        /// checks; a half-picked totem is kept while the player finishes it.
        /// </summary>
        private AbilityInfo totemSigil;

        /// <summary>
        /// These three label caches are cleared in RebuildExtras, so names from a rebuilt pool are
        /// looked up again.
        /// </summary>
        private readonly Dictionary<ConsumableItemData, string> itemLabels = new Dictionary<ConsumableItemData, string>();
        private readonly Dictionary<AbilityInfo, string> sigilLabels = new Dictionary<AbilityInfo, string>();
        private readonly Dictionary<Tribe, string> tribeLabels = new Dictionary<Tribe, string>();
        /// <summary>
        /// Fraction of a full card tile used for tribe and sigil tiles; it goes to TileGrid as size
        /// and into DrawTribeRow's own row count, which must match.
        /// </summary>
        private const float TotemTileSize = 0.75f;
        /// <summary>
        /// Static, so the lookup behind SquirrelCard is kept across instances once it succeeds.
        /// </summary>
        private static CardInfo squirrelCard;

        // Picked items and the totem as text under the deck.
        private string extrasText, itemsLine, totemLine;

        /// <summary>
        /// Name of the saved deck whose delete button was clicked once; the DELETE? button replaces
        /// the row's buttons until deletingUntil passes.
        /// </summary>
        private string deleting;
        private float deletingUntil;
        /// <summary>
        /// Which settings tab is open; it is not part of the remembered view.
        /// </summary>
        private SettingsTab settingsTab;
        /// <summary>
        /// The DEFAULTS button stays armed as RESET ALL? until this unscaled time.
        /// </summary>
        private float resetUntil;
        /// <summary>
        /// Filled by LoadSaved with the loaded deck's name, so saving again with the same name
        /// overwrites that entry.
        /// </summary>
        private string deckName = "";
        // Name -> deck code, as DeckStorage keeps them.
        private List<KeyValuePair<string, string>> savedDecks = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Keyed by the deck code text. It is cleared by RebuildPool because resolving names
        /// depends on which cards are in the pool; entries may contain nulls for names that did not
        /// resolve.
        /// </summary>
        private readonly Dictionary<string, List<CardInfo>> savedCardsCache = new Dictionary<string, List<CardInfo>>();
        /// <summary>
        /// Summary text per deck code; a code with no items and no totem is cached as null.
        /// </summary>
        private readonly Dictionary<string, string> savedExtrasCache = new Dictionary<string, string>();
        /// <summary>
        /// Saved-deck names in upper case, so ToUpperInvariant does not allocate a new string every
        /// frame.
        /// </summary>
        private readonly Dictionary<string, string> upperCache = new Dictionary<string, string>();
        /// <summary>
        /// Built tips per card; cleared by RebuildPool since a tip includes the card's pack.
        /// </summary>
        private readonly Dictionary<CardInfo, CardTip> tipCache = new Dictionary<CardInfo, CardTip>();

        // Pixel-drawn text boxes: the text is edited here and drawn with the
        // menu's bitmap font.
        private int textFocus, textCaret, textAnchor;
        /// <summary>
        /// textScroll is how far the focused box's text is shifted left, in the font's own units.
        /// textBlinkFrom is when the caret's blink cycle last restarted.
        /// </summary>
        private float textScroll, textBlinkFrom;
        /// <summary>
        /// textDragging lasts from a left press in a box until any mouse release. textSeen records
        /// that the focused box ran this frame, which EndTextBoxFrame checks.
        /// </summary>
        private bool textDragging, textSeen;
        /// <summary>
        /// Cleared at the start of every DrawPanel and set by SetHovered, so only a card under the
        /// cursor during this pass gets a tip.
        /// </summary>
        private CardInfo hovered;
        /// <summary>
        /// Takes precedence over hovered in DrawCardTip; used for items, tribes, sigils and the
        /// last-slot note.
        /// </summary>
        private CardTip hoverTip;
        /// <summary>
        /// The hovered cell in overlay units outside any scroll view, so the tip can be placed next
        /// to it.
        /// </summary>
        private Rect hoveredRect;
        /// <summary>
        /// Recomputed at the start of every DrawUI: the visible width and height in overlay units,
        /// and u, overlay units per layout unit.
        /// </summary>
        private float vw, vh, u;
        // The overlay is drawn at a whole-number scale; u turns the original
        // 720-high layout into overlay units.
        private float guiScale = 1f;
        private float blinkFrequency = 0.2f; // The game's menu blink; read from it in InitStyles.

        // The key under the cursor this frame and the last one; clipView is the
        // scroll view being drawn, so a tile scrolled out of it does not count.
        private int hoverKey, lastHoverKey;
        /// <summary>
        /// When the hover key last changed; BlinkOn counts the blink phase from this moment, so a
        /// newly hovered control starts lit.
        /// </summary>
        private float hoverSince;
        private Vector2 outerMouse; // Mouse in GUI units at the moment.
        /// <summary>
        /// Null outside scroll views. TileGrid, DrawDeckList and DrawSavedDecks set it around their
        /// scroll views, and Over and Label use it to ignore what lies outside.
        /// </summary>
        private Rect? clipView;

        // The menu's look, taken from the game: its pixel font and button art;
        // the colours are tints.
        private GUISkin skin;
        /// <summary>
        /// Null when no font was found, in which case the skin keeps Unity's default font.
        /// </summary>
        private Font pixelFont;
        private BitmapText pixelText; // The font drawn by the mod (null: Unity's)
        /// <summary>
        /// text is one shared style that Label, BeginText, Measure and WrappedHeight change in
        /// place (font size, colour, alignment). Callers that turn wordWrap on turn it off again
        /// afterwards.
        /// </summary>
        private GUIStyle text, frame, frameHover, frameFilled, frameFilledHover;
        /// <summary>
        /// One-pixel fills, the dash pattern and the scan-line pattern, all built once by
        /// InitStyles.
        /// </summary>
        private Texture2D texBg, texRed, texRedBright, texDash, texScan;
        /// <summary>
        /// The game's back and continue arrows from Resources. IconButton falls back to an "X"
        /// label when the icon is null, and FrameButton skips the arrow when texContinue is null.
        /// </summary>
        private Texture texBack, texContinue;
        /// <summary>
        /// Widths keyed by font size, then by string. The whole cache is dropped when u changes,
        /// since a width depends on the scale.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, float>> measureCache = new Dictionary<int, Dictionary<string, float>>();
        private float measureU;
        /// <summary>
        /// Keyed by size, width and text together; dropped when u changes, tracked by heightU.
        /// </summary>
        private readonly Dictionary<string, float> heightCache = new Dictionary<string, float>();
        private float heightU;
        /// <summary>
        /// Colours shared by the GUI styles, text and fills. Bg is also the ink on filled buttons
        /// and badges.
        /// </summary>
        private static readonly Color Red = new Color(0.8f, 0.16f, 0.19f);
        private static readonly Color RedDim = new Color(0.42f, 0.08f, 0.1f);
        private static readonly Color RedBright = new Color(1f, 0.32f, 0.34f);
        private static readonly Color Bg = new Color(0.075f, 0.06f, 0.07f, 1f);

        // --- Cards page ---------------------------------------------------------
        private void DrawSearchRow(float top, float leftW, float pad)
        {
            // The last item gives way to the ones before it (sort before pack).
            float x = Measure("SEARCH", 15) / u + 10f, sortW = 200f;
            // x is the label's width in layout units plus a 10-unit gap; the search box starts 6
            // units after it.
            Label(R(pad, top, x, 28f), "SEARCH", 15, RedDim, TextAnchor.MiddleLeft);
            // The sort button is pinned 200 units wide against the right edge of the left column,
            // so it keeps its place whatever the other controls need.
            float sortX = pad + leftW - sortW;
            if (FrameButton(R(sortX, top, sortW, 28f), SortLabels[sort], false, 15, false))
            {
                // Each click moves to the next sort and wraps back to the first after the last.
                sort = (sort + 1) % SortLabels.Length;
            }

            // packX is where the search box starts; 240 is its width when there is no pack button.
            float packX = pad + x + 6f, packW = 240f;
            // With only the "ALL" entry there is nothing to cycle, so no pack button is drawn.
            if (packs.Length > 1)
            {
                // The width the pack label wants: text plus 24 units of padding, capped at 300.
                float ideal = Mathf.Min(Measure(packLabels[pack], 15) / u + 24f, 300f);
                // The pack button sits its ideal width to the left of the sort button, but never
                // further left than 112 units past packX, which leaves the search box at least 100
                // units. Example: packX 100, sortX 700, ideal 180 gives max(212, 508) = 508.
                float start = Mathf.Max(packX + 100f + 12f, sortX - 12f - ideal);
                // The search box fills the space before the pack button, capped at 240. In the
                // example, min(240, 508 − 12 − 100) = 240.
                packW = Mathf.Min(240f, start - 12f - packX);
                // The button runs from start to 12 units before the sort button, 180 units in the
                // example. When start was pushed right by the minimum, the button is narrower than
                // its label wants.
                if (FrameButton(R(start, top, sortX - 12f - start, 28f), packLabels[pack], false, 15, false))
                {
                    // Cycles through the packs and wraps to "ALL" at index 0.
                    pack = (pack + 1) % packs.Length;
                }
            }

            // TextBox returns the edited text, which becomes the new search.
            search = TextBox(R(packX, top, packW, 28f), search, "NAME OR SIGIL");
        }

        // The filtered list is the main page's flicker source (it sorts and
        // lowercases a few hundred cards) and its filters are constant while the
        // player types; it changes only with the inputs kept in visibleCache.
        private void DrawGrid(Rect view)
        {
            // Rebuilt only when one of the four inputs differs from the values it was last built
            // with, or after something set visibleCache to null.
            if (visibleCache == null || visibleFilter != filter || visibleSearch != search
                || visiblePack != pack || visibleSort != sort)
            {
                // Lazy: nothing is filtered until DeckLogic.Sort's result is copied by ToList
                // below, so each rebuild scans the pool once.
                var filtered = pool.Where(c => DeckLogic.InPack(c, packs[pack], packNames)
                    && DeckLogic.Matches(c, filter, search, starterNames, searchCache));
                // The inputs are recorded right after the rebuild, so the next frame with the same
                // filter, search, pack and sort reuses the list.
                visibleCache = DeckLogic.Sort(filtered, DeckLogic.Sorts[sort]).ToList();
                visibleFilter = filter;
                visibleSearch = search;
                visiblePack = pack;
                visibleSort = sort;
            }

            // Both delegates are created on the first call and reused on every later frame.
            cardTile = cardTile ?? DrawTile;
            // A left click adds a copy through TryAdd; any other click result takes one copy out.
            cardClick = cardClick ?? ((card, click) => { if (click == Click.Add) TryAdd(card); else RemoveOne(card); });
            // TileGrid calls the click handler only after its scroll view is closed, so changing
            // the deck here does not disturb the loop over visibleCache.
            TileGrid(view, visibleCache, ref poolScroll, cardTile, cardClick);
        }

        // Left-click adds a card, right-click removes one.
        private Click DrawTile(Rect r, CardInfo c)
        {
            // The key uses the card's name, not its position, so moving between tiles of two cards
            // with the same name does not count as a new hover.
            bool over = Hover(r, Key(Kind.Card, c.name, false, r));
            // Records the card for DrawCardTip along with its rectangle on screen.
            if (over) SetHovered(c, r);
            // The click is read before the face is drawn; the invisible button in TileClick takes
            // the click either way.
            Click click = TileClick(r, over);
            string badge;
            // When the game's card renderer is usable, the real card face is drawn; otherwise a
            // frame, the portrait and the name stand in for it.
            if (CardFace.Available)
            {
                // A hovered card grows 3 units on each side, 5 upward and 4 downward (height + 9),
                // so it looks lifted.
                Rect card = over ? new Rect(r.x - 3f * u, r.y - 5f * u, r.width + 6f * u, r.height + 9f * u) : r;
                // A card that fails to render is reported and drawn as an empty frame instead, so
                // one bad card does not end the frame.
                try { CardFace.Draw(card, c); }
                catch (Exception e) { CardFace.Report(c, "card face", e); GUI.Box(r, GUIContent.none, frame); }
            }
            else
            {
                // Fallback tile: the portrait fills the top half with an 8-unit margin and the
                // name sits a little lower than the middle.
                GUI.Box(r, GUIContent.none, frame);
                DrawPortrait(new Rect(r.x + 8f, r.y + 8f, r.width - 16f, r.height * 0.5f), c);
                Label(new Rect(r.x, r.y + r.height * 0.55f, r.width, 30f * u), CardFace.Name(c), 13, Red, TextAnchor.MiddleCenter);
            }
            // Only cards already in the deck have a badge, so this shows their copy count on the
            // tile.
            if (copyBadges.TryGetValue(c.name, out badge)) DrawCopyBadge(r, badge);
            return click;
        }

        private void TryAdd(CardInfo c)
        {
            // CannotAdd returns a message when the deck's rules forbid another copy, or null when
            // the card may be added.
            string error = DeckLogic.CannotAdd(deck, c);
            if (error != null) { Flash(error); return; }  // A flash, not a click.
            // Added at the end of the list, so the deck panel shows cards in the order they were
            // picked.
            deck.Add(c);
            DeckChanged();
            CommandLineTextDisplayer.PlayCommandLineClickSound();
        }

        private void RemoveOne(CardInfo c)
        {
            // Takes out the last copy with that name, so earlier copies keep their places; nothing
            // happens when the card is not in the deck.
            int index = deck.FindLastIndex(d => d.name == c.name); if (index < 0) return;
            deck.RemoveAt(index); DeckChanged(); CommandLineTextDisplayer.PlayCommandLineClickSound();
        }

        /// <summary>
        /// Both the challenge screen and the starter-deck screen count, so the builder stays open
        /// when the menu moves between them.
        /// </summary>
        private bool OnDeckScreen => Menu != null && Menu.isActiveAndEnabled
            && (Menu.CurrentScreen == AscensionMenuScreens.Screen.SelectChallenges
             || Menu.CurrentScreen == AscensionMenuScreens.Screen.StarterDeckSelect);

        // --- Lifecycle ----------------------------------------------------------
        private void Awake() { Instance = this; useGUILayout = false; }

        private void Update()
        {
            // An exception here goes to Fail, which logs it and closes the builder.
            try
            {
                if (open)
                {
                    // The cursor follows what is under it while the builder is open.
                    cursor.Update(lastHoverKey != 0);
                    // Leaving the deck screens or pressing Escape closes without saving, which
                    // matches the CANCEL button.
                    if (!OnDeckScreen || Input.GetKeyDown(KeyCode.Escape)) { Close(save: false); return; }
                }
                else if (cursor.PointerForced && !OnDeckScreen)
                {
                    // When the builder is closed, the fallback button may have forced the pointer;
                    // once the deck screens are left, it is released and the hover key reset.
                    cursor.SetPointer(false);
                    lastHoverKey = 0;
                }
            }
            catch (Exception e) { Fail(e); }
        }

        private void OnGUI()
        {
            // While the menu's own button is patched in, the fallback button
            // stays hidden.
            if (!open && OpenButtonPatch.Added) return;
            // Nothing is drawn away from the deck screens, not even the fallback button.
            if (!OnDeckScreen) return;
            // Unity throws ExitGUIException on purpose to end a GUI pass early, so that one is let
            // through while any other exception closes the builder.
            try { DrawUI(); }
            catch (Exception e) when (!(e is ExitGUIException)) { Fail(e); }
        }

        /// <summary>
        /// Only the first three errors are logged, so a failure that repeats every frame does not
        /// flood the log; every failure still closes the builder.
        /// </summary>
        private int errorsLogged;
        private void Fail(Exception e)
        {
            // The post-increment compares the old count, so errors 0, 1 and 2 are logged.
            if (errorsLogged++ < 3) Plugin.Log.LogError("Deck builder error, closing it: " + e);
            // Resets the scale so whatever is drawn after the failure in this pass is not scaled.
            GUI.matrix = Matrix4x4.identity;
            // Close(save: false) is tried first; if it throws as well, open is cleared directly so
            // drawing stops.
            try { if (open) Close(save: false); }
            catch { open = false; } // Closing touches the save; make sure the UI at least stops.
        }

        private void DrawUI()
        {
            // InitStyles returns at once after its first successful run.
            InitStyles();
            GUI.skin = skin;
            // Integer scale so the original pixels stay whole.
            guiScale = Mathf.Max(1f, Mathf.Floor(Screen.height / 700f));
            // Example: a 1440-high screen gives guiScale floor(1440 / 700) = 2, so vh = 720 and u
            // = 1. A 1080-high screen gives guiScale 1, vh = 1080 and u = 1.5.
            vw = Screen.width / guiScale; // Visible extent in overlay units.
            vh = Screen.height / guiScale;
            u = vh / VirtualHeight;
            // From here on, every Rect is in overlay units and GUI.matrix multiplies them by
            // guiScale into screen pixels.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                new Vector3(guiScale, guiScale, 1f));
            // Taken before any scroll view begins, because inside one Event.current.mousePosition
            // becomes content-local; Over needs the position outside.
            outerMouse = Event.current.mousePosition;
            // Starts each pass outside any scroll view, in case an earlier pass ended inside one
            // because of an exception.
            clipView = null;
            bool repaint = Event.current.type == EventType.Repaint;
            // Controls register their key only during Repaint, so hoverKey is reset only then;
            // other events leave the last frame's value.
            if (repaint) hoverKey = 0; // Keys are only registered during Repaint.
            if (open)
            {
                DrawPanel();
            }
            else
            {
                DrawFallbackButton(); // Only while the menu's own button is not patched.
            }
            // Text boxes mark themselves as seen while drawing, so this check can drop focus from
            // a box that was not drawn this frame.
            if (repaint) EndTextBoxFrame();
            if (!repaint) return;
            // The hover key changed since the last Repaint: the cursor moved onto something new or
            // off everything.
            if (hoverKey != lastHoverKey)
            {
                // The click plays only when moving onto something, not when leaving to empty
                // space, and only while the HoverSound setting is on.
                if (hoverKey != 0 && Plugin.HoverSound.Value) CommandLineTextDisplayer.PlayCommandLineClickSound();
                lastHoverKey = hoverKey;
                // Restarts the blink, so the newly hovered control is lit first.
                hoverSince = Time.unscaledTime;
                // With the builder closed, only the fallback button moves the pointer.
                if (!open) cursor.SetPointer(hoverKey != 0);
            }
            // Last of the builder's drawings, on top of cards and buttons.
            if (open) cursor.Draw(lastHoverKey != 0);
        }

        private const string CustomTitle = "BUILD CUSTOM DECK";

        private void DrawFallbackButton()
        {
            // True when the saved starter deck is this mod's custom deck; the button caption then
            // says it is selected.
            bool mine = AscensionSaveData.Data.currentStarterDeck == Plugin.CustomDeckId;
            // Centred in layout units: half the layout width (vw / u) minus half the button's 300
            // width.
            if (FrameButton(R(vw / u / 2f - 150f, 116f, 300f, 34f), mine ? "CUSTOM DECK [SELECTED]" : CustomTitle, false, 16, false))
                Open();
        }

        internal void Open()
        {
            // Times the whole open for the debug log, including the part spent on rules and lists.
            Stopwatch all = Stopwatch.StartNew();
            // Re-reads the config file so edits made while the game runs count before the pool and
            // deck are built.
            Plugin.Instance.Config.Reload(); // A file edited while the game is running counts now.
            // RestoreView sets the page, filter, sort and search now, but hands back the pack
            // name, since the pack index has meaning only after RebuildPool replaces packs.
            string savedPack = Plugin.RememberView.Value ? RestoreView() : null;
            // Builds the pool, filters, packs and the item and totem choices that the steps below
            // check against.
            RebuildPool();
            // A saved pack that no longer exists gives IndexOf −1, and Max turns that into 0,
            // "ALL".
            if (savedPack != null) pack = Mathf.Max(0, Array.IndexOf(packs, savedPack));
            // Time up to here: config, view and pool building.
            double resolved = all.Elapsed.TotalMilliseconds;
            // Names that do not resolve in the pool come back as null and are dropped here without
            // a message.
            SetDeck(DeckLogic.Resolve(DeckCode.ParseList(Plugin.Deck.Value), pool).Where(c => c != null).ToList());
            // Runs after RebuildPool because SetExtras keeps only items in itemChoices and sigils
            // in sigilChoices, which RebuildExtras has just loaded.
            SetExtras(DeckCode.ParseList(Plugin.Items.Value), Plugin.Totem.Value);
            // The saved decks are read fresh each time the builder opens.
            savedDecks = DeckStorage.LoadSavedDecks();
            // Hands the pool and the pack names to DeckStorage each time the builder opens.
            DeckStorage.WriteCardList(pool, packNames);
            // Without the remembered view, the builder always opens on the Cards page.
            if (!Plugin.RememberView.Value) page = Page.Cards;
            open = true;
            Plugin.Log.LogDebug(string.Format(
                "Deck builder opened in {0:0.0} ms ({1} cards; rules and lists {2:0.0} ms).",
                all.Elapsed.TotalMilliseconds, pool.Count, resolved));
            CommandLineTextDisplayer.PlayCommandLineClickSound();
            // Takes the cursor over while open; Close hands it back with Take(false).
            cursor.Take(true);
            // Cleared so the first frame counts whatever is under the mouse as a new hover.
            lastHoverKey = hoverKey = 0;
        }

        private void Close(bool save)
        {
            // The view is saved on every close, saved or cancelled, while RememberView is on.
            if (Plugin.RememberView.Value) SaveView();
            if (save)
            {
                // Only SAVE reaches here; cancel, Escape, errors and START WITH THIS DECK all
                // close with save false.
                DeckLogic.SaveDeck(deck, startItems, TotemValue);
                Plugin.Log.LogInfo("Deck saved: " + Plugin.Deck.Value
                    + (extrasText != null ? " (" + extrasText + ")" : ""));
            }
            // Dropping the hover state and text focus makes sure nothing from this session reacts
            // when the builder opens again.
            open = false;
            hovered = null;
            hoverTip = null;
            cursor.Take(false);
            lastHoverKey = hoverKey = 0;
            textFocus = 0;
        }

        // Rule settings are read when the pool is built, so it is rebuilt on
        // open and on rule changes.
        private void RebuildPool()
        {
            // Starter names are read first; the filter tabs and the search use them.
            starterNames = CardRules.StarterCardNames();
            // Card art and every cache that depends on the old pool are dropped before the new
            // pool is read.
            CardFace.ClearCache();
            // The grid cache may hold cards from the old pool, so setting it to null makes the
            // next DrawGrid rebuild it.
            visibleCache = null; // Its cards may not be in the new pool.
            tipCache.Clear();
            savedCardsCache.Clear();
            searchCache.Clear();
            pool = CardRules.CardPool();
            // Filters depend on the pool; a filter that no longer exists falls back to "ALL".
            filters = DeckLogic.Filters(pool);
            if (Array.IndexOf(filters, filter) < 0) filter = "ALL";
            // Keep the group that was picked when it still exists.
            string current = packs[pack];
            packNames = DeckLogic.PackNames(pool);
            packs = DeckLogic.Packs(packNames);
            packLabels = packs.Select(p => "PACK: " + p).ToArray();
            // Missing pack: IndexOf gives −1 and Max makes it 0, "ALL".
            pack = Mathf.Max(0, Array.IndexOf(packs, current));
            // Items, totem sigils and tribes are reloaded last because the totem sigils come from
            // the new pool.
            RebuildExtras();
        }

        // "page|filter|sort|pack|search" on one line.
        private void SaveView()
        {
            // Pipes are removed from the search text so it cannot add fields to what RestoreView
            // splits; the other fields are written as they are.
            Plugin.LastView.Value = string.Join("|", new[] { page.ToString(), filter, sort.ToString(), packs[pack],
                search.Replace("|", "") });
        }

        // Applies the page, filter, sort and search; the pack is returned and
        // applied once the pool is rebuilt.
        private string RestoreView()
        {
            // Expects the five fields written by SaveView, in the same order.
            string[] saved = Plugin.LastView.Value.Split('|');
            // A value with fewer fields restores nothing and returns no pack.
            if (saved.Length < 5) return null;
            // Enum.IsDefined with a string needs the exact member name, so an unknown page keeps
            // the current one instead of throwing in Parse.
            if (Enum.IsDefined(typeof(Page), saved[0]))
                page = (Page)Enum.Parse(typeof(Page), saved[0]);
            // Taken as it is; the RebuildPool that follows in Open resets it when it is not a
            // current filter.
            filter = saved[1];
            int parsed;
            // Only a whole number inside the sort list is accepted; anything else keeps the
            // current sort.
            if (int.TryParse(saved[2], out parsed) && parsed >= 0 && parsed < SortLabels.Length) sort = parsed;
            // Any fields after the fifth are ignored.
            search = saved[4];
            // Returned rather than applied: Open looks it up after RebuildPool.
            return saved[3];
        }

        /// <summary>
        /// Messages are shown in upper case for 2.5 seconds; a new flash replaces the old one and
        /// restarts the time.
        /// </summary>
        private void Flash(string msg) { message = msg.ToUpperInvariant(); messageUntil = Time.unscaledTime + 2.5f; }

        // --- Drawing ------------------------------------------------------------

        private void DrawPanel()
        {
            // The panel's width in layout units: 1280 when vw = 1280 and u = 1, wider on wider
            // screens, with the same 720 height.
            float lw = vw / u; // Panel in the original 1280-wide layout.
            // Covers the whole overlay, so the menu underneath is hidden.
            GUI.DrawTexture(new Rect(0f, 0f, vw, vh), texBg);
            // Dashed lines frame the title bar above and below.
            Dash(R(0f, 12f, lw, 2f));

            // Title with a back button.
            if (IconButton(R(30f, 24f, 36f, 36f), texBack)) Close(save: false);
            // Centred across the whole width; the back icon and the page buttons sit at its ends.
            Label(R(0f, 22f, lw, 40f), "BUILD YOUR DECK", 30, Red, TextAnchor.MiddleCenter);
            // Rightmost first: SETTINGS, TOTEM, ITEMS.
            if (FrameButton(R(lw - 24f - 150f, 27f, 150f, 32f), page == Page.Settings ? "CARDS" : "SETTINGS", false, 15, false))
                page = page == Page.Settings ? Page.Cards : Page.Settings;
            // The TOTEM button sits 12 units left of the 150-wide SETTINGS button. Clicking the
            // button of the current page goes back to Cards.
            if (FrameButton(R(lw - 24f - 150f - 12f - 130f, 27f, 130f, 32f), page == Page.Totem ? "CARDS" : "TOTEM", false, 15, false))
                page = page == Page.Totem ? Page.Cards : Page.Totem;
            // The ITEMS button sits 12 units left of TOTEM: lw − 24 − 150 − 24 − 260 is the same
            // as lw − 24 − 150 − 12 − 130 − 12 − 130.
            if (FrameButton(R(lw - 24f - 150f - 24f - 260f, 27f, 130f, 32f), page == Page.Items ? "CARDS" : "ITEMS", false, 15, false))
                page = page == Page.Items ? Page.Cards : Page.Items;
            Dash(R(0f, 70f, lw, 2f));

            // The deck panel on the right keeps 330 units; the left column gets the rest, minus 72
            // units of padding.
            float rightW = 330f, leftW = lw - rightW - 72f;
            const float pad = 24f;

            // y is where the row under the title starts; viewY moves down past the filter and
            // search rows on the Cards page.
            float y = 84f, viewY = y;
            if (page == Page.Cards)
            {
                // Filters as wide as their text.
                float fx = 24f;
                // One tab per filter, laid out left to right as wide as its text (at least 60
                // units) with 8-unit gaps; the row does not wrap.
                foreach (string f in filters)
                {
                    float w = Mathf.Max(60f, Measure(f, 16) / u + 24f);
                    if (TabButton(R(fx, y, w, 28f), f, f == filter)) filter = f;
                    fx += w + 8f;
                }
                // 40 units for the filter row, then 38 for the search row.
                viewY += 40f;

                DrawSearchRow(viewY, leftW, pad);
                viewY += 38f;
            }

            Rect view = R(pad, viewY, leftW, 0f);
            // The content area reaches 92 layout units above the bottom, which leaves room for the
            // footer.
            view.height = vh - view.y - 92f * u;
            // Cleared before the page is drawn, so only what is under the cursor this pass gets a
            // tip.
            hovered = null;
            hoverTip = null;
            // Exactly one page's content is drawn into the same view rectangle.
            switch (page)
            {
                case Page.Decks:
                    DrawSavedDecks(view); break;
                case Page.Settings:
                    DrawSettings(view); break;
                case Page.Items:
                    DrawItems(view); break;
                case Page.Totem:
                    DrawTotem(view); break;
                default:
                    // Page.Cards lands here.
                    DrawGrid(view); break;
            }

            // The footer and the deck panel are drawn on every page.
            DrawFooter(leftW, pad);
            DrawDeckPanel(lw, rightW, pad, y);
            DrawCardTip(); // On top: the panel covers the hovered cell's right edge.
            // Scan lines over the window.
            GUI.DrawTextureWithTexCoords(new Rect(0f, 0f, vw, vh), texScan,
                new Rect(0f, 0f, 1f, vh / 3f));
        }

        private void DrawFooter(float leftW, float pad)
        {
            // The footer is placed in overlay units directly, measured from the bottom edge.
            Dash(new Rect(0f, vh - 84f * u, vw, 2f * u));
            Rect area = new Rect(pad * u, vh - 76f * u, (leftW + pad) * u, 70f * u);
            // Wrapping is on only for this label, because the shared text style is reused by every
            // other label.
            text.wordWrap = true;
            Label(area, PageHints[page], 14, RedDim, TextAnchor.UpperLeft);
            text.wordWrap = false;
        }

        // --- Deck ---------------------------------------------------------------
        private void SetDeck(List<CardInfo> cards) { deck = cards; DeckChanged(); }

        private void DeckChanged()
        {
            // Every card gets a badge, even single copies: two "Stoat" entries give
            // copyBadges["Stoat"] = "x2", and a lone card gets "x1".
            copyBadges.Clear();
            foreach (var group in deck.GroupBy(c => c.name)) copyBadges[group.Key] = "x" + group.Count();
            // Validate returns a message or null; the upper-case copy is shown in the status line
            // and also blocks START WITH THIS DECK.
            deckError = DeckLogic.Validate(deck)?.ToUpperInvariant();
            deckTotals = DeckLogic.Totals(deck); // Summed once, not per frame.
            // A MaxCards of 0 means no limit.
            int max = Plugin.MaxCards.Value;
            // Example: MaxCards 20 and 5 cards give "5/20"; MaxCards 0 gives "5".
            deckCountText = max > 0 ? deck.Count + "/" + max : deck.Count.ToString();
            // A full deck turns the count bright; it is not what stops adding, which CannotAdd
            // decides.
            deckFull = max > 0 && deck.Count >= max;
        }

        private void DrawDeckPanel(float lw, float rightW, float pad, float y)
        {
            // The panel's left edge: it ends pad units before the right edge of the layout.
            float rx = lw - rightW - pad;
            Rect panel = R(rx, y, rightW, 0f);
            // The panel reaches 96 layout units above the bottom, which keeps it clear of the
            // footer's dash line.
            panel.height = vh - panel.y - 96f * u;
            GUI.Box(panel, GUIContent.none, frame);

            // Title and count share one rectangle: the title is aligned left and the count right.
            Label(R(rx + 14f, y + 8f, rightW - 28f, 28f), "YOUR DECK", 22, Red, TextAnchor.MiddleLeft);
            Label(R(rx + 14f, y + 8f, rightW - 28f, 28f), deckCountText, 22, deckFull ? RedBright : RedDim, TextAnchor.MiddleRight);
            Dash(R(rx + 14f, y + 42f, rightW - 28f, 2f));

            Rect list = R(rx + 8f, y + 52f, rightW - 16f, 0f);
            list.height = panel.yMax - list.y - (262f * u); // Room for the status, buttons and save.
            DrawDeckList(list);

            // The hint is drawn over the empty list area while the deck has no cards.
            if (deck.Count == 0)
            {
                Label(R(rx + 14f, y + 60f, rightW - 28f, 60f), "EMPTY.\nPICK CARDS ON THE LEFT.", 14, RedDim, TextAnchor.UpperLeft);
            }

            // Buttons next to the panel's bottom edge.
            float bottomY = panel.yMax / u - 180f;
            // Both are measured from the same baseline, 180 layout units above the panel's bottom:
            // the status above it, the buttons below.
            DrawDeckStatus(rx + 14f, rightW - 28f, bottomY);
            DrawDeckButtons(rx + 14f, rightW - 28f, bottomY);
        }

        const float VirtualHeight = 720f; // Height of the original layout.

        string deckError;
        string deckTotals;                // Numbers under the deck, for easier building.
        string deckCountText; // "5", or "5/30" when the deck limit is on.
        bool deckFull;
        float clearUntil; // First click confirms, second one clears.

        private void DrawDeckList(Rect list)
        {
            // 54 units per row, of which 48 are drawn, leaving a 6-unit gap.
            float row = 54f * u;
            // The content is 20 units narrower than the list, which leaves room for the scrollbar.
            Rect content = new Rect(0f, 0f, list.width - 20f * u, deck.Count * row);
            // Labels and hovers inside the list are checked against the list's bounds while it
            // scrolls.
            clipView = list;
            deckScroll = GUI.BeginScrollView(list, deckScroll, content);
            // Only the rows in view are drawn. Example: scroll 100, height 300 and row 54 draw
            // rows floor(100/54) = 1 through ceil(400/54) = 8, capped at the last card.
            int last = Mathf.Min(deck.Count - 1, Mathf.CeilToInt((deckScroll.y + list.height) / row));
            for (int i = Mathf.Max(0, Mathf.FloorToInt(deckScroll.y / row)); i <= last; i++)
            {
                CardInfo c = deck[i];
                // Positions are in the scroll view's content space, so row i starts at i × row
                // whatever the scroll.
                Rect line = new Rect(0f, i * row, content.width, row - 6f * u);
                // Over also checks the unscrolled mouse against the list, so a row scrolled out of
                // view cannot light up.
                bool over = Over(line);
                if (over) GUI.Box(line, GUIContent.none, frameHover);
                Rect img = new Rect(line.x + 4f * u, line.y + 2f * u, 55f * u, 45f * u);
                // The portrait box is drawn first, then the frame over it.
                DrawPortraitBox(img, c);
                GUI.Box(img, GUIContent.none, frame);
                Rect name = new Rect(line.x + 68f * u, line.y, 190f * u, line.height);
                Label(name, CardFace.Name(c), 15, over ? RedBright : Red, TextAnchor.MiddleLeft);
                // Removes this exact entry, not the last copy by name. The loop stops because the
                // indexes after i have shifted; EndScrollView still runs after the loop.
                if (IconButton(new Rect(line.xMax - 30f * u, line.y + 6f * u, 26f * u, 26f * u), texBack))
                { deck.RemoveAt(i); DeckChanged(); break; }
            }
            GUI.EndScrollView();
            clipView = null;
        }

        private void DrawDeckStatus(float x, float w, float bottom)
        {
            // Priority: a flash message while it lasts, then the deck's validation error, then the
            // ready text.
            string status = "DECK READY.";
            Color color = Red;
            if (Time.unscaledTime < messageUntil) { status = message; color = RedBright; }
            else if (deckError != null) { status = deckError; color = RedDim; }

            // Two lines when the sentence is too long for one, in place of the totals.
            bool wide = Measure(status, 14) / u > w;
            // The totals line is left out when the status needs two lines, since the status then
            // takes its place.
            if (deck.Count > 0 && !wide) Label(R(x, bottom - 30f, w, 26f), deckTotals, 15, RedDim, TextAnchor.MiddleLeft);

            // Under the deck: the items above the totem.
            float extras = bottom - 56f;
            // The totem line goes in the lower extras line; the items line is drawn above it.
            if (totemLine != null)
            {
                // When the totem line is too wide, the "TOTEM: " prefix is dropped to make it fit.
                string line = Measure(totemLine, 14) / u > w ? totemLine.Replace("TOTEM: ", "") : totemLine;
                Label(R(x, extras, w, 24f), line, 14, Red, TextAnchor.MiddleLeft);
                // The items line moves up 22 units, above the totem line.
                extras -= 22f;
            }
            if (itemsLine != null) Label(R(x, extras, w, 24f), itemsLine, 14, Red, TextAnchor.MiddleLeft);

            // A long status wraps into a 60-unit box that starts where the totals would be, taking
            // two lines.
            text.wordWrap = wide;
            Label(wide ? R(x, bottom - 30f, w, 60f) : R(x, bottom, w, 30f), status, 14, color, TextAnchor.MiddleLeft);
            text.wordWrap = false;
        }

        private void DrawDeckButtons(float x, float w, float bottom)
        {
            // Three buttons with two 8-unit gaps fill the width.
            float third = (w - 16f) / 3f;
            if (FrameButton(R(x, bottom + 36f, third, 32f), "RANDOM", false, 15, false)) Randomize();
            // The middle button switches between the Decks page and Cards, labelled with where it
            // leads.
            if (FrameButton(R(x + 8f + third, bottom + 36f, third, 32f), page == Page.Decks ? "CARDS" : "DECKS", false, 15, false)) page = page == Page.Decks ? Page.Cards : Page.Decks;
            // Clearing needs two clicks within 3 seconds; the label changes to SURE? meanwhile.
            bool confirming = Time.unscaledTime < clearUntil;
            if (FrameButton(R(x + 16f + third * 2f, bottom + 36f, third, 32f), confirming ? "SURE?" : "CLEAR", confirming, 15, false))
            { if (!confirming) { if (deck.Count > 0) clearUntil = Time.unscaledTime + 3f; } else { clearUntil = 0f; deck.Clear(); DeckChanged(); } }

            float half = (w - 8f) / 2f;
            // Both buttons close the builder; only SAVE writes the deck, items and totem.
            if (FrameButton(R(x, bottom + 74f, half, 32f), "CANCEL", false, 15, false)) Close(save: false);
            if (FrameButton(R(x + 8f + half, bottom + 74f, half, 32f), "SAVE", false, 15, false)) Close(save: true);
            // The primary button, with the menu's continue arrow drawn at its right.
            if (FrameButton(R(x, bottom + 116f, w, 44f), "START WITH THIS DECK", true, 17, true))
            {
                // An invalid deck only flashes the reason; the run does not start.
                if (deckError != null) { Flash("Invalid deck: " + deckError); return; }
                StartWithDeck();
            }
        }

        private void Randomize()
        {
            // RandomDeck returns null when the pool cannot fill a deck.
            List<CardInfo> picked = DeckLogic.RandomDeck(pool, rng);
            if (picked == null) { Flash("Not enough unlocked cards to randomize."); return; }
            SetDeck(picked);
            // Returns to the Cards page so the new deck is seen next to the grid.
            page = Page.Cards;
        }

        private void StartWithDeck()
        {
            // The builder is closed without saving; the deck, items and totem are then handed to
            // DeckLogic.StartWithDeck directly.
            Close(save: false);
            DeckLogic.StartWithDeck(deck, startItems, TotemValue);
        }

        // --- Items and totem ----------------------------------------------------
        // The labels are cached: they are drawn every frame.
        private string ItemLabel(ConsumableItemData i)
        {
            // Computed on the first request and served from the cache afterwards, until
            // RebuildExtras clears it.
            string label;
            if (!itemLabels.TryGetValue(i, out label)) itemLabels[i] = label = RunStart.ItemName(i);
            return label;
        }

        private string SigilLabel(AbilityInfo a)
        {
            // Upper-cased once here rather than on every frame the label is drawn.
            string label;
            if (!sigilLabels.TryGetValue(a, out label))
                sigilLabels[a] = label = DeckLogic.AbilityName(a.ability).ToUpperInvariant();
            return label;
        }

        private string TribeLabel(Tribe t)
        {
            string label;
            // Keyed by the Tribe value; cleared with the other labels in RebuildExtras.
            if (!tribeLabels.TryGetValue(t, out label)) tribeLabels[t] = label = RunStart.TribeName(t).ToUpperInvariant();
            return label;
        }

        /// <summary>
        /// Null unless both a tribe and a sigil are picked, so a half-built totem is never saved,
        /// shared or started with.
        /// </summary>
        private string TotemValue => totemTribe == Tribe.None || totemSigil == null ? null : RunStart.TotemText(totemTribe, totemSigil);

        // Everything a deck code keeps.
        private DeckSpec CurrentSpec() => new DeckSpec { Cards = deck.Select(c => c.name).ToList(), Items = startItems.ToList(), Totem = TotemValue };

        // Item slots the run starts with: the Less Consumables challenge takes
        // one away.
        private static int ItemSlots()
        {
            // Example: MaxItems 3 with one Less Consumables challenge active gives 2; it never
            // goes below 0. Any exception falls back to the full count.
            try { return Mathf.Max(0, RunStart.MaxItems - AscensionSaveData.Data.GetNumChallengesOfTypeActive(AscensionChallenge.LessConsumables)); }
            catch { return RunStart.MaxItems; }
        }

        private void RebuildExtras()
        {
            // Items come first; LoadItems flashes when picked items disappeared.
            LoadItems();
            // The base sigils depend on the pool, which is why this runs at the end of
            // RebuildPool.
            sigilChoices = RunStart.TotemSigils(pool);
            tribeChoices = RunStart.Tribes();
            // Forces the sigil grid to re-filter against the new choices.
            visibleSigils = null;
            // Tips and labels may describe items, tribes or sigils that changed, so all of them
            // are looked up again.
            extraTipCache.Clear();
            itemLabels.Clear();
            sigilLabels.Clear();
            tribeLabels.Clear();
            // A picked base sigil that is no longer offered is dropped; the tribe is kept, so the
            // totem becomes half-picked.
            if (totemSigil != null && !sigilChoices.Contains(totemSigil)) totemSigil = null; // An option that is gone.
            // Refreshes the badges and summary lines after the changes above.
            ExtrasChanged();
        }

        private void LoadItems()
        {
            // Picked names are matched by item name against this new list.
            itemChoices = RunStart.Items();
            int before = startItems.Count;
            // Drops every picked item whose name no longer matches an offered item, including
            // every copy of it.
            startItems.RemoveAll(n => !itemChoices.Exists(i => i.name == n)); // An option that is gone.
            // Tells the player how many were removed; nothing is shown when none were.
            if (startItems.Count < before) Flash(string.Format("Removed {0} item(s) that aren't available.", before - startItems.Count));
            ExtrasChanged();
        }

        // Picked by a code or a saved deck: only offered items and sigils are
        // allowed, everything else is dropped (and counted).
        private int SetExtras(List<string> items, string totem)
        {
            // Unknown names are dropped, then only the first MaxItems kept. Example: five names,
            // one unknown, MaxItems 3 keeps three and counts two as dropped.
            startItems = items.Where(n => itemChoices.Exists(i => i.name == n)).Take(RunStart.MaxItems).ToList();
            // Counts both the unknown names and those cut by the limit.
            int dropped = items.Count - startItems.Count;
            // The totem is cleared first, so a code without one removes the current totem.
            totemTribe = Tribe.None; totemSigil = null;
            if (!string.IsNullOrEmpty(totem))
            {
                Tribe tribe; AbilityInfo sigil;
                // Kept only when the text parses and the sigil is among the offered bases;
                // otherwise it adds one to the dropped count.
                if (RunStart.ParseTotem(totem, out tribe, out sigil) && sigilChoices.Contains(sigil)) { totemTribe = tribe; totemSigil = sigil; }
                else dropped++;
            }
            ExtrasChanged();
            // The caller adds this to the count of dropped cards for its message.
            return dropped;
        }

        private void ExtrasChanged()
        {
            // Same "xN" counting as the deck's copy badges, keyed by item name.
            itemBadges.Clear();
            foreach (var group in startItems.GroupBy(n => n)) itemBadges[group.Key] = "x" + group.Count();
            var parts = new List<string>();
            // Example: two items and a totem give parts "2 ITEMS" and "TOTEM: <tribe> + <sigil>",
            // joined with three spaces in extrasText.
            if (startItems.Count > 0) parts.Add(startItems.Count == 1 ? "1 ITEM" : startItems.Count + " ITEMS");
            if (TotemValue != null) parts.Add("TOTEM: " + TribeLabel(totemTribe) + " + " + SigilLabel(totemSigil));
            extrasText = parts.Count > 0 ? string.Join("   ", parts.ToArray()) : null;
            // parts[0] is the items part whenever items were picked.
            itemsLine = startItems.Count > 0 ? parts[0] : null;
            // The totem part is always last when present, so parts[Count − 1] is it even when
            // there are no items.
            totemLine = TotemValue != null ? parts[parts.Count - 1] : null;
        }

        private CardTip ItemTip(ConsumableItemData i)
        {
            CardTip tip;
            // Items are cached by their data object; the subtitle names the mod the item comes
            // from, empty when there is none.
            if (!extraTipCache.TryGetValue(i, out tip))
                extraTipCache[i] = tip = new CardTip(ItemLabel(i), FromMod(CardRules.ModOfAsset(i.name)), RunStart.ItemText(i));
            return tip;
        }

        private CardTip TribeTip(Tribe t)
        {
            CardTip tip;
            // TryGetValue is true even for a cached null, so a tribe without a tip is not looked
            // up again.
            if (extraTipCache.TryGetValue(t, out tip)) return tip;
            string mod = RunStart.TribeMod(t);
            // Only a tribe that comes from a mod gets a tip, with the mod's name and no lines;
            // other tribes get null and no tip.
            tip = mod != null ? new CardTip(TribeLabel(t), FromMod(mod), new List<TipLine>()) : null;
            // The assignment returns the stored value, so the tip is cached and returned in one
            // step.
            return extraTipCache[t] = tip;
        }

        private CardTip SigilTip(AbilityInfo a)
        {
            CardTip tip;
            if (!extraTipCache.TryGetValue(a, out tip))
            {
                string text;
                // A missing description becomes empty, "[creature]" is written as "The card", and
                // an exception while reading also gives empty text.
                try { text = (a.LocalizedRulebookDescription ?? "").Replace("[creature]", "The card"); }
                catch { text = ""; }
                // One line with the sigil's icon next to its rulebook text.
                TipLine line = new TipLine(CardFace.Sigil(a.ability), text);
                extraTipCache[a] = tip = new CardTip(SigilLabel(a), FromMod(CardRules.ModOfSigil(a.ability)), new List<TipLine> { line });
            }
            return tip;
        }

        // --- Item grid ---
        private void DrawItems(Rect v)
        {
            // The header row holds the title, the item slots, RANDOM and USUAL ITEMS; the note
            // goes below it and the grid after that.
            float y = v.y;
            Label(new Rect(v.x, y, 100f * u, 30f * u), "ITEMS", 18, Red, TextAnchor.MiddleLeft);
            string note; bool warn;
            // The slots are drawn right of the title; the note and whether it warns come back
            // through out parameters.
            DrawItemSlots(v.x + 100f * u, y, out note, out warn);
            // Emptying the list means the run starts with the game's usual items, which the note
            // explains; the button shows only when items are picked.
            if (startItems.Count > 0 && FrameButton(new Rect(v.xMax - 220f * u, y, 200f * u, 30f * u), "USUAL ITEMS", false, 15, false))
            { startItems.Clear(); ExtrasChanged(); }
            if (FrameButton(new Rect(v.xMax - 360f * u, y, 130f * u, 30f * u), "RANDOM", false, 15, false)) RandomItems();
            y += 36f * u;
            Label(new Rect(v.x, y, v.width, 24f * u), note, 15, warn ? RedBright : RedDim, TextAnchor.MiddleLeft);
            y += 30f * u;
            // With no items offered there is no grid, just the message.
            if (itemChoices.Count == 0) { Label(new Rect(v.x, y, v.width, 30f * u), "NO ITEMS AVAILABLE.", 15, RedDim, TextAnchor.MiddleLeft); return; }
            TileGrid(new Rect(v.x, y, v.width, v.yMax - y), itemChoices, ref itemScroll, (r, item) =>
            {
                string badge;
                // Keyed by label, so all tiles with one name share a hover key. The badge shows
                // how many copies of the item are picked.
                Click click = PlainCard(r, Key(Kind.Item, ItemLabel(item), false, r), ItemLabel(item), ItemSprite(item),
                    false, itemBadges.TryGetValue(item.name, out badge) ? badge : null);
                // The item's tip replaces any card tip for this frame.
                if (Over(r)) SetHoverTip(ItemTip(item), r);
                return click;
            },
            (item, click) =>
            {
                if (click == Click.Add)
                {
                    // Adding stops at MaxItems, not at ItemSlots(): picks are allowed while the
                    // challenge is on, and the last one is then left behind.
                    if (startItems.Count >= RunStart.MaxItems) Flash("At most " + RunStart.MaxItems + " items.");
                    else startItems.Add(item.name);
                }
                else
                {
                    // Takes out the last copy of this item, which is the one nearest the lost last
                    // slot.
                    int last = startItems.LastIndexOf(item.name);
                    if (last >= 0) startItems.RemoveAt(last);
                }
                // Runs after every click, even when nothing changed, which keeps the badges and
                // lines current.
                ExtrasChanged();
            });
        }

        private void DrawItemSlots(float x, float y, out string note, out bool warn)
        {
            // Fewer slots than MaxItems means at least one Less Consumables challenge is active.
            bool taken = ItemSlots() < RunStart.MaxItems; // Less Consumables is on.
            float size = 30f * u;
            // One slot per possible item, 30 units square with 6-unit gaps, each filled in picked
            // order.
            for (int i = 0; i < RunStart.MaxItems; i++)
            {
                Rect slot = new Rect(x + i * (size + 6f * u), y, size, size);
                // The last slot is the one the challenge takes away.
                bool lost = i == RunStart.MaxItems - 1;
                // Looked up by name; an unknown name leaves the slot painted but without art.
                var item = i < startItems.Count ? itemChoices.Find(c => c.name == startItems[i]) : null;
                // A bright halo is drawn around the last slot only when it holds an item that the
                // active challenge would take.
                if (lost && item != null && taken)
                    GUI.Box(new Rect(slot.x - 2f * u, slot.y - 2f * u, slot.width + 4f * u, slot.height + 4f * u), GUIContent.none, frameFilledHover);
                if (i < startItems.Count)
                { // An item's art is transparent: paint a card-colored panel first.
                    // Item art is transparent, so a card-coloured panel goes under it; GUI.color
                    // is restored right after.
                    var color = GUI.color; GUI.color = CardFace.Paper;
                    GUI.DrawTexture(slot, Texture2D.whiteTexture); GUI.color = color;
                    if (item != null) Art.Draw(new Rect(slot.x + 2f * u, slot.y + 2f * u, slot.width - 4f * u, slot.height - 4f * u), ItemSprite(item));
                }
                // The frame is drawn over the art on every slot, filled or not.
                GUI.Box(slot, GUIContent.none, frame);
                if (lost)
                {
                    var mark = new Rect(slot.xMax - 12f * u, slot.y - 6f * u, 16f * u, 16f * u);
                    // The "!" mark on the last slot turns bright while the challenge is on.
                    GUI.DrawTexture(mark, taken ? texRedBright : texRed);
                    Label(mark, "!", 13, Bg, TextAnchor.MiddleCenter);
                }
                if (Over(slot))
                {
                    // The last slot always shows the challenge note, even when it holds an item.
                    if (lost) SetHoverTip(lastSlotTip, slot);
                    else if (item != null) SetHoverTip(ItemTip(item), slot);
                }
            }
            // The warning is shown only when all slots are filled and the challenge is on, i.e. an
            // item will really be left behind.
            bool full = startItems.Count >= RunStart.MaxItems;
            warn = full && taken;
            // Three cases: nothing picked, all slots filled, or some filled.
            note = startItems.Count == 0 ? "NONE PICKED = THE GAME'S USUAL ITEMS. THE LAST SLOT (!) IS LOST WITH THE LESS CONSUMABLES CHALLENGE."
                : full ? "WITH THE LESS CONSUMABLES CHALLENGE, THE ITEM IN THE LAST SLOT (!) STAYS BEHIND."
                : "THE LAST SLOT (!) IS LOST WITH THE LESS CONSUMABLES CHALLENGE.";
        }

        private void RandomItems()
        {
            // An empty list would make rng.Next(0) return 0 and the index fail, so this returns
            // early with a message.
            if (itemChoices.Count == 0) { Flash("No items to pick from."); return; }
            // Fills every slot by drawing with replacement, so the same item can come up more than
            // once.
            startItems = Enumerable.Range(0, RunStart.MaxItems).Select(_ => itemChoices[rng.Next(itemChoices.Count)].name).ToList();
            ExtrasChanged();
        }

        // Picked together so a random totem is always complete (or none).
        private void RandomTotem()
        {
            // With no sigils offered, the current totem is left as it is.
            if (sigilChoices.Count == 0) { Flash("No sigils to pick from."); return; }
            // Both parts are drawn together, so the result is a whole totem.
            totemTribe = tribeChoices[rng.Next(tribeChoices.Count)];
            totemSigil = sigilChoices[rng.Next(sigilChoices.Count)];
            ExtrasChanged();
        }

        // --- Totem: tribe (head) + sigil (its base) -----------------------------
        private void DrawTotem(Rect v)
        {
            float y = v.y;
            Label(new Rect(v.x, y, 100f * u, 30f * u), "TOTEM", 18, Red, TextAnchor.MiddleLeft);
            // The RANDOM button sits left of where NO TOTEM goes, at the same positions as on the
            // Items page.
            if (FrameButton(new Rect(v.xMax - 360f * u, y, 130f * u, 30f * u), "RANDOM", false, 15, false)) RandomTotem();
            // NO TOTEM shows while either part is picked and clears both.
            if (totemTribe != Tribe.None || totemSigil != null)
                if (FrameButton(new Rect(v.xMax - 220f * u, y, 200f * u, 30f * u), "NO TOTEM", false, 15, false)) { totemTribe = Tribe.None; totemSigil = null; ExtrasChanged(); }
            y += 34f * u;
            // The line is bright once the totem is complete.
            Label(new Rect(v.x, y, v.width, 24f * u), TotemState(), 15, TotemValue != null ? RedBright : RedDim, TextAnchor.MiddleLeft);
            y += 30f * u;
            y = DrawTribeRow(v, y);
            DrawSigilGrid(v, y);
        }

        private string TotemState()
        {
            // Cases run from complete, to head only, to base only, to nothing picked; the first
            // that applies wins.
            if (TotemValue != null) return TribeLabel(totemTribe) + " + " + SigilLabel(totemSigil) + ". EVERY " + TribeLabel(totemTribe) + " CARD GETS THE SIGIL.";
            if (totemTribe != Tribe.None) return "NOW PICK ITS BASE BELOW.";
            if (totemSigil != null) return "NOW PICK ITS HEAD.";
            return "NONE. PICK A HEAD AND A BASE.";
        }

        private float DrawTribeRow(Rect v, float y)
        {
            // The same scale and per-row math as TileGrid, so the number of rows computed here
            // matches what the grid draws.
            float scale = Mathf.Max(1f, Mathf.Floor(u)) * TotemTileSize;
            float tw = CardFace.W * scale, th = CardFace.H * scale, gap = 14f * u;
            // At least one tile per row, even in a very narrow view.
            int each = Mathf.Max(1, (int)((v.width - 24f * u) / (tw + gap)));
            // At most two rows, so the sigil grid stays in view.
            int rows = Mathf.Min(2, (tribeChoices.Count + each - 1) / each);
            // The view is made just tall enough for those rows, so the sigil grid below starts
            // right after them.
            float height = rows * (th + gap) + 4f * u;
            Label(new Rect(v.x, y, 400f * u, 26f * u), "1. HEAD: THE TRIBE", 15, Red, TextAnchor.MiddleLeft);
            y += 26f * u;
            // The scrollbar appears only when more tribes exist than the two rows show.
            TileGrid(new Rect(v.x, y, v.width, height), tribeChoices, ref tribeScroll, (r, tribe) =>
            {
                // A tribe without its own art falls back to the squirrel card's portrait, but only
                // for the Squirrel tribe.
                Sprite sprite = RunStart.TribeSprite(tribe) ?? (tribe == Tribe.Squirrel ? SquirrelCard?.portraitTex : null);
                Click click = PlainCard(r, Key(Kind.Tribe, TribeLabel(tribe), false, r), TribeLabel(tribe),
                    sprite, totemTribe == tribe, null);
                // Only tribes that come from a mod have a tip.
                if (Over(r)) { CardTip tip = TribeTip(tribe); if (tip != null) SetHoverTip(tip, r); }
                return click;
            }, (tribe, click) => { if (click == Click.Add) { totemTribe = totemTribe == tribe ? Tribe.None : tribe; ExtrasChanged(); } },
            scrollbar: tribeChoices.Count > rows * each, size: TotemTileSize);
            // Returns where the sigil section starts, 8 units below the tribe grid.
            return y + height + 8f * u;
        }

        private void DrawSigilGrid(Rect v, float y)
        {
            Label(new Rect(v.x, y, 300f * u, 30f * u), "2. BASE: THE SIGIL", 15, Red, TextAnchor.MiddleLeft);
            // The search box sits 210 units right of the section title.
            sigilSearch = TextBox(new Rect(v.x + 210f * u, y, 240f * u, 30f * u), sigilSearch, "SEARCH");
            y += 36f * u;
            // Only the filter's result is cached.
            if (visibleSigils == null || visibleSigilSearch != sigilSearch)
            {
                // Leading and trailing spaces do not count; an empty query shows every sigil.
                string query = sigilSearch.Trim();
                // A case-insensitive substring match on the upper-case label; the unfiltered case
                // reuses sigilChoices itself rather than a copy.
                visibleSigils = query.Length == 0 ? sigilChoices : sigilChoices.Where(a => SigilLabel(a).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // The untrimmed text is recorded, so adding a space re-filters with the same
                // result.
                visibleSigilSearch = sigilSearch;
            }
            // No grid is drawn when nothing matches.
            if (visibleSigils.Count == 0) { Label(new Rect(v.x, y, v.width, 30f * u), "NO SIGILS MATCH.", 15, RedDim, TextAnchor.MiddleLeft); return; }
            TileGrid(new Rect(v.x, y, v.width, v.yMax - y), visibleSigils, ref sigilScroll, (r, a) =>
            {
                // A sigil icon is a whole texture: full UV and an aspect of 1.
                Click click = PlainCard(r, Key(Kind.Sigil, SigilLabel(a), false, r), SigilLabel(a), CardFace.Sigil(a.ability),
                    new Rect(0f, 0f, 1f, 1f), 1f, a == totemSigil, null);
                if (Over(r)) SetHoverTip(SigilTip(a), r);
                return click;
            }, (a, click) => { if (click == Click.Add) { totemSigil = totemSigil == a ? null : a; ExtrasChanged(); } },
            size: TotemTileSize);
        }

        // A tile without a card's stats: its art and a name.
        private Click PlainCard(Rect r, int id, string name, Sprite sprite, bool picked, string badge)
        {
            // A sprite without a texture is treated as no art.
            bool hasArt = sprite != null && sprite.texture != null;
            // The sprite's rectangle within its texture and its aspect are passed on, so atlas
            // sprites draw only their own part.
            return PlainCard(r, id, name, hasArt ? sprite.texture : null,
                hasArt ? Art.Uv(sprite) : new Rect(0f, 0f, 1f, 1f), hasArt ? Art.Aspect(sprite) : 1f, picked, badge);
        }

        private Click PlainCard(Rect r, int id, string name, Texture tex, Rect uv, float aspect, bool picked, string badge)
        {
            // Hover and click are checked before drawing, like card tiles.
            bool over = Hover(r, id);
            Click click = TileClick(r, over);
            // Plays the click for both adding and removing; callers do not play it again.
            if (click != Click.None) CommandLineTextDisplayer.PlayCommandLineClickSound();
            // Hovered or picked tiles grow the same way as hovered card faces.
            Rect cell = (over || picked) ? new Rect(r.x - 3f * u, r.y - 5f * u, r.width + 6f * u, r.height + 9f * u) : r;
            if (picked)
            {
                // A picked tile gets a solid red border 4 units wider than the grown cell on every
                // side.
                GUI.DrawTexture(new Rect(cell.x - 4f * u, cell.y - 4f * u, cell.width + 8f * u, cell.height + 8f * u), texRed);
            }
            // If drawing fails, a plain frame is drawn instead.
            try { CardFace.DrawPlain(cell, name, tex, uv, aspect, false); }
            catch { GUI.Box(r, GUIContent.none, frame); }
            // The badge goes on the unenlarged rect.
            if (badge != null) DrawCopyBadge(r, badge);
            return click;
        }

        // The squirrel tribe's art when the tribe has none; looked up once.
        private static CardInfo SquirrelCard
        {
            get
            {
                // A failed or missing lookup leaves the field null, so it is tried again on the
                // next access.
                if (squirrelCard == null) { try { squirrelCard = CardLoader.GetCardByName("Squirrel"); } catch { } }
                return squirrelCard;
            }
        }

        // The rulebook art of an item, or null.
        private static Sprite ItemSprite(ConsumableItemData i)
        {
            // Any exception while reading the sprite is treated as having no art.
            try { return i.rulebookSprite; } catch { return null; }
        }

        // --- Saved decks --------------------------------------------------------
        // One row per deck plus the share buttons. Delete asks twice so a
        // misclick cannot throw a deck away.
        private void DrawSavedDecks(Rect view)
        {
            // The name box and share buttons take the top 84 units of the view; the list goes
            // below them.
            DrawSaveAndShare(view);

            // The dashed line is drawn 6 units above the list.
            Rect list = new Rect(view.x, view.y + 84f * u, view.width, view.height - 84f * u);
            Dash(new Rect(list.x, list.y - 6f * u, list.width - 20f * u, 2f * u));
            // With no saved decks there is only a message and no scroll view.
            if (savedDecks.Count == 0) { Label(new Rect(list.x, list.y + 10f * u, list.width, 30f * u), "NO SAVED DECKS YET.", 15, RedDim, TextAnchor.MiddleLeft); return; }

            // Row height in layout units; each row is drawn 8 units shorter, which leaves a gap.
            const float rowH = 64f;
            Rect content = new Rect(0f, 0f, list.width - 20f * u, savedDecks.Count * rowH * u);
            clipView = list;
            // The vertical scrollbar is always shown (alwaysShowVertical is true), so the width
            // available for content does not change with the number of decks.
            savedScroll = GUI.BeginScrollView(list, savedScroll, content, false, true);
            // Only the rows in view are drawn, with the same visible-range math as the deck list.
            int last = Mathf.Min(savedDecks.Count - 1, Mathf.CeilToInt((savedScroll.y + list.height) / (rowH * u)));
            for (int i = Mathf.Max(0, Mathf.FloorToInt(savedScroll.y / (rowH * u))); i <= last; i++)
                if (DrawSavedDeckRow(new Rect(0f, i * rowH * u, content.width, rowH * u - 8f * u), i)) break;
            GUI.EndScrollView();
            clipView = null;
        }

        private void DrawSaveAndShare(Rect view)
        {
            Label(new Rect(view.x, view.y, 70f * u, 30f * u), "NAME", 15, RedDim, TextAnchor.MiddleLeft);
            Rect box = new Rect(view.x + 72f * u, view.y, 260f * u, 30f * u);
            // Deck names are limited to 24 characters while typing.
            deckName = TextBox(box, deckName, "", 24);
            // Saves under the name in the box, overwriting a deck of the same name.
            if (FrameButton(new Rect(box.xMax + 10f * u, view.y, 200f * u, 30f * u), "SAVE CURRENT DECK", false, 15, false)) SaveCurrentAs();

            Label(new Rect(view.x, view.y + 38f * u, 70f * u, 30f * u), "SHARE", 15, RedDim, TextAnchor.MiddleLeft);
            // The code goes to the system clipboard, and PASTE CODE reads it from there.
            if (FrameButton(new Rect(view.x + 72f * u, view.y + 38f * u, 160f * u, 30f * u), "COPY CODE", false, 15, false)) CopyCode();
            if (FrameButton(new Rect(view.x + 242f * u, view.y + 38f * u, 160f * u, 30f * u), "PASTE CODE", false, 15, false)) PasteCode();
        }

        // True when the list changed: the caller stops drawing this frame.
        private bool DrawSavedDeckRow(Rect row, int i)
        {
            // The pair is copied out so it can still be used after the list is changed below.
            KeyValuePair<string, string> saved = savedDecks[i];
            bool over = Over(row);
            if (over) GUI.Box(row, GUIContent.none, frameHover);
            // Names are shown in upper case from the cache.
            Label(new Rect(row.x + 8f * u, row.y, 220f * u, row.height), Upper(saved.Key), 16, over ? RedBright : Red, TextAnchor.MiddleLeft);
            // The items and totem summary sits under the name, when the deck has either.
            string extras = SavedExtras(saved.Value);
            if (extras != null) Label(new Rect(row.x + 8f * u, row.yMax - 20f * u, 225f * u, 18f * u), extras, 12, RedDim, TextAnchor.MiddleLeft);

            // Resolving the code is a list scan; its result for a saved deck
            // stays put between frames.
            List<CardInfo> cards;
            // Parsing and resolving happen once per code; null entries are names that did not
            // resolve against the pool.
            if (!savedCardsCache.TryGetValue(saved.Value, out cards)) savedCardsCache[saved.Value] = cards = DeckLogic.Resolve(DeckCode.Parse(saved.Value).Cards, pool);
            float x = row.x + 236f * u;
            foreach (var c in cards)
            {
                // Card portraits run in a row from 236 units, 65 units apart.
                Rect cell = new Rect(x, row.y + 4f * u, 59f * u, 48f * u);
                // Stops before the last 170 units, which are kept for the buttons.
                if (cell.xMax > row.xMax - 170f * u) break;
                // A card that did not resolve gets an empty frame and no tip.
                if (c != null)
                {
                    DrawPortraitBox(cell, c);
                    if (Over(cell)) SetHovered(c, cell);
                }
                GUI.Box(cell, GUIContent.none, frame);
                x += 65f * u;
            }

            // The DELETE? button replaces LOAD and the delete icon until the 3 seconds run out.
            if (saved.Key == deleting && Time.unscaledTime < deletingUntil)
            {
                // Returning false while the button is not clicked keeps the normal buttons hidden
                // during the confirmation.
                if (!FrameButton(new Rect(row.xMax - 160f * u, row.y + 12f * u, 148f * u, 32f * u), "DELETE?", true, 15, false)) return false;
                // Deletes the deck and writes the list right away; returns true so the caller
                // stops drawing rows.
                savedDecks.RemoveAt(i); DeckStorage.WriteSavedDecks(savedDecks); Flash("Deleted '" + saved.Key + "'."); deleting = null; return true;
            }
            // Loads with the already-resolved cards, so it does not resolve them again.
            if (FrameButton(new Rect(row.xMax - 160f * u, row.y + 12f * u, 100f * u, 32f * u), "LOAD", false, 15, false))
            { LoadSaved(saved, cards); return true; }
            // The first click only arms the delete and remembers this deck's name.
            if (IconButton(new Rect(row.xMax - 44f * u, row.y + 14f * u, 28f * u, 28f * u), texBack)) { deleting = saved.Key; deletingUntil = Time.unscaledTime + 3f; }
            return false;
        }

        // Consumable items and a totem, from a saved code.
        private string SavedExtras(string saved)
        {
            // The cache is keyed by code and holds null for codes with no extras, so those are not
            // parsed again either.
            string found;
            if (savedExtrasCache.TryGetValue(saved, out found)) return found;
            DeckSpec spec = DeckCode.Parse(saved);
            List<string> items = new List<string>();
            // Counts the items as written in the code; they are not checked against the items on
            // offer.
            if (spec.Items.Count > 0) items.Add(spec.Items.Count == 1 ? "1 ITEM" : spec.Items.Count + " ITEMS");
            if (spec.Totem != null)
            {
                Tribe tribe; AbilityInfo sigil;
                // Shows the resolved tribe and sigil names when the totem parses; otherwise the
                // raw text with ':' replaced by " + ".
                string text = RunStart.ParseTotem(spec.Totem, out tribe, out sigil)
                    ? RunStart.TribeName(tribe) + " + " + DeckLogic.AbilityName(sigil.ability)
                    : spec.Totem.Replace(":", " + ");
                items.Add("TOTEM: " + text.ToUpperInvariant());
            }
            // The assignment returns the stored value, so the summary is cached and returned in
            // one step.
            return savedExtrasCache[saved] = items.Count > 0 ? string.Join("  ", items.ToArray()) : null;
        }

        /// <summary>
        /// The local u here is the cached string and hides the scale field of the same name inside
        /// this method.
        /// </summary>
        private string Upper(string s) { string u; if (!upperCache.TryGetValue(s, out u)) upperCache[s] = u = s.ToUpperInvariant(); return u; }

        private void SaveCurrentAs()
        {
            // Pipes and line breaks are removed from the name and spaces trimmed at both ends; a
            // name that ends up empty is refused.
            string name = deckName.Replace("|", "").Replace("\n", " ").Trim();
            if (name.Length == 0) { Flash("Type a name first."); return; }
            if (deck.Count == 0) { Flash("Deck is empty."); return; }
            // The stored code is the readable text form with ", " between entries, not the encoded
            // form that COPY CODE puts on the clipboard.
            var saved = new KeyValuePair<string, string>(name, DeckCode.ToText(CurrentSpec(), ", "));
            // Names match without regard to case, so "Mine" overwrites "MINE". The entry keeps its
            // place in the list but takes the new name's casing.
            int at = savedDecks.FindIndex(d => string.Equals(d.Key, name, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) savedDecks[at] = saved; else savedDecks.Add(saved);
            // Written to storage at once; no later save is needed.
            DeckStorage.WriteSavedDecks(savedDecks);
            Flash(at >= 0 ? "Updated '" + name + "'." : "Saved '" + name + "'.");
        }

        private void LoadSaved(KeyValuePair<string, string> saved, List<CardInfo> cards)
        {
            // The cached cards came from this code, so only the items and totem still need
            // parsing.
            DeckSpec spec = DeckCode.Parse(saved.Value);
            // The message counts unresolved cards together with dropped items and totem.
            int dropped = LoadCards(cards) + SetExtras(spec.Items, spec.Totem);
            // The name box now holds the loaded name, so saving again updates this entry.
            deckName = saved.Key;
            Flash(dropped > 0 ? string.Format("Loaded '{0}' ({1} locked or missing card(s) skipped).", saved.Key, dropped)
                : "Loaded '" + saved.Key + "'.");
        }

        private void CopyCode()
        {
            // An empty deck is not encoded; items and a totem alone are not copied.
            if (deck.Count == 0) { Flash("Deck is empty."); return; }
            // Uses DeckCode.Encode, the compact form, unlike the readable text that saved decks
            // use.
            GUIUtility.systemCopyBuffer = DeckCode.Encode(CurrentSpec());
            Flash("Deck code copied to the clipboard.");
        }

        private void PasteCode()
        {
            // DecodeSpec gives null when the clipboard holds no deck code.
            DeckSpec spec = DeckCode.DecodeSpec(GUIUtility.systemCopyBuffer);
            if (spec == null) { Flash("No deck code in the clipboard."); return; }
            // The cards are resolved against the current pool, so locked or missing ones are
            // counted as dropped.
            int dropped = LoadCards(DeckLogic.Resolve(spec.Cards, pool)) + SetExtras(spec.Items, spec.Totem);
            Flash(dropped > 0 ? string.Format("Deck loaded ({0} locked or missing card(s) skipped).", dropped) : "Deck loaded from the code.");
        }

        // Replaces the deck with whatever resolves and reports what was dropped,
        // so a pasted or saved deck that no longer fits still loads.
        private int LoadCards(List<CardInfo> cards)
        {
            // Null entries are the cards that did not resolve.
            SetDeck(cards.Where(c => c != null).ToList());
            // Switches to Cards, so the loaded deck is shown next to the grid.
            page = Page.Cards;
            // Example: ten entries of which two are null gives 8 cards and 2 dropped.
            return cards.Count - deck.Count;
        }

        // --- Settings ------------------------------------------------------------
        // The tabs, then the settings of the picked one.
        private void DrawSettings(Rect v)
        {
            float x = v.x;
            for (int i = 0; i < SettingsTabLabels.Length; i++)
            {
                // Tabs are as wide as their text plus 24 units, but at least 90.
                float w = Mathf.Max(90f, Measure(SettingsTabLabels[i], 16) / u + 24f) * u;
                // The tab index is the enum value, so the order of SettingsTabLabels decides which
                // tab each button opens.
                if (TabButton(new Rect(x, v.y, w, 28f * u), SettingsTabLabels[i], settingsTab == (SettingsTab)i)) settingsTab = (SettingsTab)i;
                x += w + 8f * u;
            }
            // The reset button is pinned to the right of the tab row.
            DrawResetButton(new Rect(v.xMax - 230f * u, v.y, 210f * u, 28f * u));

            // The settings start 48 units below the tabs; each one moves y down as it is drawn.
            float y = v.y + 48f * u;
            if (settingsTab == SettingsTab.Rules) DrawRuleSettings(v.x, ref y);
            else if (settingsTab == SettingsTab.Random) DrawRandomSettings(v.x, ref y);
            else DrawDisplaySettings(v.x, ref y);
        }

        // Deck limits: 0 = no limit.
        private void DrawRuleSettings(float x, ref float y)
        {
            int value;
            // Deck limits only change validation and the count, so the pool is not rebuilt; see
            // ApplyRuleChange.
            if (Stepper(x, ref y, "MAX CARDS IN DECK", "HOW MANY CARDS YOU CAN PICK. 0 = NO LIMIT.", Plugin.MaxCards.Value, out value)) SetRule(Plugin.MaxCards, value, false);
            if (Stepper(x, ref y, "MAX COPIES OF A CARD", "HOW MANY OF THE SAME CARD YOU CAN PICK. 0 = NO LIMIT.", Plugin.MaxCopies.Value, out value)) SetRule(Plugin.MaxCopies, value, false);
            if (Stepper(x, ref y, "MAX RARE CARDS", "HOW MANY RARE CARDS THE DECK CAN HAVE. 0 = NO LIMIT.", Plugin.MaxRareCards.Value, out value)) SetRule(Plugin.MaxRareCards, value, false);
            // These three toggles change what the pool holds, so they rebuild it and drop deck
            // cards that are no longer allowed.
            if (Toggle(x, ref y, "ONLY UNLOCKED CARDS", "ONLY CARDS YOU HAVE UNLOCKED IN KAYCEE'S MOD.", Plugin.OnlyUnlocked.Value)) SetRule(Plugin.OnlyUnlocked, !Plugin.OnlyUnlocked.Value, rebuild: true);
            if (Toggle(x, ref y, "BOSS AND SPECIAL CARDS", "BOSS CARDS, TERRAIN AND OTHER CARDS YOU CAN'T NORMALLY DRAFT.", Plugin.AllowSpecial.Value)) SetRule(Plugin.AllowSpecial, !Plugin.AllowSpecial.Value, rebuild: true);
            if (Toggle(x, ref y, "CARDS WITHOUT ART", "ALSO OFFER CARDS THAT HAVE NO PORTRAIT (MOSTLY UNUSED OR UNFINISHED ONES).", Plugin.ShowCardsWithoutArt.Value)) SetRule(Plugin.ShowCardsWithoutArt, !Plugin.ShowCardsWithoutArt.Value, rebuild: true);
        }

        // Rabbit pelts are here too: they belong to the random deck.
        private void DrawRandomSettings(float x, ref float y)
        {
            int value;
            // The random size has a minimum of 1, so this stepper never shows NO LIMIT.
            if (Stepper(x, ref y, "RANDOM DECK SIZE", "HOW MANY CARDS RANDOM PICKS, PELTS INCLUDED. NEVER MORE THAN MAX CARDS.", Plugin.RandomDeckSize.Value, out value, 1)) SetRule(Plugin.RandomDeckSize, value, false);
            // Only affects how Randomize builds a deck; the pool stays as it is.
            if (Toggle(x, ref y, "RABBIT PELTS", "RANDOM ADDS 2 RABBIT PELTS, LIKE THE GAME'S OWN STARTER DECKS.", Plugin.RandomRabbitPelts.Value)) SetRule(Plugin.RandomRabbitPelts, !Plugin.RandomRabbitPelts.Value, false);
        }

        // Plugin behaviour and sound.
        private void DrawDisplaySettings(float x, ref float y)
        {
            // Display settings go through SetRule without a rebuild; they are read where they are
            // used.
            if (Toggle(x, ref y, "REMEMBER LAST VIEW", "OPEN ON THE PAGE, TAB, SORT, PACK AND SEARCH YOU LEFT, EVEN AFTER A RESTART.", Plugin.RememberView.Value)) SetRule(Plugin.RememberView, !Plugin.RememberView.Value, false);
            if (Toggle(x, ref y, "HOVER SOUND", "THE CLICK SOUND WHEN THE CURSOR MOVES ONTO A BUTTON OR CARD.", Plugin.HoverSound.Value)) SetRule(Plugin.HoverSound, !Plugin.HoverSound.Value, false);
            if (Toggle(x, ref y, "BLINKING HIGHLIGHT", "BUTTONS UNDER THE CURSOR BLINK LIKE THE GAME'S MENUS. OFF = A STEADY HIGHLIGHT.", Plugin.BlinkHighlight.Value)) SetRule(Plugin.BlinkHighlight, !Plugin.BlinkHighlight.Value, false);
        }

        // Asks first: the first click arms it for three seconds.
        private void DrawResetButton(Rect r)
        {
            // While armed, the RESET ALL? button replaces DEFAULTS.
            if (Time.unscaledTime < resetUntil)
            {
                if (FrameButton(r, "RESET ALL?", true, 15, false))
                {
                    resetUntil = 0f;
                    // Every setting listed in Plugin.Settings is set back to its default through
                    // the untyped BoxedValue.
                    foreach (ConfigEntryBase setting in Plugin.Settings) setting.BoxedValue = setting.DefaultValue;
                    // Writes the config file right away, like every other settings change.
                    Plugin.Instance.Config.Save();
                    // Rebuilds, since the defaults may change which cards the pool allows.
                    ApplyRuleChange(true);
                    Flash("Settings reset to defaults.");
                }
                // Returns while armed so DEFAULTS is not drawn over the same spot.
                return;
            }
            // The first click only arms the reset for 3 seconds.
            if (FrameButton(r, "DEFAULTS", false, 15, false)) resetUntil = Time.unscaledTime + 3f;
        }

        private void SetRule<T>(ConfigEntry<T> entry, T value, bool rebuild)
        {
            // Every change is saved to the config file at once; the page has no separate apply
            // step.
            entry.Value = value;
            Plugin.Instance.Config.Save();
            ApplyRuleChange(rebuild);
        }

        private void ApplyRuleChange(bool rebuild)
        {
            // Rules that do not change the pool need only the validation and count refresh that
            // DeckChanged does.
            if (!rebuild) { DeckChanged(); return; }
            // The deck is filtered after the new pool exists; the filter keeps only entries that
            // pool.Contains accepts.
            RebuildPool();
            int before = deck.Count;
            SetDeck(deck.Where(pool.Contains).ToList());
            // Tells how many cards were taken out; nothing is shown when none were.
            if (deck.Count < before) Flash(string.Format("Removed {0} card(s) that are no longer allowed.", before - deck.Count));
        }

        // A number setting: minus, the value, plus.
        private bool Stepper(float x, ref float y, string label, string hint, int value, out int result, int min = 0)
        {
            // The label and hint sit on the left; the minus, value and plus controls start 360
            // units in.
            SettingLabel(x, y, label, hint);
            float right = x + 360f * u;
            result = value;
            // The minus button stops at min, 0 unless given.
            if (FrameButton(new Rect(right, y, 34f * u, 34f * u), "-", false, 24, false)) result = Mathf.Max(min, value - 1);
            // 0 is shown as NO LIMIT, matching the rules that treat 0 as no limit.
            Label(new Rect(right + 40f * u, y, 130f * u, 34f * u), value > 0 ? value.ToString() : "NO LIMIT", 16, RedBright, TextAnchor.MiddleCenter);
            // The plus button stops at 99.
            if (FrameButton(new Rect(right + 176f * u, y, 34f * u, 34f * u), "+", false, 24, false)) result = Mathf.Min(99, value + 1);
            // Each setting takes 76 units: a 34-unit row, the hint, and a gap.
            y += 76f * u;
            // Returns true only when the value actually changed, so pressing minus at the minimum
            // saves nothing.
            return result != value;
        }

        // A boolean setting's check box: menu style, updates as you click.
        private bool Toggle(float x, ref float y, string label, string hint, bool value)
        {
            SettingLabel(x, y, label, hint);
            // Returns only that it was clicked; the caller flips the value itself.
            bool clicked = FrameButton(new Rect(x + 360f * u, y, 210f * u, 34f * u), value ? "[X] ON" : "[ ] OFF", false, 16, false);
            y += 76f * u;
            return clicked;
        }

        private void SettingLabel(float x, float y, string label, string hint)
        {
            Label(new Rect(x, y, 350f * u, 34f * u), label, 17, Red, TextAnchor.MiddleLeft);
            // Hints get a 900-unit-wide line under the label.
            Label(new Rect(x, y + 36f * u, 900f * u, 26f * u), hint, 15, RedDim, TextAnchor.MiddleLeft);
        }

        // The pixel-drawn text box: a click focuses (and places the caret),
        // drag/shift+arrows select, clipboard shortcuts work, and the text is
        // drawn with the same look as every other label.
        private string PixelTextBox(Rect box, Rect area, string value, int maxLength)
        {
            // Keyed by position, so two boxes on the same page get different ids and keep focus
            // apart.
            int id = Key(Kind.TextBox, null, true, box);
            // The text draws at this whole-number scale, so mouse x is divided by it to get the
            // font's own units.
            int scale = TextScale(15);
            Event ev = Event.current;
            // Only one box has focus at a time: the one whose id is in textFocus.
            bool focused = textFocus == id;
            // Only the left button focuses or places the caret; other presses pass through.
            if (ev.type == EventType.MouseDown && ev.button == 0)
            {
                if (box.Contains(ev.mousePosition))
                {
                    // Focusing a new box scrolls its text back to the start and resets the anchor.
                    if (!focused)
                    {
                        textFocus = id;
                        textScroll = 0f;
                        focused = true;
                        textAnchor = 0;
                    }
                    // Mouse x relative to the text area, in the font's units; CaretAt adds the
                    // current scroll.
                    textCaret = CaretAt(value, (ev.mousePosition.x - area.x) / scale);
                    // With shift held the old anchor stays, so the click extends the selection.
                    if (!ev.shift) textAnchor = textCaret;
                    // Dragging lasts until the next mouse up, wherever it happens.
                    textDragging = true;
                    textBlinkFrom = Time.unscaledTime; // The caret stays lit while positioning it.
                    // Using the event keeps other controls from seeing the press.
                    ev.Use();
                }
                else if (focused)
                {
                    // A left press outside the focused box drops focus.
                    textFocus = 0; // Clicking away unfocuses.
                    focused = false;
                }
            }
            else if (focused && ev.type == EventType.MouseDrag && textDragging)
            {
                // While dragging, only the caret follows the mouse; the anchor stays where the
                // press was, which makes the selection.
                textCaret = CaretAt(value, (ev.mousePosition.x - area.x) / scale);
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp) textDragging = false;
            else if (focused && ev.type == EventType.KeyDown) value = TextKey(ev, value, maxLength);
            // Clamping protects against a caret or anchor left past the end by text changed
            // elsewhere, such as a loaded deck name.
            if (focused)
            {
                // Marks the focused box as seen this frame, so EndTextBoxFrame keeps its focus.
                textSeen = true;
                textCaret = Mathf.Clamp(textCaret, 0, value.Length);
                textAnchor = Mathf.Clamp(textAnchor, 0, value.Length);
            }
            // Drawn once per frame, on Repaint.
            if (ev.type == EventType.Repaint) DrawBoxText(area, value, focused && textFocus == id);
            // The caller stores what comes back; the box keeps no text of its own.
            return value;
        }

        // The glyph slot under an x in the text's own units.
        private int CaretAt(string value, float x)
        {
            // Adds the scroll, so x is measured from the start of the text, not from the box edge.
            x += textScroll;
            float width = 0f;
            for (int i = 0; i < value.Length; i++)
            {
                // Each glyph is measured on its own. The caret goes before a glyph when x falls in
                // its left half. Example: 6-unit glyphs and x = 8: 8 < 3 fails, then 8 < 9 gives
                // slot 1.
                float glyph = pixelText.LineWidth(value, i, i + 1);
                if (x < width + glyph / 2f) return i;
                width += glyph;
            }
            // Past the last glyph's middle, the caret goes to the end.
            return value.Length;
        }

        // Edits and caret movement: selection on shift, ctrl/cmd+A/C/X/V on the
        // system clipboard. Enter unfocuses.
        private string TextKey(Event ev, string value, int maxLength)
        {
            // Ctrl on Windows and Linux, Cmd on macOS.
            bool command = ev.control || ev.command;
            // from and to are the selection's bounds, whichever way it was made.
            int from = Mathf.Min(textCaret, textAnchor), to = Mathf.Max(textCaret, textAnchor);
            // An empty selection (caret on the anchor) counts as no selection.
            bool selection = to > from;
            switch (ev.keyCode)
            {
                case KeyCode.Backspace:
                    // Insert with an empty string and no limit deletes the selection.
                    if (selection) value = Insert(value, "", 0);
                    else if (textCaret > 0) { value = value.Remove(textCaret - 1, 1); textCaret = textAnchor = textCaret - 1; }
                    break;
                case KeyCode.Delete:
                    if (selection) value = Insert(value, "", 0);
                    else if (textCaret < value.Length) value = value.Remove(textCaret, 1);
                    break;
                case KeyCode.LeftArrow:
                    // Without shift, an arrow key collapses a selection to its left or right end
                    // instead of moving.
                    if (selection && !ev.shift) { textCaret = textAnchor = from; break; }
                    // With shift the anchor stays, so the selection grows or shrinks.
                    MoveCaret(textCaret - 1, value, ev.shift);
                    break;
                case KeyCode.RightArrow:
                    if (selection && !ev.shift) { textCaret = textAnchor = to; break; }
                    MoveCaret(textCaret + 1, value, ev.shift);
                    break;
                // The box has one line, so up and down behave like Home and End.
                case KeyCode.Home: case KeyCode.UpArrow:
                    MoveCaret(0, value, ev.shift);
                    break;
                case KeyCode.End: case KeyCode.DownArrow:
                    MoveCaret(value.Length, value, ev.shift);
                    break;
                case KeyCode.Return: case KeyCode.KeypadEnter:
                    // Enter drops focus; the typed text is kept.
                    textFocus = 0;
                    break;
                case KeyCode.A:
                    // Without Ctrl or Cmd the letter goes to default and is typed like any other.
                    if (!command) goto default;
                    textAnchor = 0;
                    textCaret = value.Length;
                    break;
                case KeyCode.C:
                    if (!command) goto default;
                    // Copying leaves the text and the selection as they are.
                    if (selection) GUIUtility.systemCopyBuffer = value.Substring(from, to - from);
                    break;
                case KeyCode.X:
                    if (!command) goto default;
                    if (selection)
                    {
                        GUIUtility.systemCopyBuffer = value.Substring(from, to - from);
                        value = Insert(value, "", 0);
                    }
                    break;
                case KeyCode.V:
                    if (!command) goto default;
                    // Carriage returns are removed and line breaks and tabs become spaces, so
                    // pasting keeps the box to one line.
                    string pasted = (GUIUtility.systemCopyBuffer ?? "").Replace("\r", "").Replace('\n', ' ').Replace('\t', ' ');
                    // The paste replaces the selection and is cut to whatever room maxLength
                    // leaves.
                    value = Insert(value, pasted, maxLength);
                    break;
                default:
                    char ch = ev.character;
                    // Control characters, DEL and Ctrl/Cmd combinations are not typed, and
                    // returning here leaves the event unused for others.
                    if (command || ch < ' ' || ch == 127) return value;
                    value = Insert(value, ch.ToString(), maxLength);
                    break;
            }
            // The caret restarts its blink lit after every handled key.
            textBlinkFrom = Time.unscaledTime; // Every edit lights the caret.
            // Handled keys are used up so Unity does not pass them on.
            ev.Use();
            return value;
        }

        private void MoveCaret(int to, string value, bool select)
        {
            textCaret = Mathf.Clamp(to, 0, value.Length);
            // Without select the anchor follows the caret, which clears the selection.
            if (!select) textAnchor = textCaret;
        }

        // Replaces the selection with s, cut to maxLength when one is set.
        private string Insert(string value, string s, int maxLength)
        {
            // Example: "abcd", caret 1, anchor 3, s "XYZ" and maxLength 4: removing gives "ad",
            // leaving room for 2, so s becomes "XY", the result is "aXYd" and the caret goes to 3.
            int from = Mathf.Min(textCaret, textAnchor), to = Mathf.Max(textCaret, textAnchor);
            value = value.Remove(from, to - from);
            // When the text is already at the limit, the room clamps to 0 and nothing is inserted.
            if (maxLength > 0) s = s.Substring(0, Mathf.Clamp(maxLength - value.Length, 0, s.Length));
            value = value.Insert(from, s);
            // The caret and anchor both end up after the inserted text, so nothing stays selected.
            textCaret = textAnchor = from + s.Length;
            return value;
        }

        // The text scrolls so the caret stays inside the box; the selection and
        // the blinking caret are drawn over it.
        private void DrawBoxText(Rect area, string value, bool focused)
        {
            Rect inner;
            // BeginText scales the drawing for the bitmap font; inner is the area in the font's
            // units.
            Matrix4x4 old = BeginText(area, 15, RedBright, TextAnchor.MiddleLeft, out inner);
            // The text line is centred vertically in the box.
            float top = inner.y + (inner.height - pixelText.LineHeight) / 2f;
            float scroll = 0f;
            if (focused)
            {
                // The caret's x from the start of the text.
                float caret = pixelText.LineWidth(value, 0, textCaret);
                // When the caret passes the right edge, the text scrolls left until it is 1 unit
                // inside.
                if (caret - textScroll > inner.width - 1f) textScroll = caret - inner.width + 1f;
                // When the caret is left of the visible part, the text scrolls right to it.
                if (caret < textScroll) textScroll = caret;
                // Never scrolls past the start, or further than showing the end of the text at the
                // right edge.
                textScroll = Mathf.Clamp(textScroll, 0f, Mathf.Max(0f, pixelText.LineWidth(value, 0, -1) - inner.width + 1f));
                scroll = textScroll;
                int from = Mathf.Min(textCaret, textAnchor), to = Mathf.Max(textCaret, textAnchor);
                // The selection highlight is clipped to the inner area on both sides.
                float a = Mathf.Max(inner.x, inner.x + pixelText.LineWidth(value, 0, from) - scroll);
                float b = Mathf.Min(inner.xMax, inner.x + pixelText.LineWidth(value, 0, to) - scroll);
                // Uses the skin's selection colour, set in InitStyles.
                if (b > a) Fill(new Rect(a, top, b - a, pixelText.LineHeight), skin.settings.selectionColor);
            }
            // The text is drawn after the highlight, so it stays readable on top of it.
            pixelText.Draw(inner, value, RedBright, TextAnchor.MiddleLeft, false, scroll);
            // The caret is lit for the first half second after textBlinkFrom, then alternates
            // every half second.
            if (focused && (int)((Time.unscaledTime - textBlinkFrom) / 0.5f) % 2 == 0)
                Fill(new Rect(Mathf.Min(inner.x + pixelText.LineWidth(value, 0, textCaret) - scroll, inner.xMax - 1f), top, 1f, pixelText.LineHeight), skin.settings.cursorColor);
            // Restores the matrix that BeginText changed.
            GUI.matrix = old;
        }

        private static void Fill(Rect r, Color color)
        {
            var old = GUI.color; GUI.color = color;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        // A focused box that was not drawn this frame loses focus.
        private void EndTextBoxFrame()
        {
            // A box that disappeared with its page loses focus, so keys typed later do not go to
            // it.
            if (!textSeen) textFocus = 0;
            textSeen = false;
        }

        // --- Hover info ----------------------------------------------------------

        private static string FromMod(string mod) => mod == null ? "" : "FROM " + mod.ToUpperInvariant();

        private CardTip GetTip(CardInfo c)
        {
            CardTip tip;
            // Tips are built once per card until RebuildPool clears the cache.
            if (tipCache.TryGetValue(c, out tip)) return tip;
            // The tribes start the subtitle; the pack is added after them when the card has one.
            var lines = DeckLogic.Tribes(c);
            string pack;
            if (packNames.TryGetValue(c.name, out pack)) lines.Add("FROM " + pack);
            // The assignment returns the stored tip, so it is cached and returned in one step.
            return tipCache[c] = new CardTip(DeckLogic.Header(c), string.Join("  ", lines.ToArray()), DeckLogic.Sigils(c));
        }

        private void SetHovered(CardInfo c, Rect r)
        {
            hovered = c;
            // Stored in overlay units outside scroll views, so the tip can be drawn after every
            // scroll view is closed.
            hoveredRect = ScreenRect(r);
        }

        private void SetHoverTip(CardTip tip, Rect r)
        {
            hoverTip = tip;
            hoveredRect = ScreenRect(r);
        }

        // The cell's bounds in overlay units, outside any scroll view.
        private Rect ScreenRect(Rect r)
        {
            // GUIToScreenPoint removes scroll offsets and the GUI matrix, giving pixels; dividing
            // by guiScale gives overlay units. The size needs no change, since it is already in
            // overlay units.
            Vector2 s = GUIUtility.GUIToScreenPoint(r.position) / guiScale;
            return new Rect(s.x, s.y, r.width, r.height);
        }

        private void DrawCardTip()
        {
            // Nothing is drawn unless a card or a tip was hovered this pass.
            if (hovered == null && hoverTip == null) return;
            // A tip set directly wins over the hovered card.
            CardTip tip = hoverTip ?? GetTip(hovered);
            // Heights are in layout units, with at least 18 units each for the header and a
            // subtitle that is not empty.
            float headerH = Mathf.Max(18f, WrappedHeight(tip.header, 16, 320f));
            float subtitleH = tip.subtitle.Length > 0 ? Mathf.Max(18f, WrappedHeight(tip.subtitle, 14, 320f)) : 0f;
            // 20 units of padding, 10 above and 10 below.
            float height = 20f + headerH + subtitleH;
            // Each line adds an 8-unit gap and its own height, the same sum used for drawing
            // below.
            foreach (var line in tip.lines) height += 8f + LineHeight(line, 26f, 320f, 286f);
            // The tip goes right of the cell, 340 units wide.
            Rect box = new Rect(hoveredRect.xMax + 10f * u, 0f, 340f * u, height * u);
            // When it would pass the right edge, it moves to the left of the cell instead.
            if (box.xMax > vw - 4f * u) box.x = hoveredRect.x - 10f * u - box.width;
            // Lined up with the cell's top, but kept 4 units inside the top and bottom edges.
            box.y = Mathf.Clamp(hoveredRect.y, 4f * u, vh - box.height - 4f * u);    // GUI y grows downward: top anchored.
            GUI.DrawTexture(box, texBg);
            GUI.Box(box, GUIContent.none, frame);
            float x = box.x + 10f * u, yy = box.y + 10f * u;
            text.wordWrap = true;
            Label(new Rect(x, yy, 320f * u, headerH * u), tip.header, 16, RedBright, TextAnchor.MiddleLeft);
            yy += headerH * u;
            if (subtitleH > 0f) { Label(new Rect(x, yy, 320f * u, subtitleH * u), tip.subtitle, 14, Red, TextAnchor.MiddleLeft); yy += subtitleH * u; }
            foreach (var line in tip.lines)
            {
                yy += 8f * u;
                float lineH = LineHeight(line, 26f, 320f, 286f);
                // A line without an icon uses the full 320-unit width.
                if (line.icon == null) Label(new Rect(x, yy, 320f * u, lineH * u), line.text, 14, Red, TextAnchor.UpperLeft);
                else
                {
                    // An icon gets a paper-coloured panel under it, like item art.
                    Rect icon = new Rect(x, yy, 26f * u, 26f * u);
                    Color was = GUI.color;
                    GUI.color = CardFace.Paper;
                    GUI.DrawTexture(icon, Texture2D.whiteTexture); // Art panels in the card's own color.
                    GUI.color = was;
                    GUI.DrawTexture(icon, line.icon);
                    Label(new Rect(x + 34f * u, yy, 286f * u, lineH * u), line.text, 14, Red, TextAnchor.UpperLeft);
                }
                yy += lineH * u;
            }
            text.wordWrap = false;
        }

        private float LineHeight(TipLine line, float icon, float fullW, float textW)
        {
            // Text without an icon wraps to the full width.
            if (line.icon == null) return WrappedHeight(line.text, 14, fullW);
            // Next to an icon, the line is at least as tall as the icon and wraps to the narrower
            // width.
            return Mathf.Max(icon, WrappedHeight(line.text, 14, textW));
        }

        /// <summary>
        /// Example: with u = 1.5, R(30, 24, 36, 36) becomes (45, 36, 54, 54).
        /// </summary>
        private Rect R(float x, float y, float w, float h) { return new Rect(x * u, y * u, w * u, h * u); }

        // Font size in overlay pixels for a point size, never under 8.
        private int F(int size) { return Mathf.Max(8, Mathf.RoundToInt(size * u)); }

        // Something is hot only where it is visible: inside the scroll view
        // being drawn, if any.
        private bool Over(Rect r)
        {
            // Inside a scroll view both the rect and mousePosition are content-local, so this part
            // checks the mouse within the content.
            if (!r.Contains(Event.current.mousePosition)) return false;
            // The unscrolled mouse must also be inside the visible view, so content scrolled out
            // of sight cannot be hovered.
            return !clipView.HasValue || clipView.Value.Contains(outerMouse);
        }

        // Over() plus the highlight. Registered during Repaint only.
        private bool Hover(Rect r, int id)
        {
            // Over() plus registering the key. A later control over the same point overwrites an
            // earlier one, so the last one drawn wins.
            if (!Over(r)) return false;
            if (Event.current.type == EventType.Repaint) hoverKey = id;
            return true;
        }

        private static int Key(Kind kind, string label, bool byPosition, Rect r)
        {
            // The kind and the label's hash are combined; C# wraps on overflow here by default.
            // Equal labels of the same kind give the same key unless position is added.
            int key = (int)kind * 397 ^ (label != null ? label.GetHashCode() : 0);
            if (byPosition)
            {
                // Screen position, so the same control keeps its key while nothing moves, and two
                // identical labels in different places differ.
                Vector2 p = GUIUtility.GUIToScreenPoint(r.position);
                key = (key * 397 ^ (int)p.x) * 397 ^ (int)p.y;
            }
            // 0 is kept for nothing under the cursor, so a key that happens to be 0 becomes 1.
            return key != 0 ? key : 1; // 0 means nothing under the cursor.
        }

        // The game-menu highlight: the button under the cursor blinks at the
        // menu's own rate. The hover sound only follows the switch.
        private bool BlinkOn(int id)
        {
            // Only the control whose key matches the last Repaint blinks. With the setting off it
            // stays lit; with a frequency of 0.2 it is lit for 0.2 s, off for 0.2 s, and so on.
            return id == lastHoverKey && (!Plugin.BlinkHighlight.Value
                || (int)((Time.unscaledTime - hoverSince) / blinkFrequency) % 2 == 0);
        }

        // The whole-number scale a bitmap font is drawn at for a point size;
        // 1 for a dynamic font, which Unity sizes itself.
        private int TextScale(int size)
        {
            // Dynamic fonts are sized by Unity, so no extra scaling is applied.
            if (pixelFont == null || pixelFont.dynamic) return 1;
            // A font reporting no line height is treated as 10 high.
            int lineHeight = pixelFont.lineHeight > 0 ? pixelFont.lineHeight : 10;
            // Example: size 15 at u = 2 gives F = 30; with a line height of 10 the font draws at
            // scale 3.
            return Mathf.Max(1, Mathf.RoundToInt((float)F(size) / lineHeight));
        }

        // Sets up the text style and, above scale 1, scales the GUI around the
        // area's corner; returns the matrix to restore.
        private Matrix4x4 BeginText(Rect r, int size, Color color, TextAnchor anchor, out Rect inner)
        {
            Matrix4x4 old = GUI.matrix;
            int scale = TextScale(size);
            // At scale 1 the pixel size is set directly. Above it, 0 leaves the font at its own
            // size and the matrix does the scaling.
            text.fontSize = scale == 1 ? F(size) : 0;
            text.normal.textColor = color;
            text.alignment = anchor;
            inner = r;
            if (scale > 1)
            {
                // Scaling around the area's top-left corner keeps that corner in place.
                GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), r.position);
                // The inner rect is in the scaled units, so sizes are divided by the scale.
                inner = new Rect(r.x, r.y, r.width / scale, r.height / scale);
            }
            return old;
        }

        private void Label(Rect r, string s, int size, Color color, TextAnchor anchor)
        {
            // Inside a scroll view, text that does not fit wholly in it is skipped.
            if (clipView.HasValue)
            {
                // Counts lines from the newlines and estimates the height at 1.2 times the pixel
                // size per line.
                int lines = 1;
                for (int i = 0; i < s.Length; i++) if (s[i] == '\n') lines++;
                float height = F(size) * 1.2f * lines;
                float top = r.y, bottom = r.yMax;
                // Middle-aligned text is measured around the rect's centre; upper-aligned text
                // from the top, no taller than the rect.
                if (anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.MiddleCenter || anchor == TextAnchor.MiddleRight)
                {
                    top = r.center.y - height / 2f;
                    bottom = r.center.y + height / 2f;
                }
                else if (anchor == TextAnchor.UpperLeft || anchor == TextAnchor.UpperCenter || anchor == TextAnchor.UpperRight)
                {
                    bottom = Mathf.Min(r.yMax, r.y + height);
                }
                // The text's top and bottom in overlay units outside the scroll view, the same
                // space as clipView.
                float screenTop = GUIUtility.GUIToScreenPoint(new Vector2(r.x, top)).y / guiScale;
                float screenBottom = GUIUtility.GUIToScreenPoint(new Vector2(r.x, bottom)).y / guiScale;
                // Text that sticks out of the view by more than one unit is skipped entirely, not
                // cut.
                if (screenTop < clipView.Value.y - 1f || screenBottom > clipView.Value.yMax + 1f) return;
            }
            Rect inner;
            Matrix4x4 old = BeginText(r, size, color, anchor, out inner);
            // The mod's bitmap drawing is used when it exists, with the style's wordWrap passed
            // through; otherwise Unity's label.
            if (pixelText != null) pixelText.Draw(inner, s, color, anchor, text.wordWrap, 0f);
            else GUI.Label(inner, s, text);
            GUI.matrix = old;
        }

        // Text width in overlay units, cached per size until the scale changes.
        private float Measure(string s, int size)
        {
            // A new scale makes every cached width wrong, so the whole cache is dropped.
            if (measureU != u) { measureCache.Clear(); measureU = u; }
            Dictionary<string, float> widths;
            if (!measureCache.TryGetValue(size, out widths)) measureCache[size] = widths = new Dictionary<string, float>();
            float width;
            if (widths.TryGetValue(s, out width)) return width;
            int scale = TextScale(size);
            // Bitmap widths are in the font's units, so they are multiplied by the scale to get
            // overlay units.
            if (pixelText != null) return widths[s] = pixelText.Width(s) * scale;
            text.fontSize = scale == 1 ? F(size) : 0;
            // Unity's measurement at the same font size the label would use.
            return widths[s] = text.CalcSize(new GUIContent(s)).x * scale;
        }

        // Wrapped text height in layout units for a layout width.
        private float WrappedHeight(string s, int size, float width)
        {
            if (heightU != u) { heightCache.Clear(); heightU = u; }
            // One flat key covers size, layout width and text.
            string key = size + "|" + width + "|" + s;
            float height;
            if (heightCache.TryGetValue(key, out height)) return height;
            int scale = TextScale(size);
            // The layout width becomes the font's units (× u ÷ scale), and the height comes back
            // in layout units (× scale ÷ u).
            if (pixelText != null) return heightCache[key] = pixelText.Height(s, width * u / scale, true) * scale / u;
            text.fontSize = scale == 1 ? F(size) : 0;
            bool wrap = text.wordWrap;
            text.wordWrap = true;
            // Unity's measurement needs wrapping on, so it is switched on only for this call and
            // restored after.
            height = text.CalcHeight(new GUIContent(s), width * u / scale) * scale / u;
            text.wordWrap = wrap;
            return heightCache[key] = height;
        }

        private void Dash(Rect r)
        {
            // The 8-texel pattern repeats once per 8 × u overlay units: a 5-unit dash, then a
            // 3-unit gap.
            GUI.DrawTextureWithTexCoords(r, texDash, new Rect(0f, 0f, r.width / (8f * u), 1f));
        }

        private bool FrameButton(Rect r, string label, bool primary, int size, bool arrow = false)
        {
            // Keyed by label and position, so buttons with the same caption in different places
            // differ.
            int id = Key(Kind.Button, label, true, r);
            bool over = Hover(r, id);
            // Lit means the blink phase is on; over without lit shows the plain hover frame.
            bool lit = over && BlinkOn(id);
            // Priority: blinking hover fill, then the primary fill, then the hover frame, then the
            // plain frame.
            GUIStyle style = lit ? frameFilledHover : primary ? frameFilled : over ? frameHover : frame;
            // An invisible style would hide the frame, so the style itself draws the frame and the
            // label is drawn over it.
            bool clicked = GUI.Button(r, GUIContent.none, style);
            // Filled buttons use dark ink; unfilled ones use red, bright when hovered.
            Label(r, label, size, InkFor(primary || lit, over), TextAnchor.MiddleCenter);
            // The arrow is drawn in the dark ink near the right end, 60 % of the button's height.
            if (arrow && texContinue != null)
            {
                Color was = GUI.color;
                GUI.color = Bg;
                GUI.DrawTexture(new Rect(r.xMax - r.height * 0.8f, r.y + r.height * 0.2f, r.height * 0.6f, r.height * 0.6f), texContinue);
                GUI.color = was;
            }
            if (clicked) CommandLineTextDisplayer.PlayCommandLineClickSound();
            return clicked;
        }

        private static Color InkFor(bool filled, bool over)
        {
            if (filled) return Bg;
            return over ? RedBright : Red;
        }

        private bool TabButton(Rect r, string label, bool active)
        {
            int id = Key(Kind.Tab, label, false, r);
            bool over = Hover(r, id);
            // The active tab does not blink; it is already filled.
            bool lit = over && !active && BlinkOn(id);
            bool filled = active || lit;
            if (filled) GUI.DrawTexture(r, lit ? texRedBright : texRed);
            // The hover frame shows only on an unfilled tab.
            bool clicked = GUI.Button(r, GUIContent.none, over && !filled ? frameHover : GUIStyle.none);
            Label(r, label, 16, InkFor(filled, over), TextAnchor.MiddleCenter);
            if (clicked) CommandLineTextDisplayer.PlayCommandLineClickSound();
            return clicked;
        }

        private bool IconButton(Rect r, Texture icon)
        {
            int id = Key(Kind.Icon, null, true, r);
            bool over = Hover(r, id);
            bool clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
            Color was = GUI.color;
            // While blinking on, the icon shows its own colours untinted; otherwise it is tinted
            // red.
            GUI.color = over && BlinkOn(id) ? Color.white : InkFor(false, over);
            if (icon != null) GUI.DrawTexture(r, icon);
            else Label(r, "X", 20, GUI.color, TextAnchor.MiddleCenter);
            GUI.color = was;
            if (clicked) CommandLineTextDisplayer.PlayCommandLineClickSound();
            return clicked;
        }

        // A scrolling grid of card-sized tiles; only the rows in view are drawn,
        // and the click is handled after the scroll view is closed.
        private void TileGrid<T>(Rect view, List<T> entries, ref Vector2 scroll, Func<Rect, T, Click> tile, Action<T, Click> onClick, bool scrollbar = true, float size = 1f)
        {
            // Tiles scale by whole numbers of u (at least 1) times the size factor, which keeps
            // card pixels whole.
            float scale = Mathf.Max(1f, Mathf.Floor(u)) * size;
            float tw = CardFace.W * scale, th = CardFace.H * scale, gap = 14f * u;
            // Columns that fit, 24 units kept for the scrollbar. Example: tiles 114 wide with a 14
            // gap in 800 units give (800 − 24) ÷ 128 = 6.
            int each = Mathf.Max(1, (int)((view.width - 24f * u) / (tw + gap)));
            // Rounds up, so a part-filled last row still counts.
            int rows = (entries.Count + each - 1) / each;
            // Spare width is split evenly on both sides, so the columns are centred.
            float left = 6f * u + Mathf.Max(0f, view.width - 20f * u - 12f * u - (each * (tw + gap) - gap)) / 2f;
            // 10 extra units at the bottom, so the last row's enlarged hover does not touch the
            // edge.
            Rect content = new Rect(0f, 0f, view.width - 20f * u, rows * (th + gap) + 10f * u);
            clipView = view;
            scroll = GUI.BeginScrollView(view, scroll, content, false, scrollbar);
            // One extra row above and below what is visible, so enlarged tiles near the edges are
            // still drawn.
            int firstRow = Mathf.Max(0, Mathf.FloorToInt((scroll.y - 8f * u) / (th + gap)) - 1);
            int lastRow = Mathf.CeilToInt((scroll.y + view.height) / (th + gap)) + 1;
            T clicked = default(T);
            Click click = Click.None;
            // Starts at the first visible row's first entry and stops after the last visible row.
            for (int i = firstRow * each; i < entries.Count && i / each <= lastRow; i++)
            {
                Rect cell = new Rect(left + i % each * (tw + gap), 8f * u + i / each * (th + gap), tw, th);
                Click result = tile(cell, entries[i]);
                // If more than one tile reports a click in one event, the last one wins.
                if (result != Click.None) { clicked = entries[i]; click = result; }
            }
            GUI.EndScrollView();
            clipView = null;
            // The handler runs after the scroll view closes, so it can change the list without
            // breaking the loop.
            if (click != Click.None) onClick(clicked, click);
        }

        private static Click TileClick(Rect r, bool over)
        {
            Event ev = Event.current;
            // Right-click is taken on press and used at once, so the invisible button below never
            // sees it.
            if (over && ev.type == EventType.MouseDown && ev.button == 1)
            {
                ev.Use();
                return Click.Remove;
            }
            // GUI.Button reports a completed click; only the left button counts as adding.
            if (!GUI.Button(r, GUIContent.none, GUIStyle.none) || ev.button != 0) return Click.None;
            return Click.Add;
        }

        private string TextBox(Rect box, string value, string placeholder, int maxLength = 0)
        {
            // The frame is drawn under both kinds of box.
            GUI.Box(box, GUIContent.none, frame);
            Rect area = new Rect(box.x + 6f * u, box.y, box.width - 12f * u, box.height);
            // With the mod's bitmap text the box is drawn by PixelTextBox; otherwise by Unity's
            // text field in the same style.
            if (pixelText != null) value = PixelTextBox(box, area, value, maxLength);
            else
            {
                Rect inner;
                Matrix4x4 old = BeginText(area, 15, RedBright, TextAnchor.MiddleLeft, out inner);
                // Unity's own field enforces maxLength when one is given.
                value = maxLength > 0 ? GUI.TextField(inner, value, maxLength, text) : GUI.TextField(inner, value, text);
                GUI.matrix = old;
            }
            // The placeholder shows only while the box is empty, focused or not.
            if (value.Length == 0) Label(new Rect(box.x + 8f * u, box.y, box.width - 16f * u, box.height), placeholder, 15, RedDim, TextAnchor.MiddleLeft);
            return value;
        }

        private void DrawCopyBadge(Rect card, string badge)
        {
            // Scale from the tile's width, so the badge's offset follows enlarged or smaller
            // tiles; its size stays fixed.
            float scale = card.width / CardFace.W;
            Rect r = new Rect(card.x + 5f * scale, card.y + 32f * scale, 32f * u, 24f * u);
            GUI.DrawTexture(r, texRed);
            Label(r, badge, 15, Bg, TextAnchor.MiddleCenter);
        }

        private static void DrawPortraitBox(Rect r, CardInfo c)
        {
            // A failure is reported, and nothing is drawn in its place.
            try { CardFace.DrawPortraitBox(r, c); }
            catch (Exception e) { CardFace.Report(c, "portrait", e); }
        }

        private static void DrawPortrait(Rect r, CardInfo c)
        {
            // Uses the full portrait when there is one, else the pixel portrait.
            Art.Draw(r, c.portraitTex != null ? c.portraitTex : c.pixelPortrait);
        }

        // --- Styles --------------------------------------------------------------
        private static Texture2D Tex(int w, int h, Func<int, int, Color> px, TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            // Point filtering keeps the pixel art sharp. HideAndDontSave keeps the texture out of
            // the scene and out of Unity's unloading of unused assets.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = wrap,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Filled pixel by pixel from the callback; in Unity textures y = 0 is the bottom row.
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                    tex.SetPixel(x, y, px(x, y));
            // Uploads the pixels to the GPU; without it the changes are not used.
            tex.Apply();
            return tex;
        }

        // A one-pixel border around a fill, stretched over the rect.
        private static GUIStyle FrameStyle(Color border, Color fill)
        {
            // A 3×3 texture with a one-pixel border: the centre pixel stretches to fill, and the
            // border stays one pixel thick.
            return new GUIStyle
            {
                normal = { background = Tex(3, 3, (x, y) => x == 1 && y == 1 ? fill : border) },
                border = new RectOffset(1, 1, 1, 1),
            };
        }

        // The menu's own pixel font, or the game's bitmap font as a fallback.
        private static Font FindPixelFont()
        {
            try
            {
                // Takes the first font found on a PixelText under the menu, inactive children
                // included.
                foreach (GBC.PixelText label in Menu.GetComponentsInChildren<GBC.PixelText>(true))
                {
                    Font font = GameInternals.PixelTextFont(label);
                    if (font != null) return font;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; the fallback below is tried next.
                Plugin.Log.LogWarning("Pixel font lookup failed: " + e.Message);
            }
            // Returns null if that resource is missing; InitStyles then keeps Unity's font.
            return Resources.Load<Font>("fonts/pixel art fonts/marksman crisp/marksman (crisp)");
        }

        private void InitStyles()
        {
            // Runs once: after both the skin and the background exist, later calls return here.
            if (skin != null && texBg != null) return;
            Color clear = new Color(0f, 0f, 0f, 0f);
            // A faint red used for hover fills and the scrollbar track.
            Color redTint = new Color(Red.r, Red.g, Red.b, 0.15f);
            texBg = Tex(1, 1, (x, y) => Bg);
            texRed = Tex(1, 1, (x, y) => Red);
            texRedBright = Tex(1, 1, (x, y) => RedBright);
            // Eight texels: five red, three clear, repeated by Dash.
            texDash = Tex(8, 1, (x, y) => x < 5 ? Red : clear, TextureWrapMode.Repeat);
            // A dark top row and two clear rows. Repeated vh ÷ 3 times over the overlay, that
            // gives one dark line every 3 overlay units.
            texScan = Tex(1, 3, (x, y) => y == 0 ? new Color(0f, 0f, 0f, 0.22f) : clear, TextureWrapMode.Repeat);
            frame = FrameStyle(Red, clear);
            frameHover = FrameStyle(RedBright, redTint);
            frameFilled = FrameStyle(Red, Red);
            frameFilledHover = FrameStyle(RedBright, RedBright);
            texBack = Resources.Load<Texture>("art/ui/ascension/ascensionmenu_back");
            texContinue = Resources.Load<Texture>("art/ui/ascension/ascensionmenu_continue");

            // Takes the blink rate of any loaded menu blink effect with a positive rate; otherwise
            // the 0.2 default stays.
            AscensionMenuBlinkEffect blink = Resources.FindObjectsOfTypeAll<AscensionMenuBlinkEffect>()
                .FirstOrDefault(b => b.originalFrequency > 0f);
            if (blink != null) blinkFrequency = blink.originalFrequency;

            pixelFont = FindPixelFont();
            Plugin.Log.LogDebug("Menu font: " + (pixelFont != null
                ? string.Format("{0} (dynamic={1}, lineHeight={2})", pixelFont.name, pixelFont.dynamic, pixelFont.lineHeight)
                : "default"));

            // The game's skin is copied, so changes here do not touch the skin other GUI uses.
            skin = Instantiate(GUI.skin);
            if (pixelFont != null) skin.font = pixelFont;
            // A thin red scrollbar without arrow buttons; the margin keeps it 6 units from the
            // content.
            skin.verticalScrollbar = new GUIStyle
            {
                normal = { background = Tex(1, 1, (x, y) => redTint) },
                fixedWidth = 8f,
                margin = new RectOffset(6, 0, 0, 0),
            };
            skin.verticalScrollbarThumb = new GUIStyle { normal = { background = texRed }, fixedWidth = 8f };
            skin.verticalScrollbarUpButton = GUIStyle.none;
            skin.verticalScrollbarDownButton = GUIStyle.none;
            skin.settings.cursorColor = Red;
            // A translucent red used by DrawBoxText for the selection.
            skin.settings.selectionColor = new Color(Red.r, Red.g, Red.b, 0.4f);

            // Text does not wrap by default and is clipped to its rectangle.
            text = new GUIStyle { font = pixelFont, richText = false, wordWrap = false, clipping = TextClipping.Clip };
            // The mod draws text itself only for bitmap fonts, and only when BitmapText reports it
            // can use the font.
            if (pixelFont != null && !pixelFont.dynamic)
            {
                pixelText = new BitmapText(pixelFont);
                if (!pixelText.Usable) pixelText = null;
            }
            Plugin.Log.LogDebug("Menu text drawn by " + (pixelText != null ? "the mod, glyph by glyph" : "Unity"));
        }

        /// <summary>
        /// The contents of a hover tip: a header, an optional subtitle and lines with optional
        /// icons.
        /// </summary>
        private class CardTip
        {
            internal readonly string header;
            internal readonly string subtitle;
            internal readonly List<TipLine> lines;

            internal CardTip(string header, string subtitle, List<TipLine> lines)
            {
                this.header = header;
                // Null is stored as empty, so DrawCardTip can test the subtitle's length.
                this.subtitle = subtitle ?? "";
                // A null list becomes empty, so tips without lines still draw.
                this.lines = lines ?? new List<TipLine>();
            }

            /// <summary>
            /// A single line of text without an icon.
            /// </summary>
            internal CardTip(string header, string subtitle, string text)
                : this(header, subtitle, new List<TipLine> { new TipLine(null, text) })
            {
            }
        }

        /// <summary>
        /// None is 0, so default(Click) in TileGrid means no click.
        /// </summary>
        private enum Click
        {
            None = 0,
            Add = 1,
            Remove = 2,
        }

        /// <summary>
        /// Multiplied into hover keys, so controls of different kinds hash apart.
        /// </summary>
        private enum Kind
        {
            Button = 1,
            Tab = 2,
            Icon = 3,
            Card = 4,
            Item = 5,
            Tribe = 6,
            Sigil = 7,
            TextBox = 8,
        }

        /// <summary>
        /// Stored by name in the remembered view, so renaming a member stops an older saved page
        /// from being restored.
        /// </summary>
        private enum Page
        {
            Cards = 0,
            Items = 1,
            Totem = 2,
            Decks = 3,
            Settings = 4,
        }

        /// <summary>
        /// The values are indexes into SettingsTabLabels.
        /// </summary>
        private enum SettingsTab
        {
            Rules = 0,
            Random = 1,
            Display = 2,
        }
    }
}

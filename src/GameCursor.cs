/*
 * Draws the game's own cursor sprites through IMGUI while the deck builder is open, with a fading
 * trail of ghost copies behind the mouse. Take disables the game's cursor interaction and, on
 * first use, reads the sprites, scale and trail settings from the game's InteractionCursor; if no
 * sprite is found, the system cursor is shown instead. Update adds a ghost each time the trail
 * interval passes, and Draw, from OnGUI, removes expired ghosts, draws the rest fading, then the
 * current cursor on top. Timing uses unscaled time, so it does not depend on Time.timeScale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KCMDeckBuilder
{
    // The game's own pixel art cursor plus its own little trail behind the mouse, drawn while the
    // deck builder is open. When the game's cursor sprites are not available the system cursor
    // is shown instead.
    internal class GameCursor
    {
        private const DiskCardGame.CursorType PointerCursor = DiskCardGame.CursorType.Pointer;

        /// <summary>
        /// Current uses index 0 for the normal cursor and index 10 for the pointer, clamped to the
        /// last entry.
        /// </summary>
        private List<Sprite> sprites;
        private List<Sprite> downSprites;
        private float scale;

        private readonly List<Ghost> ghosts = new List<Ghost>();
        /// <summary>
        /// Defaults, replaced in Init by the game's own trail values when those are positive.
        /// </summary>
        private float trailFrequency = 0.03f;
        private float trailBrightness = 0.9f;
        /// <summary>
        /// Unscaled seconds since the last ghost was added.
        /// </summary>
        private float trailTimer;
        /// <summary>
        /// Each ghost fades out and is removed this many seconds after it is added.
        /// </summary>
        private const float GhostLife = 0.115f;

        private bool ready;
        /// <summary>
        /// Init runs only once per instance, even when it failed; ready is true only when a first
        /// sprite was found.
        /// </summary>
        private bool tried;

        internal bool PointerForced { get; private set; }

        private static Vector2 MousePosition
        {
            // IMGUI counts y down from the top while Input counts up from the bottom: on a
            // 1080-pixel screen, mouse y 1000 becomes 80.
            get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); }
        }

        // take = the builder uses the game's own pixel art cursor while open.
        internal void Take(bool take)
        {
            DiskCardGame.InteractionCursor ic = Singleton<DiskCardGame.InteractionCursor>.Instance;
            if (ic == null)
                return;
            ic.InteractionDisabled = take;
            // Any forced pointer is cleared both when taking and when releasing.
            SetPointer(false);
            if (take)
                Init();
            // The system cursor shows only while taken without game sprites; releasing hides it as
            // well.
            bool showOs = take && !ready; // no game cursor to draw -> fall back to the system one
            ic.OSCursorShown = showOs;
            Cursor.visible = showOs;
            // Drops ghosts left from a previous opening.
            ghosts.Clear();
        }

        internal void SetPointer(bool on)
        {
            DiskCardGame.InteractionCursor ic = Singleton<DiskCardGame.InteractionCursor>.Instance;
            // Skips when already in the asked state, so the forced type is not set or cleared
            // twice.
            if (ic == null || on == PointerForced)
                return;
            if (on)
                ic.ForceCursorType(PointerCursor);
            else
                ic.ClearForcedCursorType();
            PointerForced = on;
        }

        // Once a frame (Update).
        internal void Update(bool pointer)
        {
            if (!ready)
                return;
            Cursor.visible = false;
            trailTimer += Time.unscaledDeltaTime;
            // At 0.03 s and 60 fps (about 0.0167 s a frame) the timer passes 0.03 on the second
            // frame, so a ghost is added about every other frame; the reset drops the leftover
            // time.
            if (trailTimer <= trailFrequency)
                return;
            trailTimer = 0f;
            ghosts.Add(new Ghost
            {
                Pos = MousePosition,
                Sprite = Current(pointer),
                Born = Time.unscaledTime,
            });
        }

        // Called from OnGUI, ghosts first.
        internal void Draw(bool pointer)
        {
            if (!ready)
                return;
            Matrix4x4 oldMatrix = GUI.matrix;
            // Identity draws in raw screen pixels whatever GUI scaling the caller set; the old
            // matrix is put back at the end.
            GUI.matrix = Matrix4x4.identity;
            float now = Time.unscaledTime;
            // Counting down keeps the remaining indices valid while removing.
            for (int i = ghosts.Count - 1; i >= 0; i--)
            {
                if (now - ghosts[i].Born > GhostLife)
                    ghosts.RemoveAt(i);
            }
            foreach (Ghost g in ghosts)
            {
                // Alpha falls linearly from 0.5 to 0 over GhostLife: a ghost 0.0575 s old gets
                // 0.25.
                float a = 0.5f * (1f - (now - g.Born) / GhostLife);
                DrawSprite(g.Sprite, g.Pos,
                           new Color(trailBrightness, trailBrightness, trailBrightness, a));
            }
            DrawSprite(Current(pointer), MousePosition, Color.white);
            GUI.matrix = oldMatrix;
        }

        private Sprite Current(bool pointer)
        {
            int i = Mathf.Min(sprites.Count - 1, pointer ? 10 : 0);
            // The pressed sprite is used only while the left button is held and the pressed list
            // has that index.
            bool down = Input.GetMouseButton(0) && downSprites != null && downSprites.Count > i;
            return (down ? downSprites : sprites)[i];
        }

        private void DrawSprite(Sprite sp, Vector2 pos, Color color)
        {
            Texture2D tex = sp.texture;
            Rect r = sp.textureRect;
            // Places the sprite so its pivot, counted in pixels from the sprite's bottom-left,
            // sits on the mouse: a 16-pixel-high sprite with pivot (0, 16) at scale 3 has its
            // top-left corner exactly at the mouse.
            Rect rect = new Rect(pos.x - sp.pivot.x * scale,
                                 pos.y - (r.height - sp.pivot.y) * scale,
                                 r.width * scale,
                                 r.height * scale);
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTextureWithTexCoords(rect, tex, Art.Uv(sp));
            GUI.color = old;
        }

        // Sprites and the drawing scale, the same way the game sizes its own cursor:
        // world units per pixel × screen pixels per unit.
        private void Init()
        {
            if (tried)
                return;
            tried = true;
            try
            {
                DiskCardGame.InteractionCursor ic = Singleton<DiskCardGame.InteractionCursor>.Instance;
                sprites = GameInternals.Field<List<Sprite>>(ic, "cursorTextures");
                downSprites = GameInternals.Field<List<Sprite>>(ic, "cursorDownTextures");
                SpriteRenderer sr = GameInternals.Field<SpriteRenderer>(ic, "mainCursor");
                Camera cam = GameInternals.Field<Camera>(ic, "rayCamera");
                DiskCardGame.CursorTrailEffect trail = GameInternals.Field<DiskCardGame.CursorTrailEffect>(ic, "trailEffect");
                if (trail != null)
                {
                    if (trail.originalFrequency > 0f)
                        trailFrequency = trail.originalFrequency; // clone interval of the game trail
                    float b = GameInternals.Field<float>(trail, "cloneBrightness");
                    if (b > 0f)
                        trailBrightness = b; // same white factor the game gives the clones
                }
                Sprite sp0 = sprites != null && sprites.Count > 0 ? sprites[0] : null;
                if (sp0 != null && sr != null && cam != null && cam.orthographic)
                    scale = sr.transform.lossyScale.x * Screen.height / (2f * cam.orthographicSize * sp0.pixelsPerUnit);
                // Also catches scale still 0 when the camera or renderer was missing: height / 360
                // rounded, at least 1, so 1080 gives 3 and 720 gives 2.
                if (scale <= 0.5f || scale > 20f)
                    scale = Mathf.Max(1f, Mathf.Round(Screen.height / 360f));
                ready = sp0 != null;
                Plugin.Log.LogDebug(string.Format("Game cursor: {0}, scale {1:0.##}, trail {2:0.###}s",
                                                  ready ? "ok" : "not found", scale, trailFrequency));
            }
            catch (System.Exception ex)
            {
                // After an exception Take shows the system cursor, and since tried stays true Init
                // is not retried.
                ready = false;
                Plugin.Log.LogWarning("Game cursor unavailable, using the system cursor: " + ex.Message);
            }
        }

        /// <summary>
        /// A snapshot of position and sprite when added; Born is in unscaled time, compared with
        /// GhostLife in Draw.
        /// </summary>
        private struct Ghost
        {
            public Vector2 Pos;
            public Sprite Sprite;
            public float Born;
        }
    }
}

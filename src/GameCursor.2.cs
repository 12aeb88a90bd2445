using System.Collections.Generic;
using DiskCardGame;
using HarmonyLib;
using UnityEngine;

namespace KCMDeckBuilder
{
    // Draws the modded screens with the cursor and hover-trail the game uses.
    internal class GameCursor2
    {
        /// <summary>
        /// Each trail ghost fades out over this many seconds of unscaled time, then Draw drops it
        /// from the list.
        /// </summary>
        private const float GhostLife = 0.115f;
        private readonly List<Ghost> ghosts = new List<Ghost>();
        private List<Sprite> sprites;   // [0] arrow ... [10] pointer
        private List<Sprite> downSprites; // the same images in their pressed pose
        private float scale;
        private float trailTimer;
        private float trailFrequency = 0.03f;
        private float trailBrightness = 0.9f;
        private bool ready, tried;

        internal bool PointerForced { get; private set; }

        private static Vector2 MousePosition
        {
            get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); }
        }

        // While one of the mod's screens is up: hand the cursor over to the mod (keeps its look).
        internal void Take(bool take)
        {
            InteractionCursor ic = Singleton<InteractionCursor>.Instance;
            if (ic == null) { return; }
            ic.InteractionDisabled = take;
            SetPointer(false);
            if (take) { Init(); }           // after InteractionDisabled: SetInteractionDisabled would resize the cursor
            // The system cursor stays visible only when the mod takes over and the game's sprites
            // were not found; otherwise the drawn sprite stands in for it.
            bool sw = take && !ready;
            ic.OSCursorShown = sw;
            Cursor.visible = sw;           // the game keeps re-showing the system cursor
            ghosts.Clear();
        }

        // Pointing finger while hovering one of the mod's clickable elements.
        internal void SetPointer(bool on)
        {
            InteractionCursor ic = Singleton<InteractionCursor>.Instance;
            if (ic == null || on == PointerForced) { return; }
            if (on) { ic.ForceCursorType(CursorType.Pointer); }
            else { ic.ClearForcedCursorType(); }
            PointerForced = on;
        }

        /// <summary>
        /// A ghost is added at most once per trailFrequency seconds. Unscaled time keeps the trail
        /// going while the game's time scale is zero.
        /// </summary>
        internal void Update(bool pointer)
        {
            // The system cursor is hidden again every frame, because the game turns it back on.
            if (!ready) { return; }
            Cursor.visible = false;
            trailTimer += Time.unscaledDeltaTime;
            if (trailTimer <= trailFrequency) { return; }
            trailTimer = 0f;
            ghosts.Add(new Ghost
            {
                Pos = MousePosition,
                Sprite = Current(pointer),
                Born = Time.unscaledTime
            });
        }

        internal void Draw(bool pointer)
        {
            if (!ready) { return; }
            // Ghost positions are in screen pixels with y counted down from the top, so any
            // scaling GUI matrix is swapped out while drawing and restored afterwards.
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            float now = Time.unscaledTime;
            for (int i = ghosts.Count - 1; i >= 0; i--)
            {
                // Expired ghosts are removed from the back so the indices still to be visited stay
                // valid.
                if (now - ghosts[i].Born > GhostLife) { ghosts.RemoveAt(i); }
            }
            foreach (Ghost g in ghosts)
            {
                // The alpha runs from 0.5 at birth down to 0 at GhostLife. For example, a ghost
                // aged 0.0575 s has 0.5 * (1 - 0.5) = 0.25.
                float a = 0.5f * (1f - (now - g.Born) / GhostLife);   // the game's clone fade, dimmer
                DrawSprite(g.Sprite, g.Pos, new Color(trailBrightness, trailBrightness, trailBrightness, a));
            }
            DrawSprite(Current(pointer), MousePosition, Color.white);
            GUI.matrix = saved;
        }

        private Sprite Current(bool pointer)
        {
            // Clamped so a shorter sprite list falls back to its last entry instead of indexing
            // past the end.
            int i = Mathf.Min(sprites.Count - 1, pointer ? PointerIndex : 0);
            // The pressed pose is used only when a matching entry exists; otherwise the normal
            // sprite is shown while the button is held.
            bool click = Input.GetMouseButton(0) && downSprites != null && downSprites.Count > i;
            return (click ? downSprites : sprites)[i];
        }

        private const int PointerIndex = 10;

        private void DrawSprite(Sprite sp, Vector2 pos, Color color)
        {
            Texture2D tex = sp.texture;
            Rect r = sp.textureRect;
            // The sprite pivot is measured from the bottom-left in texture pixels, while GUI y
            // grows downward, so the box top is pos.y minus the part of the sprite above the
            // pivot.
            Rect box = new Rect(pos.x - sp.pivot.x * scale, pos.y - (r.height - sp.pivot.y) * scale,
                r.width * scale, r.height * scale);
            Color saved = GUI.color;
            GUI.color = color;
            GUI.DrawTextureWithTexCoords(box, tex,
                new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height));
            GUI.color = saved;
        }

        private void Init()
        {
            // This runs only once. After a failure the mod keeps the system cursor for the rest of
            // the session instead of retrying.
            if (tried) { return; }
            tried = true;
            try
            {
                var f = Traverse.Create(Singleton<InteractionCursor>.Instance);
                sprites = f.Field("cursorTextures").GetValue<List<Sprite>>();
                downSprites = f.Field("cursorDownTextures").GetValue<List<Sprite>>();
                SpriteRenderer main = f.Field("mainCursor").GetValue<SpriteRenderer>();
                Camera cam = f.Field("rayCamera").GetValue<Camera>();
                CursorTrailEffect trail = f.Field("trailEffect").GetValue<CursorTrailEffect>();
                if (trail != null)
                {
                    if (trail.originalFrequency > 0f) { trailFrequency = trail.originalFrequency; }
                    trailBrightness = Traverse.Create(trail).Field("cloneBrightness").GetValue<float>();
                }
                Sprite sp = sprites != null && sprites.Count > 0 ? sprites[0] : null;
                if (sp != null && main && cam && cam.orthographic)
                {
                    // One world unit covers Screen.height / (2 * orthographicSize) pixels. For
                    // example, a height of 1080, a size of 5, 100 px per unit and a lossy scale of
                    // 3 give 1080 * 3 / 1000 = 3.24.
                    scale = main.transform.lossyScale.x * Screen.height / (2f * cam.orthographicSize * sp.pixelsPerUnit);
                }
                // A scale outside (0.5, 20] is replaced with one screen pixel per 360 rows of
                // height. At 1080 that is 3, and it is never below 1.
                if (scale <= 0.5f || scale > 20f) { scale = Mathf.Max(1f, Mathf.Round(Screen.height / 360f)); }
                ready = sp != null;
                Plugin.Log.LogDebug("Game cursor: " + (ready ? "ok" : "not found") + ", scale " + scale.ToString("0.##") +
                    ", trail " + trailFrequency.ToString("0.###") + "s");
            }
            catch (System.Exception e)
            {
                ready = false;
                Plugin.Log.LogWarning("Game cursor unavailable, using the system cursor: " + e.Message);
            }
        }

        private struct Ghost
        {
            public Vector2 Pos;
            public Sprite Sprite;
            public float Born;
        }
    }
}

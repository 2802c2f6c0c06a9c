/*
 * Supplies eight 24x24 UI icons. Each is resolved on first access and then cached in a static
 * field. A getter first asks the game's content finder for a texture at a fixed path. If no usable
 * texture comes back, or the lookup throws, it allocates a blank RGBA32 texture and has a matching
 * generator paint a fallback shape. Every generator clears the texture to transparent and then
 * stacks circle and rectangle fills in order, so later fills overwrite earlier ones. The pixel
 * edits reach the GPU only through the single Apply call made after the generator returns.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace LanviTro
{
    public static class LanviTroIcons
    {
        /// <summary>
        /// Cache fields start null and are set by their getters; Unity's overloaded == also reports
        /// a destroyed texture as null, so such a texture would be resolved again on the next
        /// access.
        /// </summary>
        private static Texture2D _streamLive;
        private static Texture2D _sellCart;
        private static Texture2D _giftBox;
        private static Texture2D _heatBolt;
        private static Texture2D _follow;
        private static Texture2D _chatBubble;
        private static Texture2D _viewer;
        private static Texture2D _settings;

        /// <summary>
        /// All eight getters follow this pattern, differing only in asset path and generator; the
        /// size passed in applies only to the fallback, since a loaded asset keeps its own
        /// dimensions.
        /// </summary>
        public static Texture2D StreamLive
        {
            get
            {
                if (_streamLive == null)
                {
                    _streamLive = LoadOrGenerate("UI/Icons/StreamLive", 24, 24, GenerateStreamLive);
                }
                return _streamLive;
            }
        }

        public static Texture2D SellCart
        {
            get
            {
                if (_sellCart == null)
                {
                    _sellCart = LoadOrGenerate("UI/Icons/Cart1", 24, 24, GenerateSellCart);
                }
                return _sellCart;
            }
        }

        public static Texture2D GiftBox
        {
            get
            {
                if (_giftBox == null)
                {
                    _giftBox = LoadOrGenerate("UI/Icons/Gift1", 24, 24, GenerateGiftBox);
                }
                return _giftBox;
            }
        }

        public static Texture2D HeatBolt
        {
            get
            {
                if (_heatBolt == null)
                {
                    _heatBolt = LoadOrGenerate("UI/Icons/HeatBolt", 24, 24, GenerateHeatBolt);
                }
                return _heatBolt;
            }
        }

        public static Texture2D Follow
        {
            get
            {
                if (_follow == null)
                {
                    _follow = LoadOrGenerate("UI/Icons/Follow", 24, 24, GenerateFollow);
                }
                return _follow;
            }
        }

        public static Texture2D ChatBubble
        {
            get
            {
                if (_chatBubble == null)
                {
                    _chatBubble = LoadOrGenerate("UI/Icons/ChatBubble", 24, 24, GenerateChatBubble);
                }
                return _chatBubble;
            }
        }

        public static Texture2D Viewer
        {
            get
            {
                if (_viewer == null)
                {
                    _viewer = LoadOrGenerate("UI/Icons/Viewer", 24, 24, GenerateViewer);
                }
                return _viewer;
            }
        }

        public static Texture2D Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = LoadOrGenerate("UI/Icons/setting", 24, 24, GenerateSettings);
                }
                return _settings;
            }
        }

        /// <summary>
        /// A found texture is kept only if it is larger than 1x1 in both directions, so a 1x1
        /// result counts as missing. The false argument asks the finder not to report the miss
        /// itself. Both a miss and an exception fall through to the fallback, so callers always get
        /// a texture back.
        /// </summary>
        private static Texture2D LoadOrGenerate(string path, int w, int h, System.Action<Texture2D> generator)
        {
            try
            {
                var tex = ContentFinder<Texture2D>.Get(path, false);
                if (tex != null && tex.width > 1 && tex.height > 1)
                {
                    Log.Message($"[LanviTro] Loaded icon: {path} ({tex.width}x{tex.height})");
                    return tex;
                }
                Log.Message($"[LanviTro] Icon {path} load failed (tex={tex?.width ?? -1}x{tex?.height ?? -1}), generating fallback");
            }
            catch (System.Exception ex)
            {
                Log.Message("[LanviTro] Icon " + path + " exception: " + ex.Message + ", generating fallback");
            }
            // The false argument creates the texture without a mipmap chain, which suits a small
            // icon drawn at its own size.
            var fallback = new Texture2D(w, h, TextureFormat.RGBA32, false);
            generator(fallback);
            // Names the fallback after the last path segment, e.g. "UI/Icons/Cart1" gives "Cart1".
            fallback.name = System.IO.Path.GetFileName(path);
            // SetPixel changes stay on the CPU copy until Apply uploads them; without this the
            // icon would render with its initial contents.
            fallback.Apply();
            return fallback;
        }

        /// <summary>
        /// Tests every pixel's integer coordinate against the centre. Pixels within r-1 get the
        /// full colour, and a one-pixel rim between r-1 and r fades toward clear. Example with
        /// r=10: a pixel at distance 9.5 gets Lerp(color, clear, 0.5). SetPixel replaces rather
        /// than blends, so rim pixels overwrite whatever was beneath with the faded colour.
        /// Painting Color.clear cuts a hole.
        /// </summary>
        private static void FillCircle(Texture2D tex, float cx, float cy, float r, Color color)
        {
            for (int y = 0; y < tex.height; y++)
            {
                for (int x = 0; x < tex.width; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy));
                    if (dist <= r - 1f)
                        tex.SetPixel(x, y, color);
                    else if (dist <= r)
                        tex.SetPixel(x, y, Color.Lerp(color, Color.clear, dist - (r - 1f)));
                }
            }
        }

        /// <summary>
        /// Bounds are half-open on fractional edges. Example: rx=2.4 and rw=3 cover x=3, 4 and 5,
        /// since 5 &lt; 5.4 but 6 is not. Unity texture rows grow upward, so y=0 is the bottom row.
        /// </summary>
        private static void FillRect(Texture2D tex, float rx, float ry, float rw, float rh, Color color)
        {
            for (int y = 0; y < tex.height; y++)
            {
                for (int x = 0; x < tex.width; x++)
                {
                    if (x >= rx && x < rx + rw && y >= ry && y < ry + rh)
                        tex.SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// Without this, pixels that no shape touches would keep whatever the new texture starts
        /// with instead of being transparent.
        /// </summary>
        private static void Clear(Texture2D tex)
        {
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                    tex.SetPixel(x, y, Color.clear);
        }

        /// <summary>
        /// On 24x24, r = min(12, 12) - 2 = 10. The 30%-alpha circle of radius 11 is then overdrawn
        /// by the solid radius-10 circle, leaving only a faint outer ring.
        /// </summary>
        private static void GenerateStreamLive(Texture2D tex)
        {
            Clear(tex);
            Color streamer = new Color(0.2f, 0.8f, 1f);

            float cx = tex.width / 2f;
            float r = Mathf.Min(cx, tex.height / 2f) - 2f;

            FillCircle(tex, cx, tex.height / 2f, r + 1, new Color(streamer.r, streamer.g, streamer.b, 0.3f));
            FillCircle(tex, cx, tex.height / 2f, r, streamer);

            Color eye = Color.white;
            float eyeSize = r * 0.18f;
            // Eyes sit 3.5 px either side of centre, 0.5 px above it, with radius 1.8 on a 24px
            // icon.
            FillCircle(tex, cx - r * 0.35f, tex.height / 2f + r * 0.05f, eyeSize, eye);
            FillCircle(tex, cx + r * 0.35f, tex.height / 2f + r * 0.05f, eyeSize, eye);
            // On 24x24 this spans x 10 to 13 and y 8.5 to 9.94, so it fills just row 9, below the
            // eyes because y grows upward.
            FillRect(tex, cx - r * 0.2f, tex.height / 2f - r * 0.35f, r * 0.4f, eyeSize * 0.8f, eye);
        }

        /// <summary>
        /// Layers bottom to top on the y axis, starting at 20% of the height: a dark band, a wider
        /// gold block, two dark legs, two dark circles just under the start line, then a wide gold
        /// bar and two dark feet above.
        /// </summary>
        private static void GenerateSellCart(Texture2D tex)
        {
            Clear(tex);
            Color cart = new Color(1f, 0.78f, 0.15f);
            Color darkCart = new Color(0.7f, 0.55f, 0.1f);

            float cx = tex.width / 2f;
            float top = tex.height * 0.2f;

            FillRect(tex, cx - tex.width * 0.35f, top, tex.width * 0.7f, tex.height * 0.08f, darkCart);
            FillRect(tex, cx - tex.width * 0.28f, top + tex.height * 0.08f, tex.width * 0.56f, tex.height * 0.2f, cart);

            FillRect(tex, cx - tex.width * 0.12f, top + tex.height * 0.3f, tex.width * 0.08f, tex.height * 0.15f, darkCart);
            FillRect(tex, cx + tex.width * 0.08f, top + tex.height * 0.3f, tex.width * 0.08f, tex.height * 0.15f, darkCart);

            FillCircle(tex, cx - tex.width * 0.15f, top - tex.height * 0.02f, tex.width * 0.06f, darkCart);
            FillCircle(tex, cx + tex.width * 0.15f, top - tex.height * 0.02f, tex.width * 0.06f, darkCart);

            float bottom = top + tex.height * 0.55f;
            FillRect(tex, cx - tex.width * 0.4f, bottom, tex.width * 0.8f, tex.height * 0.08f, cart);
            FillRect(tex, cx - tex.width * 0.35f, bottom + tex.height * 0.1f, tex.width * 0.15f, tex.height * 0.15f, darkCart);
            FillRect(tex, cx + tex.width * 0.05f, bottom + tex.height * 0.1f, tex.width * 0.15f, tex.height * 0.15f, darkCart);
        }

        /// <summary>
        /// On 24x24: the variable named left is used as a y coordinate (4.8), boxWidth is 14.4,
        /// lidH is 10.8 and bodyH is 3.6. A 15.84-wide pale band is drawn first and the box rises
        /// above it. The vertical ribbon spans both. The horizontal ribbon crosses 40% up the box,
        /// and a ribbon circle sits just below the band.
        /// </summary>
        private static void GenerateGiftBox(Texture2D tex)
        {
            Clear(tex);
            Color box = new Color(1f, 0.4f, 0.65f);
            Color ribbon = new Color(1f, 0.85f, 0.3f);

            float cx = tex.width / 2f;
            float left = tex.height * 0.2f;
            float boxWidth = tex.width * 0.6f;
            float lidH = tex.height * 0.45f;
            float bodyH = tex.height * 0.15f;

            FillRect(tex, cx - boxWidth * 0.55f, left, boxWidth * 1.1f, bodyH, new Color(1f, 0.5f, 0.7f));
            FillRect(tex, cx - boxWidth / 2f, left + bodyH, boxWidth, lidH, box);
            FillRect(tex, cx - boxWidth * 0.06f, left, boxWidth * 0.12f, bodyH + lidH, ribbon);
            FillRect(tex, cx - boxWidth / 2f, left + bodyH + lidH * 0.4f, boxWidth, lidH * 0.12f, ribbon);
            FillCircle(tex, cx, left - tex.height * 0.04f, tex.width * 0.1f, ribbon);
        }

        private static void GenerateHeatBolt(Texture2D tex)
        {
            Clear(tex);
            Color bolt = new Color(1f, 0.9f, 0.2f);
            Color glow = new Color(1f, 0.5f, 0.1f);

            float cx = tex.width / 2f;
            float cy = tex.height / 2f;

            // The x offsets are fixed pixel amounts while the y values scale with height, so the
            // zigzag keeps the same width on larger textures. On 24 tall the points run from
            // y=21.6 down to y=2.4.
            float[] xs = { cx + 2, cx - 2, cx + 1, cx - 3, cx + 2, cx - 1, cx + 2 };
            float[] ys = { cy + tex.height * 0.4f, cy + tex.height * 0.12f, cy + tex.height * 0.05f, cy - tex.height * 0.15f, cy - tex.height * 0.08f, cy - tex.height * 0.35f, cy - tex.height * 0.4f };

            // Six segments between seven points, each stamped with nine radius-1.5 circles at t =
            // 0/8 to 8/8. The first three segments use the bolt colour and the last three the glow
            // colour.
            for (int i = 0; i < xs.Length - 1; i++)
            {
                float ax = xs[i], ay = ys[i];
                float bx = xs[i + 1], by = ys[i + 1];
                for (int t = 0; t <= 8; t++)
                {
                    float frac = t / 8f;
                    float px = Mathf.Lerp(ax, bx, frac);
                    float py = Mathf.Lerp(ay, by, frac);
                    FillCircle(tex, px, py, 1.5f, i < 3 ? bolt : glow);
                }
            }
        }

        /// <summary>
        /// Draws a body circle with two dark rectangles, then a smaller head circle higher up with
        /// two dark rectangles. The head is drawn after the body so it covers their overlap.
        /// </summary>
        private static void GenerateFollow(Texture2D tex)
        {
            Clear(tex);
            Color body = new Color(0.3f, 0.85f, 0.4f);
            Color dark = new Color(0.15f, 0.6f, 0.25f);

            float cx = tex.width / 2f;
            float cy = tex.height / 2f;

            FillCircle(tex, cx, cy + tex.height * 0.08f, tex.width * 0.28f, body);
            FillRect(tex, cx - tex.width * 0.22f, cy + tex.height * 0.08f, tex.width * 0.12f, tex.height * 0.25f, dark);
            FillRect(tex, cx + tex.width * 0.1f, cy + tex.height * 0.08f, tex.width * 0.12f, tex.height * 0.25f, dark);

            float headY = cy - tex.height * 0.18f;
            FillCircle(tex, cx, headY, tex.width * 0.18f, body);
            FillRect(tex, cx - tex.width * 0.13f, headY - tex.height * 0.05f, tex.width * 0.08f, tex.height * 0.12f, dark);
            FillRect(tex, cx + tex.width * 0.05f, headY - tex.height * 0.05f, tex.width * 0.08f, tex.height * 0.12f, dark);
        }

        private static void GenerateChatBubble(Texture2D tex)
        {
            Clear(tex);
            Color bubble = new Color(0.4f, 0.65f, 0.95f);
            Color dots = new Color(0.25f, 0.45f, 0.75f);

            float cx = tex.width / 2f;
            // The bubble centre is lifted 2 px; on 24x24 the body is 18 by 10.8 with its centre at
            // y=14.
            float cy = tex.height / 2f + 2;
            float w = tex.width * 0.75f;
            float h = tex.height * 0.45f;

            FillRect(tex, cx - w / 2, cy - h / 2, w, h, bubble);

            for (int i = 0; i < 3; i++)
            {
                // Three dots start 0.35w left of centre and step 0.28w apart, each 0.15w wide.
                FillRect(tex, cx - w * 0.35f + i * w * 0.28f, cy - h * 0.12f, w * 0.15f, h * 0.24f, dots);
            }

            float tailX = cx - w * 0.15f;
            float tailY = cy - h / 2 - tex.height * 0.05f;
            // The tail is three rectangles 3, 2 and 1 px wide, each 2 px further right and 0.04h
            // lower, starting just under the bubble (y=7.4 on 24x24).
            for (int i = 0; i < 3; i++)
            {
                FillRect(tex, tailX + i * 2, tailY - i * tex.height * 0.04f, 3 - i, 2, bubble);
            }
        }

        private static void GenerateViewer(Texture2D tex)
        {
            Clear(tex);
            Color user = new Color(0.6f, 0.4f, 0.9f);
            Color skin = new Color(0.95f, 0.8f, 0.65f);

            float cx = tex.width / 2f;

            // The skin circle (centre y=8.4, r=6 on 24px) must come before the larger purple
            // circle (centre y=13.92, r=7.2), which overwrites their overlap. The dark strip at y
            // 11.52 to 12.48 is drawn last so it stays visible.
            FillCircle(tex, cx, tex.height * 0.35f, tex.width * 0.25f, skin);

            FillRect(tex, cx - tex.width * 0.3f, tex.height * 0.12f, tex.width * 0.14f, tex.height * 0.18f, user);
            FillRect(tex, cx + tex.width * 0.16f, tex.height * 0.12f, tex.width * 0.14f, tex.height * 0.18f, user);

            FillCircle(tex, cx, tex.height * 0.58f, tex.width * 0.3f, user);
            FillRect(tex, cx - tex.width * 0.06f, tex.height * 0.48f, tex.width * 0.12f, tex.height * 0.04f, new Color(0.2f, 0.2f, 0.2f));
        }

        private static void GenerateSettings(Texture2D tex)
        {
            Clear(tex);
            Color gear = new Color(0.6f, 0.6f, 0.65f);

            float cx = tex.width / 2f;
            float cy = tex.height / 2f;
            float outerR = tex.width * 0.35f;
            float holeR = tex.width * 0.15f;

            FillCircle(tex, cx, cy, outerR, gear);
            // Painting clear replaces pixels instead of blending them, so this opens a true
            // transparent hole inside the disc.
            FillCircle(tex, cx, cy, holeR, Color.clear);

            // Six teeth at 60° steps, centred 9.6 px out with radius 1.92 on a 24px icon. They lie
            // outside the hole, so it survives.
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI / 3;
                float tx = cx + Mathf.Cos(angle) * (outerR + tex.width * 0.05f);
                float ty = cy + Mathf.Sin(angle) * (outerR + tex.width * 0.05f);
                FillCircle(tex, tx, ty, tex.width * 0.08f, gear);
            }
        }
    }
}

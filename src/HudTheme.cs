/*
 * Builds a dark, rounded IMGUI look and draws the mod's panel widgets with it. Textures come from
 * embedded resources and load lazily, at most once each; bit flags in loadedAssets track them, and
 * they can be shrunk on the GPU when compaction was enabled at Configure time. Immediate drawing
 * helpers such as Box, Text, Icon and Mascot paint only during Repaint events. Layout helpers read
 * Skin first so that the derived styles exist. Generated textures are kept in lists and caches so
 * that Shutdown can destroy them and reset every flag. Configure should run before any art loads,
 * because the compaction settings are copied only there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoGeral
{
    internal static class HudTheme
    {
        internal static readonly Color Orange = new Color32(255, 170, 50, 255);
        /// <summary>
        /// Accent is the same value as Orange, so changing Orange changes both.
        /// </summary>
        internal static readonly Color Accent = Orange;
        internal static readonly Color Ink = new Color32(12, 23, 33, 255);
        internal static readonly Color Panel = new Color32(18, 31, 43, 255);
        internal static readonly Color Card = new Color32(29, 46, 61, 255);
        internal static readonly Color Muted = new Color32(179, 198, 214, 255);
        internal static readonly Color White = new Color32(248, 244, 235, 255);
        internal static readonly Color Success = new Color32(102, 224, 175, 255);
        internal static readonly Color Danger = new Color32(255, 135, 126, 255);
        internal static readonly Color Line = new Color32(58, 75, 94, 255);
        internal static readonly Color Hover = new Color32(42, 61, 78, 255);
        /// <summary>
        /// Lighter orange used for the hover state of primary buttons and the dock key badge.
        /// </summary>
        static readonly Color OrangeHover = new Color32(255, 191, 100, 255);
        /// <summary>
        /// Records every texture made by Solid and Rounded so Shutdown can destroy them. Box also
        /// removes an evicted surface's texture from this list before destroying it.
        /// </summary>
        static readonly List<Texture2D> fills = new List<Texture2D>();
        /// <summary>
        /// Rounded surface styles keyed by packed RGB. Alpha is left out of the key because Box
        /// applies it through GUI.color.
        /// </summary>
        static readonly Dictionary<int, GUIStyle> surfaces = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// Keeps keys in insertion order for eviction. A cache hit does not move a key, so the
        /// oldest entry is evicted first, not the least recently used one.
        /// </summary>
        static readonly Queue<int> surfaceOrder = new Queue<int>();
        /// <summary>
        /// Open or closed state for each Foldout id. It persists across frames until Shutdown
        /// clears it.
        /// </summary>
        static readonly Dictionary<string, bool> foldouts = new Dictionary<string, bool>();

        /// <summary>
        /// Both caches are keyed by the string after L.T, so they must be cleared whenever that
        /// output can change (see ClearTextCaches).
        /// </summary>
        static readonly Dictionary<string, GUIContent> tooltips = new Dictionary<string, GUIContent>();
        static readonly Dictionary<string, GUIContent> labelContents = new Dictionary<string, GUIContent>();
        /// <summary>
        /// Parallel to TextureLimitLabels: the label at index i shows the limit at index i.
        /// </summary>
        static readonly int[] TextureLimits = { 512, 1024, 2048 };
        static readonly string[] TextureLimitLabels = { "512 px", "1024 px", "2048 px" };
        const int SurfaceCacheLimit = 64;
        const int ContentCacheLimit = 256;
        /// <summary>
        /// Config entries are null until Configure runs. DrawTextureSettings checks for this before
        /// drawing.
        /// </summary>
        static ConfigEntry<bool> compactTextures;
        static ConfigEntry<int> textureLimit;
        /// <summary>
        /// Snapshot of the config values taken in Configure. CompactTexture reads only these, so
        /// edits made in the UI apply only after a restart.
        /// </summary>
        static bool useCompactTextures;
        static int compactTextureLimit;
        /// <summary>
        /// UV width of one texel of the memoji atlas, set when that atlas is decoded; Mascot falls
        /// back to the current texture width if it is zero.
        /// </summary>
        static float mascotInset;
        /// <summary>
        /// Dock hint cache. dockPlayers/dockPing at -1 mean nothing is cached yet, which forces a
        /// rebuild on the next Dock call that shows info.
        /// </summary>
        static float nextDockRefresh;
        static bool dockInfo;
        static int dockPlayers = -1, dockPing = -1;
        static string dockHint = "Abrir painel R.O.P.E";
        /// <summary>
        /// The handler is removed before it is added, so calling Configure again never registers
        /// ClearTextCaches twice.
        /// </summary>
        internal static void Configure(ConfigFile config)
        {
            compactTextures = config.Bind("Interface", "TexturasCompactas", false, "Reduz a resolução das artes somente na memória. Opcional; aplica ao reabrir o jogo. Os PNGs originais são preservados.");
            // The range allows any value from 512 to 2048, but DrawTextureSettings offers only the
            // three fixed sizes in TextureLimits.
            textureLimit = config.Bind("Interface", "LimiteTexturasCompactas", 1024, new ConfigDescription("Maior lado das artes compactadas na memória. Aplica ao reabrir o jogo.", new AcceptableValueRange<int>(512, 2048)));
            useCompactTextures = compactTextures.Value;
            compactTextureLimit = textureLimit.Value;
            Localization.Changed -= ClearTextCaches;
            Localization.Changed += ClearTextCaches;
        }

        /// <summary>
        /// Clears the GUIContent caches and resets the dock state. With dockInfo false and
        /// dockPlayers at -1, the next Dock call that shows info rebuilds its hint text. The idle
        /// hint is rebuilt here through L.T.
        /// </summary>
        internal static void ClearTextCaches()
        { tooltips.Clear(); labelContents.Clear(); dockInfo = false; dockPlayers = dockPing = -1; nextDockRefresh = 0f; dockHint = L.T("Abrir painel R.O.P.E"); }

        /// <summary>
        /// Writes only to the config entries. The loaded textures keep the snapshot taken in
        /// Configure.
        /// </summary>
        internal static void DrawTextureSettings()
        {
            if (compactTextures == null) return;
            compactTextures.Value = Toggle(compactTextures.Value, "Artes compactas", "Opcional · Aplica ao reabrir o jogo", true);
            if (!compactTextures.Value) return;
            Hint("Reduz a memória das imagens e pode suavizar detalhes. Mantém os arquivos originais.");
            // IndexOf returns -1 when the stored limit is a valid value that is not in the list,
            // such as 800. No cell is then highlighted, and picking any cell replaces that value.
            int current = Array.IndexOf(TextureLimits, textureLimit.Value), selected = GUILayout.SelectionGrid(current, TextureLimitLabels, 3);
            // Writes only on a real change, so the config is not set again on frames with no
            // click.
            if (selected >= 0 && selected < TextureLimits.Length && selected != current) textureLimit.Value = TextureLimits[selected];
        }

        /// <summary>
        /// Label content shows the text and also uses it as the tooltip. Tooltip content has empty
        /// visible text and carries only the tooltip.
        /// </summary>
        internal static GUIContent LabelContent(string text)
        { return CachedContent(labelContents, L.T(text), true); }
        static GUIContent TooltipContent(string tip)
        { return CachedContent(tooltips, L.T(tip), false); }
        /// <summary>
        /// Null becomes empty, and empty returns the shared GUIContent.none without caching. When
        /// the cache holds 256 entries, the next new string clears it entirely before being added,
        /// so the cache never exceeds 256.
        /// </summary>
        static GUIContent CachedContent(Dictionary<string, GUIContent> cache, string text, bool label)
        {
            text = text ?? "";
            if (text.Length == 0) return GUIContent.none;
            GUIContent content;
            if (cache.TryGetValue(text, out content)) return content;
            if (cache.Count >= ContentCacheLimit) cache.Clear();
            content = new GUIContent(label ? text : "", text);
            cache.Add(text, content);
            return content;
        }

        static Texture2D atlas, memojis, symbol, logo, actionWalls, actionEnergy, actionInvisible;
        /// <summary>
        /// Bit flags per resource: 1 symbol, 2 memoji atlas, 4 controls atlas, 8 logo, 16/32/64
        /// action art. The bit is set before loading, so a failed load is not retried until
        /// Shutdown resets the mask.
        /// </summary>
        static int loadedAssets;
        static GUISkin skin;
        /// <summary>
        /// Text styles keyed by size, weight and alignment (see TextRaw). Color is reassigned on
        /// every draw.
        /// </summary>
        static readonly Dictionary<int, GUIStyle> labels = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// Icon uses this to map its index from 0 to 15 to a cell of the memoji atlas when that
        /// atlas is present.
        /// </summary>
        static readonly int[] LegacyPoses = { 0, 1, 2, 2, 4, 13, 3, 10, 5, 7, 6, 9, 10, 11, 0, 12 };
        static Font bodyFont, titleFont;
        static bool fontsLoaded;
        static GUIStyle cardStyle, hintStyle, primaryStyle, dangerStyle, sectionStyle;

        internal static Font BodyFont { get { LoadFonts(); return bodyFont; } }
        internal static Font TitleFont { get { LoadFonts(); return titleFont; } }
        internal static Texture2D RobotSymbol { get { LoadOnce(ref symbol, 1, "RepoGeral.RobotSymbol"); return symbol; } }
        /// <summary>
        /// Uses the same flags as the lazy loaders, so later lazy calls for these textures do
        /// nothing.
        /// </summary>
        internal static void PreloadAssets()
        {
            LoadOnce(ref symbol, 1, "RepoGeral.RobotSymbol");
            LoadOnce(ref memojis, 2, "RepoGeral.MemojiAtlas");
            NavigationIcons.Ensure();
        }

        /// <summary>
        /// The flag is set before the fonts are created, so fonts are created at most once until
        /// Shutdown clears it. Unity takes the first OS font name it can find.
        /// </summary>
        static void LoadFonts()
        {
            if (fontsLoaded)
                return;
            fontsLoaded = true;
            bodyFont = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 17);
            titleFont = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 22);
        }

        /// <summary>
        /// 1×1 texture used for flat scrollbar and slider parts. It is tracked in fills for
        /// destruction.
        /// </summary>
        static Texture2D Solid(Color color)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, color); t.Apply(); fills.Add(t); return t;
        }

        /// <summary>
        /// 32×32 rounded rectangle used as a 9-slice with a 12 px border. The distance is measured
        /// beyond a central 8×8 core, and alpha = clamp01(12 - distance). Pixel (0,15): dx=11.5,
        /// dy=0 gives alpha 0.5, a soft edge. Corner (0,0): distance ≈16.3 gives alpha 0. Pixel
        /// (5,5): distance ≈9.2 gives full alpha.
        /// </summary>
        static Texture2D Rounded(Color color)
        {
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = Mathf.Max(0f, Mathf.Abs(x - 15.5f) - 4f), dy = Mathf.Max(0f, Mathf.Abs(y - 15.5f) - 4f);
                    t.SetPixel(x, y, new Color(color.r, color.g, color.b, color.a * Mathf.Clamp01(12f - Mathf.Sqrt(dx * dx + dy * dy))));
                }
            t.Apply(); fills.Add(t); return t;
        }

        /// <summary>
        /// Gives normal, hover, active and focused the base colors. Every on* state (selected
        /// toggles, current tabs) turns orange with Ink text. The 12 px border matches the corner
        /// size that Rounded draws.
        /// </summary>
        static void State(GUIStyle style, Color normal, Color hover, Color text)
        {
            style.normal.background = Rounded(normal); style.normal.textColor = text;
            style.hover.background = Rounded(hover); style.hover.textColor = text;
            style.active.background = style.hover.background; style.active.textColor = text;
            style.focused.background = style.hover.background; style.focused.textColor = text;
            style.onNormal.background = Rounded(Orange); style.onNormal.textColor = Ink;
            style.onHover.background = style.onNormal.background; style.onHover.textColor = Ink;
            style.onActive.background = style.onNormal.background; style.onActive.textColor = Ink;
            style.onFocused.background = style.onNormal.background; style.onFocused.textColor = Ink;
            style.border = new RectOffset(12, 12, 12, 12);
        }

        /// <summary>
        /// Clones GUI.skin on first access, so the first read must happen inside OnGUI, where
        /// GUI.skin is available. It also creates cardStyle, hintStyle, sectionStyle, primaryStyle
        /// and dangerStyle, which is why the layout helpers read Skin before using them.
        /// </summary>
        internal static GUISkin Skin
        {
            get
            {
                if (skin == null)
                {
                    skin = UnityEngine.Object.Instantiate(GUI.skin);
                    skin.font = BodyFont; skin.label.fontSize = 17; skin.label.wordWrap = true; skin.label.normal.textColor = White;
                    skin.button.fontSize = 17; skin.button.wordWrap = true; skin.button.padding = new RectOffset(10, 10, 8, 8);
                    skin.button.font = BodyFont; skin.button.fixedHeight = 0f; skin.button.margin = new RectOffset(3, 3, 4, 4);
                    State(skin.button, Card, Hover, White);
                    skin.toggle.fontSize = 17; skin.toggle.wordWrap = true; skin.toggle.normal.textColor = White; skin.toggle.onNormal.textColor = Orange; skin.toggle.padding.top = 7; skin.toggle.padding.bottom = 7;
                    skin.toggle.hover.textColor = White; skin.toggle.onHover.textColor = Orange;
                    skin.textField.fontSize = 17; skin.textField.padding = new RectOffset(10, 10, 7, 7);
                    State(skin.textField, Ink, Card, White); State(skin.textArea, Ink, Card, White); skin.textArea.wordWrap = true; skin.textArea.padding = new RectOffset(10, 10, 10, 10);
                    skin.box.normal.background = Rounded(Card); skin.box.normal.textColor = White; skin.box.border = new RectOffset(12, 12, 12, 12);
                    skin.verticalScrollbar.normal.background = Solid(Ink);
                    skin.verticalScrollbar.border = new RectOffset(); skin.verticalScrollbar.fixedWidth = 14f;
                    skin.verticalScrollbarThumb.normal.background = Solid(Muted);
                    skin.verticalScrollbarThumb.hover.background = Solid(Orange);
                    skin.verticalScrollbarThumb.active.background = skin.verticalScrollbarThumb.hover.background;
                    skin.verticalScrollbarThumb.border = new RectOffset();
                    skin.horizontalScrollbar.normal.background = Solid(Ink);
                    skin.horizontalScrollbar.border = new RectOffset();
                    skin.horizontalScrollbarThumb.normal.background = Solid(Muted);
                    skin.horizontalScrollbarThumb.hover.background = Solid(Orange);
                    skin.horizontalScrollbarThumb.active.background = skin.horizontalScrollbarThumb.hover.background;
                    skin.horizontalScrollbarThumb.border = new RectOffset();
                    skin.horizontalSlider.normal.background = Solid(Line);
                    skin.horizontalSlider.border = new RectOffset();
                    skin.horizontalSliderThumb.normal.background = Solid(Orange);
                    skin.horizontalSliderThumb.hover.background = skin.horizontalSliderThumb.normal.background;
                    skin.horizontalSliderThumb.active.background = skin.horizontalSliderThumb.normal.background;
                    skin.horizontalSliderThumb.border = new RectOffset();
                    // Removing the window backgrounds and padding lets callers draw their own
                    // panel behind GUI.Window contents.
                    skin.window.normal.background = null; skin.window.onNormal.background = null; skin.window.padding = new RectOffset(0, 0, 0, 0);
                    cardStyle = new GUIStyle(skin.box) { padding = new RectOffset(16, 16, 14, 14), margin = new RectOffset(0, 0, 4, 10) };
                    hintStyle = new GUIStyle(skin.label) { fontSize = 14, wordWrap = true }; hintStyle.normal.textColor = Muted;
                    sectionStyle = new GUIStyle(skin.label) { font = TitleFont, fontSize = 21, fontStyle = FontStyle.Bold, wordWrap = true, richText = false };
                    sectionStyle.normal.textColor = White;
                    primaryStyle = new GUIStyle(skin.button); State(primaryStyle, Orange, OrangeHover, Ink);
                    dangerStyle = new GUIStyle(skin.button); State(dangerStyle, Card, Hover, Danger);
                }
                return skin;
            }
        }

        /// <summary>
        /// Returns null for a missing resource, a short read or bytes that will not decode. The
        /// loop repeats Read because one call may return fewer bytes than asked. Any exception
        /// destroys the partial texture and logs a warning instead of throwing.
        /// </summary>
        static Texture2D LoadAsset(string name)
        {
            Texture2D t = null;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null)
                        return null;
                    byte[] bytes = new byte[s.Length];
                    int offset = 0, read;
                    while (offset < bytes.Length && (read = s.Read(bytes, offset, bytes.Length - offset)) > 0)
                        offset += read;
                    if (offset != bytes.Length)
                        return null;
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                    // The final true makes the decoded texture non-readable, which frees its CPU
                    // copy.
                    if (ImageConversion.LoadImage(t, bytes, true))
                    {
                        // The inset is computed from the decoded width, before CompactTexture may
                        // shrink the texture.
                        if (name == "RepoGeral.MemojiAtlas")
                            mascotInset = 1f / t.width;
                        return CompactTexture(t, name);
                    }
                    UnityEngine.Object.Destroy(t);
                    return null;
                }
            }
            catch (Exception error)
            {
                if (t) UnityEngine.Object.Destroy(t);
                if (RuntimeSupport.Log != null) RuntimeSupport.Log.LogWarning("Imagem de interface indisponível: " + name + " · " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the input unchanged when compaction is off, there is no graphics device, ARGB32
        /// render textures are unsupported, or the longest side already fits the limit. On success
        /// the original is destroyed and the smaller copy is returned.
        /// </summary>
        static Texture2D CompactTexture(Texture2D t, string name)
        {
            if (!useCompactTextures || compactTextureLimit <= 0 || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32) || Math.Max(t.width, t.height) <= compactTextureLimit)
                return t;
            Texture2D compact = null;
            RenderTexture renderTexture = null;
            RenderTexture previous = RenderTexture.active;
            bool srgb = GL.sRGBWrite;
            try
            {
                // Both sides are scaled by the same factor, set by the longer side: 2048×1024 with
                // a 1024 limit gives scale 0.5 and 1024×512.
                float scale = (float)compactTextureLimit / Math.Max(t.width, t.height);
                int width = Mathf.Max(1, Mathf.RoundToInt(t.width * scale)), height = Mathf.Max(1, Mathf.RoundToInt(t.height * scale));
                renderTexture = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                renderTexture.filterMode = FilterMode.Bilinear;
                // sRGB writes are turned on only in linear color space, to match the sRGB render
                // texture. The previous value is restored in finally.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(t, renderTexture);
                RenderTexture.active = renderTexture;
                compact = new Texture2D(width, height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = t.filterMode, wrapMode = t.wrapMode };
                // ReadPixels copies from RenderTexture.active, so the active texture must be set
                // first.
                compact.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU copy.
                compact.Apply(false, true);
                UnityEngine.Object.Destroy(t);
                return compact;
            }
            catch (Exception error)
            {
                // On failure only the new copy is destroyed and the original is returned, so the
                // caller always gets a usable texture.
                if (compact) UnityEngine.Object.Destroy(compact);
                try { if (RuntimeSupport.Log != null) RuntimeSupport.Log.LogWarning("Arte original preservada: " + name + " · " + error.Message); } catch {}
                return t;
            }
            finally
            {
                // Always restores the render target and sRGB state and returns the temporary
                // texture to Unity's pool, even after an exception.
                RenderTexture.active = previous;
                GL.sRGBWrite = srgb;
                if (renderTexture) RenderTexture.ReleaseTemporary(renderTexture);
            }
        }

        /// <summary>
        /// Loads a resource at most once per flag bit, whether or not the load succeeds.
        /// </summary>
        static void LoadOnce(ref Texture2D texture, int flag, string resource)
        { if ((loadedAssets & flag) == 0) { loadedAssets |= flag; texture = LoadAsset(resource); } }

        /// <summary>
        /// Flat, square-cornered fill drawn by tinting Unity's white texture. It paints only during
        /// Repaint.
        /// </summary>
        internal static void Fill(Rect rect, Color color)
        { if (Event.current == null || Event.current.type != EventType.Repaint) return; Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }

        /// <summary>
        /// Draws a rounded box in any color, reusing one opaque texture per RGB. Color
        /// (255,170,50,128) uses key 0xFFAA32 and is drawn with GUI.color alpha ≈0.5. Empty rects
        /// and fully transparent colors draw nothing.
        /// </summary>
        internal static void Box(Rect rect, Color color)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (rect.width <= 0f || rect.height <= 0f || color.a <= 0f) return;
            Color32 fill = color;
            int key = (fill.r << 16) | (fill.g << 8) | fill.b;
            GUIStyle surface;
            if (!surfaces.TryGetValue(key, out surface))
            {
                // At 64 surfaces the oldest key is evicted, and its texture is removed from fills
                // and destroyed before the new one is made.
                if (surfaces.Count >= SurfaceCacheLimit) { int old = surfaceOrder.Dequeue(); var texture = surfaces[old].normal.background; surfaces.Remove(old); fills.Remove(texture); if (texture) UnityEngine.Object.Destroy(texture); }
                surface = new GUIStyle { border = new RectOffset(12, 12, 12, 12) };
                surface.normal.background = Rounded(new Color32(fill.r, fill.g, fill.b, 255));
                surfaces.Add(key, surface); surfaceOrder.Enqueue(key);
            }
            Color oldColor = GUI.color, oldBackground = GUI.backgroundColor;
            // GUI.color and backgroundColor are restored in finally, so an exception while drawing
            // cannot leave later widgets tinted.
            try { GUI.color = new Color(1f, 1f, 1f, color.a); GUI.backgroundColor = Color.white; surface.Draw(rect, GUIContent.none, false, false, false, false); }
            finally { GUI.color = oldColor; GUI.backgroundColor = oldBackground; }
        }

        /// <summary>
        /// Uses the memoji atlas through LegacyPoses whenever it loads. Only when it is missing
        /// does it fall back to the 4×4 controls atlas. Rows there are flipped because UVs start at
        /// the bottom: index 5 is column 1, row 1, giving UV (.25, .5).
        /// </summary>
        public static void Icon(Rect rect, int index)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            LoadOnce(ref memojis, 2, "RepoGeral.MemojiAtlas"); index = Mathf.Clamp(index, 0, 15);
            if (memojis) { Mascot(rect, LegacyPoses[index]); return; }
            LoadOnce(ref atlas, 4, "RepoGeral.ControlsAtlas");
            if (atlas) GUI.DrawTextureWithTexCoords(rect, atlas, new Rect((index % 4) * .25f, 1f - ((index / 4) + 1) * .25f, .25f, .25f));
        }
        /// <summary>
        /// Indices 2, 3 and 7 have their own art. Any other index, or art that failed to load,
        /// falls back to Icon.
        /// </summary>
        static void ActionArt(Rect rect, int index)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (index == 2) LoadOnce(ref actionWalls, 16, "RepoGeral.ActionWalls");
            else if (index == 3) LoadOnce(ref actionEnergy, 32, "RepoGeral.ActionEnergy");
            else if (index == 7) LoadOnce(ref actionInvisible, 64, "RepoGeral.ActionInvisible");
            Texture2D art = index == 7 ? actionInvisible : index == 3 ? actionEnergy : index == 2 ? actionWalls : null;
            if (art) GUI.DrawTexture(rect, art, ScaleMode.ScaleToFit, true); else Icon(rect, index);
        }

        /// <summary>
        /// Draws one cell of the 4×4 atlas as the largest square centered in rect. The UV rect is
        /// shrunk by one texel on each side so bilinear filtering does not pull in pixels from the
        /// neighboring cells.
        /// </summary>
        internal static void Mascot(Rect rect, int pose)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
                return;
            LoadOnce(ref memojis, 2, "RepoGeral.MemojiAtlas");
            if (!memojis)
                return;
            pose = Mathf.Clamp(pose, 0, 15);
            float inset = mascotInset > 0f ? mascotInset : 1f / memojis.width;
            float size = Mathf.Min(rect.width, rect.height);
            GUI.DrawTextureWithTexCoords(new Rect(rect.center.x - size * .5f, rect.center.y - size * .5f, size, size), memojis, new Rect((pose % 4) * .25f + inset, 1f - ((pose / 4) + 1) * .25f + inset, .25f - inset * 2f, .25f - inset * 2f));
        }
        /// <summary>
        /// Without the logo texture, draws the robot mark in a square as tall as rect, followed by
        /// the name.
        /// </summary>
        internal static void Brand(Rect rect)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            LoadOnce(ref logo, 8, "RepoGeral.BrandLogo");
            if (logo) GUI.DrawTexture(rect, logo, ScaleMode.ScaleToFit, true);
            else
            {
                Mark(new Rect(rect.x, rect.y, rect.height, rect.height));
                Text(new Rect(rect.x + rect.height + 6f, rect.y, rect.width - rect.height - 6f, rect.height), "R.O.P.E", 24, White, true, TextAnchor.MiddleLeft);
            }
        }
        /// <summary>
        /// Passes value through L.T before drawing. TextRaw draws the string as given.
        /// </summary>
        internal static void Text(Rect rect, string value, int size = 17, Color? color = null, bool bold = false, TextAnchor align = TextAnchor.UpperLeft)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            TextRaw(rect, L.T(value), size, color, bold, align);
        }
        internal static void TextRaw(Rect rect, string value, int size = 17, Color? color = null, bool bold = false, TextAnchor align = TextAnchor.UpperLeft)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // Key = size*100 + 50 for bold + the alignment value. For example, 17 bold
            // MiddleCenter gives 1754. Styles are cloned from the GUI.skin label active at their
            // first use.
            int key = size * 100 + (bold ? 50 : 0) + (int)align;
            GUIStyle style;
            if (!labels.TryGetValue(key, out style))
            {
                style = new GUIStyle(GUI.skin.label) { font = bold ? TitleFont : BodyFont, fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = true, richText = false, alignment = align, padding = new RectOffset(0, 0, 0, 0) };
                labels[key] = style;
            }
            style.normal.textColor = color ?? White;
            GUI.Label(rect, value ?? "", style);
        }
        /// <summary>
        /// Draws its own background, then places an invisible button over it for input and tooltip.
        /// The label goes on top, dark on orange for primary.
        /// </summary>
        internal static bool Button(Rect rect, string title, bool primary = false, string tip = "")
        {
            bool hover = GUI.enabled && rect.Contains(Event.current.mousePosition);
            Box(rect, primary ? (hover ? OrangeHover : Orange) : (hover ? Hover : Card));
            bool clicked = GUI.Button(rect, TooltipContent(tip), GUIStyle.none); Text(rect, title, 17, primary ? Ink : White, true, TextAnchor.MiddleCenter); if (clicked) UiFeedback.Click(); return clicked;
        }
        /// <summary>
        /// Returns true only when clicked while usable. A click on a disabled tile puts its tip
        /// into RuntimeSupport.Status instead. The two stacked boxes form a 1 px border that
        /// lightens on hover.
        /// </summary>
        internal static bool Tile(Rect rect, int icon, string title, string key, bool active, bool toggle, bool enabled, string tip, string disabledLabel = "INDISPONÍVEL", string actionLabel = "ABRIR")
        {
            bool usable = enabled && GUI.enabled, hover = usable && rect.Contains(Event.current.mousePosition);
            Box(rect, hover ? Muted : Line); Box(new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f), hover ? Hover : Card);
            bool clicked = GUI.Button(rect, TooltipContent(tip), GUIStyle.none);
            Color oldColor = GUI.color;
            // Unusable tiles draw their art at 65% of the current alpha. The color is restored in
            // finally.
            if (!usable) GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, oldColor.a * 0.65f);
            try { ActionArt(new Rect(rect.x + 5f, rect.y + (hover ? 1 : 4), 140f, 150f), icon); }
            finally { GUI.color = oldColor; }
            Text(new Rect(rect.x + 146f, rect.y + 12f, rect.width - 160f, 60f), title, 22, usable ? White : Muted, true);
            Rect action = new Rect(rect.x + 146f, rect.yMax - 52f, rect.width - 160f, 42f);
            // A usable toggle tile shows a Switch. Other tiles show an action or disabled label.
            if (toggle && usable) Switch(action, active); else { Box(action, usable ? Orange : Ink); Text(action, usable ? actionLabel : disabledLabel, usable ? 17 : 14, usable ? Ink : Muted, true, TextAnchor.MiddleCenter); }
            // A key of up to three characters starting with 'F', such as "F5", gets a 46 px
            // outlined badge. Longer keys are shown as plain left-aligned text.
            if (usable && !string.IsNullOrEmpty(key)) { bool function = key.Length <= 3 && key[0] == 'F'; Rect keyRect = new Rect(rect.x + 146f, rect.y + 76f, function ? 46f : rect.width - 160f, 23f); if (function) { Box(keyRect, Line); Box(new Rect(keyRect.x + 1f, keyRect.y + 1f, keyRect.width - 2f, keyRect.height - 2f), Ink); } Text(keyRect, key, function ? 15 : 13, Muted, function, function ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft); }
            if (clicked && !usable) RuntimeSupport.Status = tip;
            if (clicked && usable) UiFeedback.Click();
            return clicked && usable;
        }
        /// <summary>
        /// Draws the switch only, with no input. The knob is at most 30 px and 8 px shorter than
        /// rect: a 30 px tall switch has a 22 px knob. The label moves to the side away from the
        /// knob.
        /// </summary>
        internal static void Switch(Rect rect, bool value)
        {
            Box(rect, value ? Success : Line);
            if (!value) Box(new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f), Ink);
            float knob = Mathf.Min(30f, rect.height - 8f);
            Box(new Rect(value ? rect.xMax - knob - 4f : rect.x + 4f, rect.y + (rect.height - knob) / 2f, knob, knob), value ? White : Muted);
            Text(new Rect(rect.x + (value ? 5f : knob + 7f), rect.y, rect.width - knob - 12f, rect.height), value ? "LIGADO" : "DESLIGADO", rect.width >= 150f ? 17 : 13, value ? Ink : Muted, true, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// Scales from a 900 px reference height, clamped to 0.85–1.25. At 1920×1080: scale 1.2,
        /// margin 21.6, size 372×76.8, placed at (1526.4, 981.6). On narrow screens the width
        /// shrinks to fit, but not below 40, and x stays at least one margin from the left.
        /// </summary>
        internal static Rect DockBounds(float width, float height)
        {
            float scale = Mathf.Clamp(height / 900f, .85f, 1.25f);
            float margin = 18f * scale;
            float w = Mathf.Min(310f * scale, Mathf.Max(40f, width - margin * 2f));
            float h = 64f * scale;
            return new Rect(Mathf.Max(margin, width - margin - w), height - margin - h, w, h);
        }
        /// <summary>
        /// The dock can be clicked only while the cursor is unlocked, and then the open callback
        /// runs.
        /// </summary>
        internal static void Dock(Action open, bool info, int players, int ping)
        {
            float scale = Mathf.Clamp(Screen.height / 900f, .85f, 1.25f);
            Rect card = DockBounds(Screen.width, Screen.height);
            bool pointer = Cursor.lockState == CursorLockMode.None && card.Contains(Event.current.mousePosition);
            Box(card, pointer ? Hover : Panel);
            Mark(new Rect(card.x + 8f * scale, card.y + (pointer ? 7 : 9) * scale, 46f * scale, 46f * scale));
            Rect keyRect = new Rect(card.x + 64f * scale, card.y + 8f * scale, card.width - 76f * scale, 27f * scale);
            Box(keyRect, pointer ? OrangeHover : Orange);
            Text(keyRect, "PRESSIONE R", Mathf.Max(14, Mathf.RoundToInt(17f * scale)), Ink, true, TextAnchor.MiddleCenter);
            // The hint is rebuilt when info visibility changes, or at most every half second while
            // info is shown. Within that check the string is rebuilt only if a value changed.
            if (info != dockInfo || (info && (dockPlayers < 0 || Time.unscaledTime >= nextDockRefresh)))
            {
                nextDockRefresh = Time.unscaledTime + .5f;
                if (info != dockInfo || players != dockPlayers || ping != dockPing)
                    dockHint = info ? "R.O.P.E  ·  " + players + L.T(" na sala  ·  ") + ping + " ms" : L.T("Abrir painel R.O.P.E");
                dockInfo = info; dockPlayers = players; dockPing = ping;
            }
            TextRaw(new Rect(keyRect.x, card.y + 36f * scale, keyRect.width, 22f * scale), dockHint, Mathf.Max(12, Mathf.RoundToInt(12f * scale)), Muted, false, TextAnchor.MiddleCenter);
            if (Cursor.lockState == CursorLockMode.None && GUI.Button(card, TooltipContent("Abrir painel · R"), GUIStyle.none)) open();
        }
        /// <summary>
        /// Falls back to the first mascot pose when the robot symbol fails to load.
        /// </summary>
        internal static void Mark(Rect r)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            LoadOnce(ref symbol, 1, "RepoGeral.RobotSymbol");
            if (symbol) GUI.DrawTexture(r, symbol, ScaleMode.ScaleToFit, true); else Mascot(r, 0);
        }
        /// <summary>
        /// Reads Skin first so sectionStyle exists. An icon index below zero skips the icon and its
        /// spacing.
        /// </summary>
        internal static void Section(string title, string subtitle = null, int icon = -1)
        {
            _ = Skin; GUILayout.Space(6); GUILayout.BeginHorizontal();
            if (icon >= 0) { Icon(GUILayoutUtility.GetRect(28f, 28f, GUILayout.Width(28f), GUILayout.Height(28f)), icon); GUILayout.Space(10f); }
            GUILayout.BeginVertical(); GUILayout.Label(L.T(title) ?? "", sectionStyle);
            if (!string.IsNullOrEmpty(subtitle)) Hint(subtitle);
            GUILayout.EndVertical(); GUILayout.EndHorizontal(); GUILayout.Space(8);
        }
        internal static void Hint(string text) { _ = Skin; GUILayout.Label(L.T(text) ?? "", hintStyle); }
        internal static void HintRaw(string text) { _ = Skin; GUILayout.Label(text ?? "", hintStyle); }
        /// <summary>
        /// Same card layout for normal and warning notices. Only the mascot pose differs.
        /// </summary>
        internal static void Notice(string text, bool warning = false) { BeginCard(); GUILayout.BeginHorizontal(); Mascot(GUILayoutUtility.GetRect(40f, 40f, GUILayout.Width(40f), GUILayout.Height(40f)), warning ? 14 : 10); GUILayout.Space(10f); GUILayout.Label(L.T(text) ?? "", hintStyle, GUILayout.MinHeight(40f)); GUILayout.EndHorizontal(); EndCard(); }

        /// <summary>
        /// Returns the possibly flipped value, so the caller must store it. When disabled,
        /// GUI.enabled is forced off for the hit button and restored in finally, so no click
        /// registers.
        /// </summary>
        internal static bool Toggle(bool value, string title, string hint = null, bool enabled = true)
        {
            _ = Skin;
            Rect rect = GUILayoutUtility.GetRect(10f, string.IsNullOrEmpty(hint) ? 46f : 68f, GUILayout.ExpandWidth(true));
            Box(rect, rect.Contains(Event.current.mousePosition) ? Hover : Card);
            Text(new Rect(rect.x + 12f, rect.y + 10f, rect.width - 142f, 26f), title, 17, enabled ? White : Muted, true);
            if (!string.IsNullOrEmpty(hint)) Text(new Rect(rect.x + 12f, rect.y + 35f, rect.width - 142f, 29f), hint, 13, Muted);
            if (enabled) Switch(new Rect(rect.xMax - 124f, rect.y + 8f, 112f, 30f), value);
            else Text(new Rect(rect.xMax - 124f, rect.y + 8f, 112f, 30f), "INDISPONÍVEL", 13, Muted, true, TextAnchor.MiddleCenter);
            bool enabledBefore = GUI.enabled;
            try { GUI.enabled = enabledBefore && enabled; if (GUI.Button(rect, TooltipContent(hint ?? title), GUIStyle.none)) { value = !value; UiFeedback.Click(); RuntimeSupport.Status = title + (value ? " ativado." : " desativado."); } }
            finally { GUI.enabled = enabledBefore; }
            GUILayout.Space(6f);
            return value;
        }
        /// <summary>
        /// The action runs only when the button is clicked and enabled. It runs through
        /// RuntimeSupport.Safe after the click feedback.
        /// </summary>
        internal static void Button(string title, Action action, bool enabled = true, bool primary = false, bool danger = false) { _ = Skin; bool previousEnabled = GUI.enabled; try { GUI.enabled = previousEnabled && enabled; if (GUILayout.Button(L.T(title), primary ? primaryStyle : danger ? dangerStyle : skin.button, GUILayout.MinHeight(42f))) { UiFeedback.Click(); RuntimeSupport.Safe(action); } } finally { GUI.enabled = previousEnabled; } }
        /// <summary>
        /// Returns the index of the tab clicked this frame, or current if none was clicked. The
        /// current tab is drawn with the orange primary style.
        /// </summary>
        internal static int Tabs(int current, params string[] titles)
        {
            _ = Skin; int selected = current; GUILayout.BeginHorizontal();
            for (int i = 0; i < titles.Length; i++) if (GUILayout.Button(L.T(titles[i]), i == current ? primaryStyle : skin.button, GUILayout.MinHeight(44f))) { selected = i; UiFeedback.Click(); } GUILayout.EndHorizontal(); GUILayout.Space(12f); return selected;
        }
        /// <summary>
        /// initiallyOpen applies only the first time an id is seen. The state is then stored in
        /// foldouts and returned, so callers draw the body only when it returns true.
        /// </summary>
        internal static bool Foldout(string id, string title, bool initiallyOpen = false)
        {
            bool open;
            if (!foldouts.TryGetValue(id, out open))
                open = initiallyOpen;
            _ = Skin;
            GUILayout.Space(10f);
            Rect rect = GUILayoutUtility.GetRect(10f, 54f, GUILayout.ExpandWidth(true));
            Box(rect, open ? Hover : Card);
            Fill(new Rect(rect.x, rect.y + 8f, 3f, rect.height - 16f), open ? Orange : Line);
            Text(new Rect(rect.x + 17f, rect.y + 6f, Mathf.Max(40f, rect.width - 145f), 42f), title, 17, White, true, TextAnchor.MiddleLeft);
            Text(new Rect(rect.xMax - 118f, rect.y + 6f, 102f, 42f), open ? "Recolher  −" : "Ver mais  +", 13, open ? Orange : Muted, false, TextAnchor.MiddleRight);
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
            {
                open = !open;
                UiFeedback.Click();
            }
            foldouts[id] = open;
            if (open)
                GUILayout.Space(8f);
            return open;
        }
        /// <summary>
        /// Must be paired with EndCard in the same OnGUI pass to keep the layout groups balanced.
        /// </summary>
        internal static void BeginCard() { _ = Skin; GUILayout.BeginVertical(cardStyle); }
        internal static void EndCard() { GUILayout.EndVertical(); }
        /// <summary>
        /// The icon parameter is not used by this method's code. The mascot is fixed to pose 15,
        /// and the title goes through Section with no icon.
        /// </summary>
        internal static void Empty(string title, string hint = null, int icon = -1) { BeginCard(); GUILayout.BeginHorizontal(); Mascot(GUILayoutUtility.GetRect(72f, 80f, GUILayout.Width(72f), GUILayout.Height(80f)), 15); GUILayout.Space(16f); GUILayout.BeginVertical(); Section(title, hint, -1); GUILayout.EndVertical(); GUILayout.EndHorizontal(); EndCard(); }

        /// <summary>
        /// Destroys every texture, the skin, the fonts and the cached styles, then resets flags,
        /// caches, config references and dock state. A later use reloads assets as if for the first
        /// time, and Configure must run again before compaction can apply.
        /// </summary>
        internal static void Shutdown()
        {
            if (atlas) UnityEngine.Object.Destroy(atlas);
            if (memojis) UnityEngine.Object.Destroy(memojis);
            if (symbol) UnityEngine.Object.Destroy(symbol);
            if (logo) UnityEngine.Object.Destroy(logo);
            if (skin != null) UnityEngine.Object.Destroy(skin);
            if (actionWalls) UnityEngine.Object.Destroy(actionWalls);
            if (actionEnergy) UnityEngine.Object.Destroy(actionEnergy);
            if (actionInvisible) UnityEngine.Object.Destroy(actionInvisible);
            actionInvisible = null; actionEnergy = null; actionWalls = null; logo = null; symbol = null; memojis = null; atlas = null;
            loadedAssets = 0; skin = null; labels.Clear();
            foreach (Texture2D fill in fills)
                if (fill != null)
                    UnityEngine.Object.Destroy(fill);
            fills.Clear();
            foldouts.Clear();
            surfaces.Clear(); surfaceOrder.Clear();
            NavigationIcons.Shutdown();
            if (bodyFont) UnityEngine.Object.Destroy(bodyFont);
            if (titleFont) UnityEngine.Object.Destroy(titleFont);
            titleFont = null; bodyFont = null; fontsLoaded = false; tooltips.Clear(); labelContents.Clear(); Localization.Changed -= ClearTextCaches;
            compactTextures = null; textureLimit = null; mascotInset = 0f;
            useCompactTextures = false; compactTextureLimit = 0; nextDockRefresh = 0f; dockPlayers = dockPing = -1; dockInfo = false; dockHint = "Abrir painel R.O.P.E";
        }
    }
}

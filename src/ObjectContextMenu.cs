/*
 * Shows a small IMGUI menu next to whatever the local player is holding or aiming at: a physics
 * object, another player or a monster. OpenAtTarget picks the target once, in priority order, and
 * places the window near it on screen. After that, Tick and Draw each close the menu when the
 * scene, the host role or the target stops being valid. Draw also rereads the object's editor
 * context, resizes the window for the current page and its feedback, and renders through
 * DrawWindow. All of this shares static fields that Close resets together, and action results
 * reach the user by comparing RuntimeSupport status revisions.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    /// <summary>Compact contextual menu opened on the targeted player, monster or object.</summary>
    internal static class ObjectContextMenu
    {
        /// <summary>
        /// Only object targets use page. Player and monster menus render one fixed layout, and
        /// every page other than Actions is entered from the object Actions page.
        /// </summary>
        private enum Page { Actions, Value, Battery, Weight, Restore, Cart, Selection }

        /// <summary>
        /// Set by Initialize and cleared by Shutdown; OpenAtTarget refuses to open while it is
        /// false.
        /// </summary>
        private static bool initialized;
        private static bool open;
        /// <summary>
        /// Host role captured at open time; Tick closes the menu if the local player stops being
        /// host after opening as host.
        /// </summary>
        private static bool openedAsHost;
        /// <summary>
        /// Close only raises this flag; the next Draw clears keyboard focus, and it does so before
        /// checking whether the menu is open.
        /// </summary>
        private static bool resetFocus;
        /// <summary>
        /// Recomputed after every window draw from the focused control's name prefix, which Field
        /// assigns to each text box.
        /// </summary>
        private static bool editingText;
        /// <summary>
        /// Scene handle captured at open; Tick and Draw both close the menu when the active scene's
        /// handle differs.
        /// </summary>
        private static int scene;
        /// <summary>
        /// Last status revision already copied into feedback; when RuntimeSupport.StatusRevision
        /// moves past it, Draw adopts the new status text.
        /// </summary>
        private static int statusRevision;
        private static ManualLogSource log;
        /// <summary>
        /// valueText and massText are edit buffers that ChangePage refills; feedback holds the
        /// message key shown above the bottom row and is translated when measured.
        /// </summary>
        private static string valueText = "", massText = "", feedback = "";
        /// <summary>
        /// OpenAtTarget sets exactly one of targetObject, targetPlayer or targetEnemy; targetCart
        /// is only set alongside targetObject.
        /// </summary>
        private static PhysGrabObject targetObject;
        private static PlayerAvatar targetPlayer;
        private static Enemy targetEnemy;
        private static PhysGrabCart targetCart;
        private static Page page;
        private static Rect window;
        /// <summary>
        /// One-shot request to focus and select the value field on the next Repaint event of the
        /// Value page.
        /// </summary>
        private static bool focusValue;
        private static float batteryValue;
        private static GUIStyle titleStyle, rowStyle, hintStyle, badgeStyle, fieldStyle;
        /// <summary>
        /// Context snapshot valid only for the duration of one Draw call; the finally block in Draw
        /// clears it.
        /// </summary>
        private static ItemEditor.ContextData drawContext;
        /// <summary>
        /// Together with measuredWidth and measuredLanguage this is the cache key for
        /// FeedbackHeight, so CalcHeight runs only when text, width or language change.
        /// </summary>
        private static string measuredFeedback;
        /// <summary>
        /// When null, Row paints a small square in place of the icon.
        /// </summary>
        public static Action<Rect, int> IconRenderer;
        private static Color Background => HudTheme.Panel;
        private static Color Orange => HudTheme.Accent;
        private static Color Text => HudTheme.White;
        private static Color Muted => HudTheme.Muted;
        private static readonly GUIContent titleContent = new GUIContent();
        private static readonly GUIContent feedbackContent = new GUIContent();
        /// <summary>
        /// The value -1 marks "not yet measured" for the feedback cache and the title cache.
        /// </summary>
        private static int measuredLanguage = -1, titleLanguage = -1;
        private static float measuredWidth = -1f;
        /// <summary>
        /// The default of 34 matches the single-line slot that MenuHeight subtracts, so an empty
        /// message adds no height.
        /// </summary>
        private static float measuredFeedbackHeight = 34f;

        public static bool IsOpen => open;
        public static bool WantsCursor => open;
        /// <summary>
        /// False whenever the menu is closed, even if a stale focused control still carries the
        /// text prefix.
        /// </summary>
        public static bool IsEditingText => open && editingText;

        /// <summary>
        /// Stores the logger used by OpenAtTarget's exception path and installs HudTheme.Icon as
        /// the row icon renderer.
        /// </summary>
        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            IconRenderer = HudTheme.Icon;
            initialized = true;
        }

        public static void Shutdown()
        {
            // Closes first so no target references or focus state outlive the shutdown.
            Close();
            initialized = false;
            IconRenderer = null;
        }

        /// <summary>
        /// Returns every piece of menu state to its closed defaults, including the Actions page and
        /// empty feedback, so the next OpenAtTarget starts fresh.
        /// </summary>
        public static void Close()
        {
            open = false;
            targetObject = null;
            targetPlayer = null;
            targetEnemy = null;
            targetCart = null;
            page = Page.Actions;
            feedback = "";
            drawContext = null;
            editingText = false;
            resetFocus = true;
            focusValue = false;
        }

        /// <summary>
        /// Closes an open menu when the run context breaks: scene change, missing local player or
        /// RunManager, a menu level, the appearance menu, or a lost host role. It then checks the
        /// one live target.
        /// </summary>
        public static void Tick()
        {
            if (!open) return;
            if (scene != SceneManager.GetActiveScene().handle || !RuntimeSupport.LocalPlayer || !RunManager.instance ||
                SemiFunc.MenuLevel() || RuntimeSupport.AppearanceMenuOpen || (openedAsHost && !RuntimeSupport.IsHost)) { Close(); return; }
            if (targetObject)
            {
                // An object menu is host-only and stays tied to ItemEditor's selection; if
                // anything else changes that selection, the menu closes.
                if (!RuntimeSupport.IsHost || ItemEditor.SelectedObject != targetObject) Close();
                return;
            }
            if (targetPlayer)
            {
                PhotonView view = targetPlayer.GetComponent<PhotonView>();
                // A player menu closes when the avatar is disabled or, inside a Photon room, its
                // PhotonView is missing or has no owner.
                if (!targetPlayer.isActiveAndEnabled || (PhotonNetwork.InRoom && (!view || view.Owner == null))) Close();
                return;
            }
            if (targetEnemy)
            {
                if (!RuntimeSupport.IsHost || !targetEnemy.gameObject.activeInHierarchy) Close();
                return;
            }
            // Reached only when every target reference is null or destroyed, using Unity's
            // overloaded boolean check.
            Close();
        }

        /// <summary>
        /// Target priority: an object in the host's hand first, then a looked-at player, then (host
        /// only) a looked-at monster, then (host only) a looked-at physics object. On failure it
        /// returns false, and Fail has set the status; the menu stays closed because Close ran
        /// first.
        /// </summary>
        public static bool OpenAtTarget()
        {
            Close();
            try
            {
                if (!initialized || !GameManager.instance || !RunManager.instance || SemiFunc.MenuLevel() || !RuntimeSupport.LocalPlayer) return Fail("Entre em uma partida para usar o menu contextual.");
                if (RuntimeSupport.AppearanceMenuOpen) return Fail("Feche a personalização para selecionar um objeto da partida.");
                Camera camera = SemiFunc.MainCamera();
                if (!camera) return Fail("A câmera ainda não está pronta.");

                Vector3 anchor;
                ItemEditor.ContextData data = null;
                // Non-hosts never target held objects, so for them the search starts with players.
                PhysGrabObject heldObject = RuntimeSupport.IsHost ? ItemEditor.HeldObject() : null;
                if (heldObject)
                {
                    if (!ItemEditor.TrySelectObject(heldObject, out string reason)) return Fail(reason);
                    targetObject = ItemEditor.SelectedObject;
                    data = ItemEditor.ReadContext();
                    anchor = data.Position;
                }
                else
                {
                    targetPlayer = SkinCopy.FindLookedAt();
                    // Anchors 1.2 units above the player's transform position so the menu appears
                    // near chest height.
                    if (targetPlayer) anchor = targetPlayer.transform.position + Vector3.up * 1.2f;
                    else
                    {
                        // Non-hosts can only target players; any other miss ends here with a hint.
                        if (!RuntimeSupport.IsHost) return Fail("Mire em um jogador e aperte F para copiar a aparência.");
                        targetEnemy = TargetTools.FindLookedAtEnemy();
                        if (targetEnemy)
                        {
                            if (!TargetTools.Select(targetEnemy)) return Fail("Controlar monstros exige que você seja o anfitrião.");
                            anchor = targetEnemy.transform.position + Vector3.up;
                        }
                        else
                        {
                            PhysGrabObject objectTarget = FindLookedObject(camera);
                            if (!objectTarget) return Fail("Mire em um jogador, monstro ou objeto e aperte F.");
                            if (!ItemEditor.TrySelectObject(objectTarget, out string reason)) return Fail(reason);
                            targetObject = ItemEditor.SelectedObject;
                            data = ItemEditor.ReadContext();
                            anchor = data.Position;
                        }
                    }
                }
                // A cart is an ordinary object target that also carries PhysGrabCart; it adds the
                // cart row and the cart page.
                if (targetObject) targetCart = targetObject.GetComponent<PhysGrabCart>();

                open = true;
                openedAsHost = RuntimeSupport.IsHost;
                statusRevision = RuntimeSupport.StatusRevision;
                scene = SceneManager.GetActiveScene().handle;
                // After Close, page is Actions and feedback is empty, so the height is the Actions
                // content height for this target.
                window = new Rect(0f, 0f, 316f, MenuHeight(data));
                Vector3 projected;
                // When the anchor cannot be projected, the window falls back to just right of the
                // screen centre at 40% height.
                bool visible = CameraMode.TryProjectWorld(camera, anchor, out projected);
                float x = visible ? projected.x + 18f : Screen.width * 0.5f + 20f;
                // Projected y counts from the bottom while GUI y counts from the top. For example,
                // screen height 1080 and projected.y 700 give y = 1080 - 700 - 28 = 352.
                float y = visible ? Screen.height - projected.y - 28f : Screen.height * 0.4f;
                // Flips the window to the left of the anchor if it would overrun the right margin.
                // For example, width 1920 and projected.x 1700 give x = 1718, and 1718 + 316 >
                // 1908, so x becomes 1700 - 316 - 18 = 1366.
                if (x + window.width > Screen.width - 12) x = (visible ? projected.x : Screen.width * 0.5f) - window.width - 18f;
                window.x = x; window.y = y;
                ClampWindow();
                return true;
            }
            catch (Exception e) { if (log != null) log.LogWarning("Menu contextual: " + e); Close(); return Fail("Não foi possível abrir este alvo. Consulte o diagnóstico."); }
        }

        /// <summary>
        /// Always returns false, so callers can write return Fail(...).
        /// </summary>
        private static bool Fail(string reason)
        {
            RuntimeSupport.Status = reason;
            return false;
        }

        /// <summary>
        /// Casts up to 30 units along the camera's forward axis, ignores triggers and sorts hits by
        /// distance. The first hit not on the local avatar or the PlayerController decides the
        /// result, so a wall in front hides objects behind it.
        /// </summary>
        private static PhysGrabObject FindLookedObject(Camera camera)
        {
            PlayerAvatar me = RuntimeSupport.LocalPlayer;
            foreach (RaycastHit hit in Physics.RaycastAll(new Ray(camera.transform.position, camera.transform.forward), 30f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (!hit.collider || hit.collider.GetComponentInParent<PlayerAvatar>() == me) continue;
                if (PlayerController.instance && hit.collider.transform.IsChildOf(PlayerController.instance.transform)) continue;
                return hit.collider.GetComponentInParent<PhysGrabObject>();
            }
            return null;
        }

        private static float MenuHeight(ItemEditor.ContextData data)
        {
            // ContentHeight already reserves 34 for a one-line message, so only taller messages
            // grow the window. For example, a measured height of 60 adds 26.
            return ContentHeight(data) + FeedbackHeight() - 34f;
        }

        private static float FeedbackHeight()
        {
            // Before EnsureStyles has run, or with no message, the base single-line height
            // applies.
            if (hintStyle == null || string.IsNullOrWhiteSpace(feedback)) return 34f;
            float messageWidth = Mathf.Max(92f, window.width - 28f);
            // Measures the translated text. Because feedbackContent is refreshed here, DrawWindow
            // calls this before drawing the label.
            if (measuredFeedback != feedback || measuredWidth != messageWidth || measuredLanguage != Localization.Revision)
            {
                measuredFeedback = feedback;
                measuredWidth = messageWidth;
                measuredLanguage = Localization.Revision;
                feedbackContent.text = L.T(feedback);
                feedbackContent.tooltip = feedbackContent.text;
                // The message height is limited to between 34 and 76; longer text is cut off by
                // the label area.
                measuredFeedbackHeight = Mathf.Clamp(hintStyle.CalcHeight(feedbackContent, messageWidth), 34f, 76f);
            }
            return measuredFeedbackHeight;
        }

        /// <summary>
        /// Fixed heights for every page except Actions, whose height counts the rows that
        /// DrawActions or DrawPlayer will actually draw.
        /// </summary>
        private static float ContentHeight(ItemEditor.ContextData data)
        {
            if (page == Page.Cart) return 412f;
            if (page == Page.Selection) return 470f;
            // Player rows are 34 high: copy, an optional restore, and, for a host with a living
            // target, four more plus an optional release. Host, no restore, no carry: 140 + 5*34 =
            // 310. Object rows are 31 high, with four always shown plus the optional ones; value
            // and battery rows added give 140 + 6*31 = 326.
            if (page == Page.Actions) return targetEnemy ? 325f
                : (targetPlayer ? 140 + (1 + (SkinCopy.CanRestore ? 1 : 0) + ((RuntimeSupport.IsHost && !PlayerState.IsDead(targetPlayer)) ? 4 + (TargetTools.CarriedPlayer ? 1 : 0) : 0)) * 34
                : (data == null ? 180f : 140 + ((4 + (SelectionTools.CanSelect(targetObject) ? 1 : 0) + (data.HasValue ? 1 : 0) + (data.HasBattery && data.CanCharge ? 1 : 0) + (targetCart ? 1 : 0) + (data.CanProtect ? 1 : 0) + (data.CanMove ? 1 : 0) + (EditHistory.HasUndo(targetObject) ? 1 : 0) + (SelectionTools.Count > 0 ? 1 : 0)) * 31)));
            if (page == Page.Value) return 360;
            return 322;
        }

        private static void ClampWindow()
        {
            // Width stays at 316 but shrinks on screens narrower than 340, never below 120.
            window.width = Mathf.Min(316, Mathf.Max(120, Screen.width - 24));
            // Height is capped to the screen minus 24, but the cap itself never drops below 140.
            window.height = Mathf.Min(window.height, Mathf.Max(140, Screen.height - 24));
            // Mathf.Max keeps the upper bound at or above 12, so an oversized window is pinned to
            // the top-left margin instead of producing an inverted clamp range.
            window.x = Mathf.Clamp(window.x, 12f, Mathf.Max(12f, Screen.width - window.width - 12f));
            window.y = Mathf.Clamp(window.y, 12f, Mathf.Max(12f, Screen.height - window.height - 12f));
        }

        private static void EnsureStyles()
        {
            // Styles are built once, on the first Draw, after Draw has switched GUI.skin to
            // HudTheme.Skin, so they derive from that skin.
            if (rowStyle != null) return;
            rowStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = false, richText = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0) };
            titleStyle = new GUIStyle(rowStyle) { fontStyle = FontStyle.Bold, fontSize = 15 };
            hintStyle = new GUIStyle(rowStyle) { fontSize = 11, wordWrap = true, alignment = TextAnchor.UpperLeft };
            badgeStyle = new GUIStyle(rowStyle) { fontSize = 11, alignment = TextAnchor.MiddleRight };
            fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 14, padding = new RectOffset(8, 8, 4, 4) };
            rowStyle.normal.textColor = titleStyle.normal.textColor = Text;
            hintStyle.normal.textColor = badgeStyle.normal.textColor = Muted;
            badgeStyle.font = fieldStyle.font = hintStyle.font = rowStyle.font = HudTheme.BodyFont;
            titleStyle.font = HudTheme.TitleFont;
        }

        public static void Draw()
        {
            // This runs before the open check so a focus reset requested by Close still takes
            // effect after the menu has closed.
            if (resetFocus) { GUIUtility.keyboardControl = 0; resetFocus = false; }
            if (!open) return;
            // Closes if the scene changed, no target is left, or the object target is no longer
            // ItemEditor's selection.
            if (scene != SceneManager.GetActiveScene().handle || (!targetObject && !targetPlayer && !targetEnemy) ||
                (targetObject && ItemEditor.SelectedObject != targetObject)) { Close(); return; }
            // The context is read once per GUI event and shared with DrawWindow and the page
            // drawers through drawContext.
            drawContext = targetObject ? ItemEditor.ReadContext() : null;
            if (targetObject && drawContext == null) { Close(); return; }
            // Picks up status messages set by other code since the last seen revision.
            if (statusRevision != RuntimeSupport.StatusRevision) { statusRevision = RuntimeSupport.StatusRevision; feedback = RuntimeSupport.Status; }
            // Recomputed every call, so page changes and message size resize the window
            // immediately.
            window.height = MenuHeight(drawContext);
            ClampWindow();
            // A mouse press outside the window closes the menu and consumes the event so nothing
            // else in this GUI pass reacts to that click.
            if (Event.current.type == EventType.MouseDown && !window.Contains(Event.current.mousePosition))
            {
                Close();
                Event.current.Use();
                return;
            }

            // The depth, skin and background colour are restored in the finally block even if
            // drawing throws.
            int previousDepth = GUI.depth;
            GUISkin previousSkin = GUI.skin;
            Color previousBackground = GUI.backgroundColor;
            try
            {
                GUI.depth = -120;
                GUI.skin = HudTheme.Skin;
                GUI.backgroundColor = Color.white;
                EnsureStyles();
                // GUIStyle.none removes the default window frame; DrawWindow paints its own border
                // and background in window-local coordinates.
                window = GUI.Window(18742097, window, DrawWindow, "", GUIStyle.none);
                // Field names every text box with this prefix, which is how typing in the menu is
                // detected.
                editingText = open && GUI.GetNameOfFocusedControl().StartsWith("RepoGeral_Text_Context_", StringComparison.Ordinal);
            }
            finally { drawContext = null; GUI.depth = previousDepth; GUI.skin = previousSkin; GUI.backgroundColor = previousBackground; }
        }

        /// <summary>
        /// Draws only during Repaint, so layout and input events do no painting, and GUI.color is
        /// always restored afterwards.
        /// </summary>
        private static void Paint(Rect area, Color color)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            try { GUI.color = color; GUI.DrawTexture(area, Texture2D.whiteTexture); }
            finally { GUI.color = old; }
        }

        private static void DrawWindow(int id)
        {
            // Only player menus stay open for non-hosts, matching the checks in OpenAtTarget.
            if (!RuntimeSupport.IsHost && !targetPlayer) { Close(); return; }
            HudTheme.Box(new Rect(0f, 0f, window.width, window.height), HudTheme.Line);
            HudTheme.Box(new Rect(1f, 1f, window.width - 2f, window.height - 2f), Background);
            HudTheme.Mascot(new Rect(10f, 5f, 38f, 38f), targetPlayer ? 5 : targetCart ? 8 : targetEnemy ? 11 : 6);
            // The title comes from the player's name, a monster label, or the object's context
            // name, with translated fallbacks when a name is missing.
            string name = targetPlayer ? SemiFunc.PlayerGetName(targetPlayer) : targetEnemy ? L.T("Monstro selecionado") : drawContext?.Name ?? L.T("Objeto");
            name = name ?? L.T("Jogador");
            // The raw name is kept in the tooltip as the cache key; the displayed text replaces
            // line breaks with spaces so the title stays on one line.
            if (titleContent.tooltip != name || titleLanguage != Localization.Revision)
            {
                titleLanguage = Localization.Revision;
                titleContent.text = (name ?? "Jogador").Replace('\r', ' ').Replace('\n', ' ');
                titleContent.tooltip = name;
            }
            GUI.Label(new Rect(54f, 8f, window.width - 122f, 24f), titleContent, titleStyle);
            GUI.Label(new Rect(window.width - 62f, 10f, 48f, 20f), "F / ESC", badgeStyle);
            GUI.Label(new Rect(14f, 38f, window.width - 28f, 16f), "R.O.P.E · " + L.T(targetPlayer ? (RuntimeSupport.IsHost ? "JOGADOR · ANFITRIÃO" : "JOGADOR · SEU VISUAL") : targetEnemy ? "MONSTRO · ANFITRIÃO" : targetCart ? "CARRINHO · ANFITRIÃO" : "OBJETO · ANFITRIÃO"), hintStyle);
            Paint(new Rect(14f, 57f, window.width - 28f, 1f), HudTheme.Line);
            // Player and monster targets ignore page; object targets dispatch on it, and any page
            // not listed before Restore falls through to DrawRestore.
            if (targetPlayer) DrawPlayer();
            else if (targetEnemy) DrawEnemy();
            else { var data = drawContext; if (data == null) { Close(); return; } if (page == Page.Cart) DrawCart(); else if (page == Page.Selection) DrawSelection(); else if (page == Page.Actions) DrawActions(data); else if (page == Page.Value) DrawValue(data); else if (page == Page.Battery) DrawBattery(data); else if (page == Page.Weight) DrawWeight(data); else DrawRestore(data); }

            if (!string.IsNullOrWhiteSpace(feedback))
            {
                float messageHeight = FeedbackHeight();
                // The message card sits just above the bottom row. For example, height 326 and a
                // 34-high message put it at y = 326 - 35 - 34 = 257.
                Rect messageArea = new Rect(14f, window.height - 35f - messageHeight, window.width - 28f, messageHeight);
                HudTheme.Box(new Rect(8f, messageArea.y - 3f, window.width - 16f, messageHeight + 4f), HudTheme.Card);
                GUI.Label(messageArea, feedbackContent, hintStyle);
            }
            // The bottom row closes the menu on Actions; on any other page it returns to Actions,
            // clearing the message and keyboard focus.
            if (Row(window.height - 31f, page == Page.Actions ? "Fechar · F / Esc" : "Voltar", 13, null, true, null, 26f)) { if (page == Page.Actions) Close(); else { page = Page.Actions; feedback = ""; GUIUtility.keyboardControl = 0; } }
        }

        /// <summary>
        /// Draws one full-width row and returns whether it was clicked in this event. When enabled
        /// it also plays a click sound and runs the action. A non-null state adds an ON/OFF badge
        /// and narrows the label; primary highlights the row.
        /// </summary>
        private static bool Row(float y, string label, int icon, Action action, bool enabled = true, bool? state = null, float height = 29, bool primary = false)
        {
            Rect area = new Rect(8f, y, window.width - 16f, height); bool hover = area.Contains(Event.current.mousePosition);
            if (primary && enabled) HudTheme.Box(area, Orange);
            else if (state == true) { HudTheme.Box(area, Color.Lerp(Background, Orange, 0.13f)); Paint(new Rect(8f, y + 5f, 2f, height - 10f), Orange); }
            else if (hover && enabled) HudTheme.Box(area, HudTheme.Card);
            // A disabled row has its icon dimmed to 40% alpha, muted text, and a button that
            // cannot be clicked.
            Color old = GUI.color; if (!enabled) GUI.color = new Color(old.r, old.g, old.b, old.a * 0.40f);
            if (IconRenderer != null) IconRenderer(new Rect(14f, y + 5f, 19f, 19f), icon); else Paint(new Rect(18f, y + 11f, 7f, 7f), enabled ? Orange : Muted);
            GUI.color = old;
            Color keep = rowStyle.normal.textColor; rowStyle.normal.textColor = !enabled ? Muted : primary ? HudTheme.Ink : Text;
            // The label width leaves room for the badge when state is set: window.width - 144
            // against window.width - 62.
            GUI.Label(new Rect(43f, y, window.width - (state.HasValue ? 144 : 62), height), HudTheme.LabelContent(label), rowStyle); rowStyle.normal.textColor = keep;
            if (state.HasValue) { Color keepBadge = badgeStyle.normal.textColor; badgeStyle.normal.textColor = state.Value ? Orange : Muted; HudTheme.Box(new Rect(window.width - 92f, y + 4f, 76f, height - 8f), state.Value ? Color.Lerp(Background, Orange, 0.16f) : HudTheme.Card); GUI.Label(new Rect(window.width - 88f, y, 68f, height), L.T(state.Value ? "LIGADO" : "DESLIGADO"), badgeStyle); badgeStyle.normal.textColor = keepBadge; }
            bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && enabled;
            // An invisible button covers the whole row; GUI.enabled is restored even if the button
            // call throws.
            bool clicked; try { clicked = GUI.Button(area, GUIContent.none, GUIStyle.none); } finally { GUI.enabled = wasEnabled; }
            if (clicked && action != null) { UiFeedback.Click(); action(); }
            return clicked;
        }

        /// <summary>
        /// Ignores the action's return value and takes the message from ItemEditor.Status. The
        /// revision is read after publishing the status, so the next Draw does not adopt the same
        /// message again.
        /// </summary>
        private static void ItemAction(Func<bool> action)
        {
            action();
            feedback = ItemEditor.Status;
            RuntimeSupport.Status = feedback;
            statusRevision = RuntimeSupport.StatusRevision;
        }

        /// <summary>
        /// Every page entry reseeds the edit buffers from the current context, discarding text that
        /// was never applied. Mass uses a pt-BR comma, so 2.5 becomes "2,5".
        /// </summary>
        private static void ChangePage(Page next, ItemEditor.ContextData data)
        {
            page = next;
            feedback = "";
            valueText = Mathf.RoundToInt(data.Value).ToString(CultureInfo.InvariantCulture);
            massText = data.Mass.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
            batteryValue = data.Battery;
            GUIUtility.keyboardControl = 0;
            focusValue = next == Page.Value;
        }

        /// <summary>
        /// Rows step by 31 from y 64; the conditions here must match the row count in ContentHeight
        /// or rows will fall outside the window.
        /// </summary>
        private static void DrawActions(ItemEditor.ContextData data)
        {
            float y = 64f;
            if (targetCart) { Row(y, "Pilotar carrinho…", 10, () => { page = Page.Cart; feedback = ""; }); y += 31f; }
            if (data.HasValue) { Row(y, data.IsItemPrice ? "Ajustar preço" : "Ajustar valor", 10, () => ChangePage(Page.Value, data)); y += 31f; }
            if (data.HasBattery && data.CanCharge) { Row(y, "Ajustar bateria", 3, () => ChangePage(Page.Battery, data)); y += 31f; }
            Row(y, "Peso", 6, () => ChangePage(Page.Weight, data)); y += 31f;
            // Each toggle applies the negation of the snapshot read in this Draw call, and the
            // badge shows that same snapshot.
            if (data.CanProtect) { Row(y, "Proteger", 4, () => ItemAction(() => ItemEditor.SetProtected(!data.Protected)), true, data.Protected); y += 31f; }
            Row(y, "Flutuar", 1, () => ItemAction(() => ItemEditor.SetFloating(!data.Floating)), true, data.Floating); y += 31f;
            Row(y, "Congelar", 10, () => ItemAction(() => ItemEditor.SetFrozen(!data.Frozen)), true, data.Frozen); y += 31f;
            if (data.CanMove) { Row(y, "Trazer", 10, () => ItemAction(ItemEditor.BringSelected)); y += 31f; }
            // Undo runs through RuntimeSupport.Safe, and the resulting global status becomes the
            // visible message.
            if (EditHistory.HasUndo(targetObject)) { Row(y, EditHistory.UndoLabel(targetObject), 13, () => { RuntimeSupport.Safe(() => EditHistory.Undo(targetObject)); feedback = RuntimeSupport.Status; }); y += 31f; }
            if (SelectionTools.CanSelect(targetObject)) { Row(y, SelectionTools.Contains(targetObject) ? "Remover do grupo" : "Adicionar ao grupo", 10, () => { SelectionTools.Toggle(targetObject); feedback = RuntimeSupport.Status; }); y += 31f; }
            // Entering the group page shows SelectionTools.Status rather than clearing the
            // message.
            if (SelectionTools.Count > 0) { Row(y, "Ações em grupo · " + SelectionTools.Count.ToString() + " objetos", 10, () => { page = Page.Selection; feedback = SelectionTools.Status; }); y += 31f; }
            Row(y, "Restaurar", 13, () => ChangePage(Page.Restore, data));
        }

        /// <summary>
        /// Group commands sit at fixed 34-unit steps. They are disabled while an operation is busy
        /// or the group is empty; Stop appears only while busy, and Clear is always enabled.
        /// </summary>
        private static void DrawSelection()
        {
            GUI.Label(new Rect(14f, 65f, window.width - 28f, 24f), SelectionTools.Count.ToString() + L.T(" de 12 objetos selecionados"), rowStyle);
            Action<Action> act = action => { RuntimeSupport.Safe(action); feedback = RuntimeSupport.Status; };
            bool enabled = !SelectionTools.Busy && SelectionTools.Count > 0;
            Row(99f, "Proteger grupo", 4, () => act(() => SelectionTools.Protect(true)), enabled);
            Row(133f, "Retirar proteção do grupo", 13, () => act(() => SelectionTools.Protect(false)), enabled);
            Row(167f, "Congelar grupo", 10, () => act(() => SelectionTools.Freeze(true)), enabled);
            Row(201f, "Soltar grupo", 13, () => act(() => SelectionTools.Freeze(false)), enabled);
            // When the menu's target is a cart, it is first selected as the destination; if that
            // fails, the thrown message reaches the status through Safe.
            Row(235f, "Carregar no carrinho", 10, () => act(() => { if (targetCart && !CartTools.Select(targetCart)) throw new InvalidOperationException("Solte o carrinho no chão primeiro."); SelectionTools.Load(); }), enabled);
            if (SelectionTools.Busy) Row(269f, "Parar operação", 13, () => act(SelectionTools.Stop));
            Row(303f, "Limpar grupo", 13, () => act(SelectionTools.Clear));
            GUI.Label(new Rect(14f, 342f, window.width - 28f, 40f), L.T("Até 12 objetos, um por vez. Alvos incompatíveis são ignorados."), hintStyle);
        }

        /// <summary>
        /// The prefix on the control name lets Draw detect text editing; limit caps the number of
        /// characters.
        /// </summary>
        private static string Field(float y, string value, string id, int limit)
        {
            GUI.SetNextControlName("RepoGeral_Text_Context_" + id);
            return GUI.TextField(new Rect(14f, y, window.width - 28f, 29f), value, limit, fieldStyle);
        }

        private static void DrawValue(ItemEditor.ContextData data)
        {
            GUI.Label(new Rect(14f, 68f, window.width - 28f, 23f), L.T(data.IsItemPrice ? "PREÇO" : "VALOR") + " · $ " + data.Value.ToString("N0", CultureInfo.GetCultureInfo("pt-BR")), rowStyle);
            // Pressing Enter in the value field applies the text the same way as the Apply button.
            bool enter = ItemEditor.ValueEnterPressed("RepoGeral_Text_Context_Valor");
            valueText = Field(100f, valueText, "Valor", 18);
            // Focus is moved only on a Repaint event and only once after the page opens; selecting
            // all the text lets the first keystroke replace the old value.
            if (focusValue && Event.current.type == EventType.Repaint)
            {
                GUI.FocusControl("RepoGeral_Text_Context_Valor");
                if (GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) is TextEditor editor) editor.SelectAll();
                focusValue = false;
            }
            Row(138f, "Aplicar · Enter", 10, () => ItemAction(() => ItemEditor.ChangeValueText(valueText)), data.CanSetValue, null, 29f, true);
            if (enter) ItemAction(() => ItemEditor.ChangeValueText(valueText));
            if (data.CanRepairValue) Row(174f, "Reparar valor perdido", 4, () => ItemAction(ItemEditor.RepairValue));
            // The initial-value shortcut appears only when the value can be set and the recorded
            // initial value is at least 1.
            if (data.CanSetValue && data.InitialValue >= 1f) Row(210f, data.IsItemPrice ? "Preço inicial" : "Valor inicial", 13, () => ItemAction(ItemEditor.RestoreInitialValue));
            GUI.Label(new Rect(14f, 248f, window.width - 28f, 40f), L.T(!data.CanSetValue ? data.ValueUnavailable : data.IsItemPrice ? "Em dólares, de 1.000 em 1.000. Ex.: 5.000 = $ 5K." : "Digite o valor e pressione Enter. Ex.: 2.500. Máximo: 1.000.000."), hintStyle);
        }

        private static void DrawBattery(ItemEditor.ContextData data)
        {
            GUI.Label(new Rect(14f, 68f, window.width - 28f, 23f), L.T("BATERIA · ") + Mathf.RoundToInt(batteryValue) + "%", rowStyle);
            // The slider value is rounded to whole percents and kept locally until Apply sends it.
            batteryValue = Mathf.Round(GUI.HorizontalSlider(new Rect(18f, 109f, window.width - 36f, 22f), batteryValue, 0f, 100f));
            Row(142f, "Aplicar carga", 3, () => ItemAction(() => ItemEditor.ChangeBattery(Mathf.RoundToInt(batteryValue))), data.CanCharge, null, 29f, true);
            Row(179f, "Manter cheia", 3, () => ItemAction(() => ItemEditor.SetKeepCharged(!data.KeepCharged)), data.CanCharge, data.KeepCharged);
            if (!data.CanCharge) GUI.Label(new Rect(14f, 218f, window.width - 28f, 28f), L.T("Este objeto não aceita recarga."), hintStyle);
        }

        private static void DrawWeight(ItemEditor.ContextData data)
        {
            GUI.Label(new Rect(14f, 68f, window.width - 28f, 23f), L.T("PESO · kg"), rowStyle);
            massText = Field(99f, massText, "Peso", 8);
            Row(137f, "Aplicar peso", 6, () =>
            {
                // A comma is converted to a dot before parsing. Only a decimal point is allowed,
                // so "1,5" becomes 1.5, while signs, thousands separators or exponents fail and
                // show the range hint without calling ChangeMass.
                if (!float.TryParse(massText.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float mass))
                {
                    feedback = "Use um número de 0,05 a 500."; return;
                }
                ItemAction(() => ItemEditor.ChangeMass(mass));
            }, true, null, 29f, true);
            // The preset also writes "0,1" into the text buffer so the field matches what was
            // applied.
            Row(172f, "Leve · 0,1 kg", 6, () => { massText = "0,1"; ItemAction(() => ItemEditor.ChangeMass(0.1f)); });
            Row(207f, "Peso normal", 13, () => ItemAction(ItemEditor.ResetMass));
        }

        private static void DrawRestore(ItemEditor.ContextData data)
        {
            // Unlike the other rows here, the physics reset is always shown; the price and release
            // rows depend on the context flags.
            Row(68f, "Física normal", 13, () => ItemAction(ItemEditor.RestoreTemporary), true);
            if (data.HasValue && data.CanSetValue && data.InitialValue >= 1f) Row(105f, data.IsItemPrice ? "Preço inicial" : "Valor inicial", 13, () => ItemAction(ItemEditor.RestoreInitialValue));
            if (data.IsHeld) Row(142f, "Soltar da mão", 10, () => ItemAction(ItemEditor.ReleaseSelected));
            GUI.Label(new Rect(14f, 190f, window.width - 28f, 44f), L.T("Física normal desliga peso, proteção, gravidade, congelamento e recarga contínua deste objeto."), hintStyle);
        }

        /// <summary>
        /// Requires host status plus a live target and local player. The success text is set only
        /// if the action finishes, and any failure is left to RuntimeSupport.Safe.
        /// </summary>
        private static void PlayerAction(Action action, string success)
        {
            RuntimeSupport.Safe(() => { RuntimeSupport.RequireHost(); if (!targetPlayer || !RuntimeSupport.LocalPlayer) throw new InvalidOperationException("Jogador indisponível."); action(); RuntimeSupport.Status = success; });
            feedback = RuntimeSupport.Status;
        }

        /// <summary>
        /// Rows step by 34 to match the player formula in ContentHeight. Non-hosts, or hosts
        /// targeting a dead player, see only the appearance rows.
        /// </summary>
        private static void DrawPlayer()
        {
            float y = 66f;
            Row(y, "Copiar aparência", 8, () => { SkinCopy.CopyTarget(targetPlayer); feedback = SkinCopy.Status; }, true, null, 29f, true); y += 34f;
            if (SkinCopy.CanRestore) { Row(y, "Minha aparência anterior", 13, () => { SkinCopy.RestorePrevious(); feedback = SkinCopy.Status; }); y += 34f; }
            if (!RuntimeSupport.IsHost || PlayerState.IsDead(targetPlayer)) return;
            // The destination is 1.5 units along the local player's right vector from their
            // position.
            Row(y, "Trazer até mim", 9, () => PlayerAction(() => HostTools.Teleport(targetPlayer, RuntimeSupport.LocalPlayer.transform.position + RuntimeSupport.LocalPlayer.transform.right * 1.5f), "Jogador trazido até você.")); y += 34f;
            Row(y, "Levar ao caminhão", 11, () => PlayerAction(() =>
            {
                LevelGenerator generator = LevelGenerator.Instance;
                // Throws before teleporting when the level generator or the truck path point is
                // missing.
                if (!generator || !generator.LevelPathTruck) throw new InvalidOperationException("Caminhão ainda não disponível.");
                HostTools.Teleport(targetPlayer, generator.LevelPathTruck.transform.position + Vector3.up);
            }, "Jogador levado ao caminhão.")); y += 34f;
            Row(y, "Ir até jogador", 9, () => PlayerAction(() => HostTools.Teleport(RuntimeSupport.LocalPlayer, targetPlayer.transform.position + targetPlayer.transform.right * 1.5f), "Você foi até o jogador.")); y += 34f;
            Row(y, "Carregar jogador", 6, () => ContextAction(() => TargetTools.CarryPlayer(targetPlayer), () => TargetTools.Status)); y += 34f;
            if (TargetTools.CarriedPlayer) Row(y, "Soltar jogador", 13, () => ContextAction(TargetTools.StopCarrying, () => TargetTools.Status));
        }

        /// <summary>
        /// The status text is read only after the action succeeds; it is then copied into the
        /// visible message either way.
        /// </summary>
        private static void ContextAction(Action action, Func<string> status)
        {
            RuntimeSupport.Safe(() => { action(); RuntimeSupport.Status = status(); });
            feedback = RuntimeSupport.Status;
        }

        /// <summary>
        /// Each toggle reads the monster's current state on every draw, so the badges follow
        /// changes made elsewhere. The last row reselects the monster before clearing its
        /// overrides.
        /// </summary>
        private static void DrawEnemy()
        {
            Row(66f, "Congelar", 10, () => ContextAction(() => TargetTools.SetFrozen(targetEnemy, !TargetTools.IsFrozen(targetEnemy)), () => TargetTools.Status), true, TargetTools.IsFrozen(targetEnemy));
            Row(100f, "Bloquear visão", 7, () => ContextAction(() => TargetTools.SetBlind(targetEnemy, !TargetTools.IsBlind(targetEnemy)), () => TargetTools.Status), true, TargetTools.IsBlind(targetEnemy));
            Row(134f, "Suspender perseguição", 4, () => ContextAction(() => TargetTools.SetPacified(targetEnemy, !TargetTools.IsPacified(targetEnemy)), () => TargetTools.Status), true, TargetTools.IsPacified(targetEnemy));
            Row(168f, "Seguir você", 9, () => ContextAction(() => TargetTools.SetFollowing(targetEnemy, !TargetTools.IsFollowing(targetEnemy)), () => TargetTools.Status), true, TargetTools.IsFollowing(targetEnemy));
            Row(202f, "Comportamento normal", 13, () => ContextAction(() => { TargetTools.Select(targetEnemy); TargetTools.ClearTarget(); }, () => "Comportamento restaurado."));
        }

        /// <summary>
        /// Every cart command reselects the cart first and fails with the same message if the cart
        /// cannot be selected.
        /// </summary>
        private static void DrawCart()
        {
            Action<Action> act = action => ContextAction(() => { if (!CartTools.Select(targetCart)) throw new InvalidOperationException("Solte o carrinho no chão primeiro."); action(); }, () => CartTools.Status);
            Row(66f, "Vir até você", 9, () => act(() => CartTools.SendSelected(CartTools.Destination.Host)));
            Row(100f, "Ir à extração", 11, () => act(() => CartTools.SendSelected(CartTools.Destination.Extraction)));
            Row(134f, "Ir ao caminhão", 11, () => act(() => CartTools.SendSelected(CartTools.Destination.Truck)));
            Row(168f, "Parar", 13, () => act(() => CartTools.SendSelected(CartTools.Destination.Stopped)));
            Row(202f, "Pegar carona", 1, () => act(CartTools.RideSelected));
            Row(236f, "Carregar valores", 10, () => act(CartTools.LoadNearby));
            Row(270f, "Descarregar na extração", 10, () => act(CartTools.UnloadAtExtraction));
            Row(304f, "Abrir extração", 11, () => act(CartTools.OpenExtraction));
        }
    }
}

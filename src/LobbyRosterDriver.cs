/*
 * Takes the lobby page's native player rows and, once more than six exist, moves their container
 * into a generated scroll viewport and lays the rows out in a grid whose sizes come from
 * LobbyRoster.Calculate. Each LateUpdate refreshes the row list when it is invalidated or once a
 * second, waits until every row has its parent transform assigned, builds the viewport once,
 * reflows when the row count or screen size changes, and rewires directional navigation. It then
 * scrolls to keep the focused row visible and hides the menu selection box while the focused
 * element is clipped. Anchors, sizes, sibling indexes, navigation and background width are
 * captured before they are changed. ReleaseLayout replays them when the count drops to six or
 * fewer or when RestoreNativeLayout is called.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using SteamworksUGC = Steamworks.Ugc;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace RepoGeral;

/// <summary>
/// Lobby reflow operating entirely inside the game's native roster.
/// </summary>
public sealed class LobbyRosterDriver : MonoBehaviour
{
    /// <summary>
    /// Lobby page whose playerListTransform is the container moved into the viewport; the driver
    /// does nothing while it is missing or inactive.
    /// </summary>
    public MenuPageLobby Page;
    /// <summary>
    /// Optional; when null, the info and warning lines are skipped but LobbyRoster.Report still
    /// runs.
    /// </summary>
    public ManualLogSource Logger;

    /// <summary>
    /// entries and entryRows are parallel: slot i holds the same row's GameObject and
    /// MenuPlayerListed, in native order, skipping null or component-less entries.
    /// </summary>
    private readonly List<GameObject> entries = new();
    private readonly List<MenuPlayerListed> entryRows = new();
    /// <summary>
    /// rosterDirty forces RefreshRoster, layoutDirty forces Reflow and navigationDirty forces
    /// UpdateNavigation; all start true so the first active frame runs every step.
    /// </summary>
    private bool rosterDirty = true;
    private bool layoutDirty = true;
    private bool navigationDirty = true;
    /// <summary>
    /// Grid slot per row, filled only by Reflow, so rows not yet reflowed are ignored by
    /// PositionRow, KeepSelectedVisible and the selection check.
    /// </summary>
    private readonly Dictionary<MenuPlayerListed, int> indexes = new();
    /// <summary>
    /// First-seen state per rect and per selectable, captured once so later reflows never overwrite
    /// it with modified values; ReleaseLayout replays and clears both.
    /// </summary>
    private readonly Dictionary<RectTransform, RectTransformState> rowStates = new();
    private readonly Dictionary<MenuSelectableElement, Navigation> navigationStates = new();
    private RectTransform content, viewport, originalParent, background;
    private RectTransformState contentState;
    private RectTransformState backgroundState;
    private ScrollRect scroll;
    private RectMask2D mask;
    private GameObject viewportObject, scrollbarObject, lastSelected;
    /// <summary>
    /// Last list from LobbyRoster.Entries; nativeEntryCount is its length at refresh time, compared
    /// every frame so a length change triggers a refresh before the one-second timer.
    /// </summary>
    private List<GameObject> nativeEntries;
    private int nativeEntryCount;
    private float nextRosterRefresh;
    private LobbyRoster.LayoutPlan plan;
    private float baseWidth, availableWidth;
    private float originalBackgroundWidth;
    private Vector3 baseOrigin;
    /// <summary>
    /// previousCount starts at -1 so the first frame after setup or release always reflows.
    /// </summary>
    private int previousCount = -1, previousScreenWidth, previousScreenHeight;
    /// <summary>
    /// Last values logged; -1 and a null mode never match, so the first report always logs.
    /// </summary>
    private int reportedPeers = -1, reportedRows = -1;
    private bool initialized;
    /// <summary>
    /// Reflection handles to private game fields; any of them may be null, and each use checks that
    /// before calling GetValue.
    /// </summary>
    private static readonly FieldInfo RowParentField = AccessTools.Field(typeof(MenuPlayerListed), "parentTransform");
    private static readonly FieldInfo NativeFocusField = AccessTools.Field(typeof(MenuManager), "currentMenuIDTransform");
    private static readonly FieldInfo ActiveBoxField = AccessTools.Field(typeof(MenuManager), "activeSelectionBox");
    private static readonly FieldInfo BoxPageField = AccessTools.Field(typeof(MenuSelectionBox), "menuPage");
    /// <summary>
    /// The selection box being dimmed and whichever alpha mechanism SetSelectionHidden chose for
    /// it; selectionRendererAlpha is the renderer's alpha before hiding.
    /// </summary>
    private MenuSelectionBox selectionBox;
    private CanvasGroup selectionAlpha;
    private CanvasRenderer selectionRenderer;
    private float selectionRendererAlpha;
    private string reportedMode;
    /// <summary>
    /// Shared scratch buffer for GetWorldCorners; every use fills it and reads it before returning.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Upper clamp for the measured row top in Setup.
    /// </summary>
    private const float NativeRowPitch = 32f;

    private void LateUpdate()
    {
        if (!Page || !Page.isActiveAndEnabled || !Page.playerListTransform) return;
        // A length change in the held list means rows were added or removed since the last
        // refresh.
        if (nativeEntries != null && nativeEntries.Count != nativeEntryCount) rosterDirty = true;
        if (rosterDirty || Time.unscaledTime >= nextRosterRefresh) RefreshRoster();
        if (nativeEntries == null) return;
        // Six or fewer rows keep the native layout; release here passes false so the driver stays
        // enabled and can set up again when the count rises.
        if (entries.Count <= 6)
        {
            if (initialized) ReleaseLayout(false);
            ReportCounts("nativo, sem máscara");
            return;
        }
        // Setup measures entries[0] and Reflow positions every row, so both wait until each row
        // reports RowStarted; otherwise the frame only reports and returns.
        if (!initialized || layoutDirty)
            foreach (MenuPlayerListed row in entryRows)
                if (!RowStarted(row)) { ReportCounts("aguardando linhas nativas"); return; }
        // Setup bails out without setting initialized when the container has no RectTransform
        // parent, so it is retried every frame.
        if (!initialized) { Setup(entries[0].GetComponent<RectTransform>()); if (!initialized) return; }
        // Reflow already ends with UpdateNavigation, hence the else.
        if (layoutDirty || previousCount != entries.Count || previousScreenWidth != Screen.width || previousScreenHeight != Screen.height)
            Reflow();
        else if (navigationDirty) UpdateNavigation();
        // These two run every frame so scrolling and focus changes are tracked even when no reflow
        // happens.
        KeepSelectedVisible();
        UpdateSelectionVisibility();
        ReportCounts(plan.Scrolls ? "duas colunas, rolagem" : "duas colunas, sem máscara");
    }

    /// <summary>
    /// Layout is not marked here; RefreshRoster sets layoutDirty only when the row set actually
    /// differs.
    /// </summary>
    internal void InvalidateRoster()
    {
        rosterDirty = true;
        navigationDirty = true;
    }

    /// <summary>
    /// Rewrites the lists in place and flags a change on any replaced reference, appended row or
    /// trimmed tail. Example: native [A, null, B] against entries [A, C, D] gives valid 2; slot 1
    /// becomes B (changed) and D is trimmed.
    /// </summary>
    private void RefreshRoster()
    {
        rosterDirty = false;
        // The one-second timer restarts even when the refresh was forced by rosterDirty.
        nextRosterRefresh = Time.unscaledTime + 1f;
        nativeEntries = LobbyRoster.Entries(Page);
        // A null list leaves entries untouched, and LateUpdate returns right after.
        if (nativeEntries == null) return;
        nativeEntryCount = nativeEntries.Count;
        bool changed = false;
        int valid = 0;
        foreach (GameObject entry in nativeEntries)
        {
            if (!entry) continue;
            MenuPlayerListed row = entry.GetComponent<MenuPlayerListed>();
            if (!row) continue;
            if (valid < entries.Count)
            {
                if (!ReferenceEquals(entries[valid], entry) || !ReferenceEquals(entryRows[valid], row)) changed = true;
                entries[valid] = entry;
                entryRows[valid] = row;
            }
            else
            {
                entries.Add(entry);
                entryRows.Add(row);
                changed = true;
            }
            valid++;
        }
        if (valid < entries.Count)
        {
            entries.RemoveRange(valid, entries.Count - valid);
            entryRows.RemoveRange(valid, entryRows.Count - valid);
            changed = true;
        }
        if (changed)
        {
            layoutDirty = true;
            navigationDirty = true;
        }
    }

    /// <summary>
    /// nextRosterRefresh 0 forces a refresh on the first frame, and layoutDirty forces a full
    /// reflow.
    /// </summary>
    private void OnEnable()
    {
        InvalidateRoster();
        layoutDirty = true;
        nextRosterRefresh = 0f;
        lastSelected = null;
    }

    /// <summary>
    /// Restores the selection box alpha and marks the roster stale; the reparented layout stays as
    /// it is until ReleaseLayout.
    /// </summary>
    private void OnDisable()
    {
        ReleaseSelectionVisibility();
        InvalidateRoster();
        lastSelected = null;
    }

    /// <summary>
    /// True only when the row's private parentTransform holds a RectTransform; if the field lookup
    /// failed it stays false, so the driver keeps waiting.
    /// </summary>
    private static bool RowStarted(MenuPlayerListed row)
    {
        return row && RowParentField != null && RowParentField.GetValue(row) as RectTransform;
    }

    /// <summary>
    /// Peers are 0 outside a room. Logging is skipped unless peers, row count or mode changed, so
    /// the mismatch warning repeats only on such a change.
    /// </summary>
    private void ReportCounts(string mode)
    {
        var room = PhotonNetwork.CurrentRoom;
        int peers = PhotonNetwork.InRoom && room != null ? room.Players.Count : 0;
        if (peers == reportedPeers && entries.Count == reportedRows && string.Equals(mode, reportedMode, StringComparison.Ordinal)) return;
        reportedPeers = peers;
        reportedRows = entries.Count;
        reportedMode = mode;
        string message = "Lista do lobby: Photon=" + peers + ", linhas nativas=" + entries.Count + ", " + mode;
        LobbyRoster.Report(message + ".");
        // Grid figures are appended only after Setup, since baseRowTop and plan are meaningless
        // before it.
        if (Logger != null)
            Logger.LogInfo(message + (initialized ? "; coluna=" + plan.CellWidth.ToString("0.0") + "; origem superior=" + baseRowTop.ToString("0.0") + "; janela=" + plan.VisibleHeight.ToString("0.0") + "; conteúdo=" + plan.ContentHeight.ToString("0.0") : "") + ".");
        if (peers != entries.Count && Logger != null)
            Logger.LogWarning("Lista nativa ainda não coincide com a sala; aguardando PlayerAdd/PlayerRemove do jogo, sem ocultar ou inventar participantes.");
    }

    private float baseRowLeft, baseRowTop;

    /// <summary>
    /// Captures the container state before reparenting, measures the first row's visible bounds and
    /// places the viewport at the container's old origin offset by the row's left and top. Combined
    /// with PositionRow subtracting those offsets, slot 0 at scale 1 lands where the native row
    /// was.
    /// </summary>
    private void Setup(RectTransform firstRow)
    {
        content = Page.playerListTransform;
        originalParent = content.parent as RectTransform;
        if (!originalParent) return;
        contentState = new RectTransformState(content);
        baseOrigin = content.localPosition;
        Rect native = MeasureRow(firstRow);
        baseRowLeft = native.xMin;
        // Example: a measured top of 40 becomes 32 and a negative top becomes 0.
        baseRowTop = Mathf.Clamp(native.yMax, 0f, NativeRowPitch);
        // At least 120 units, even if the measurement is smaller.
        baseWidth = Math.Max(120f, native.width);
        background = FindBackground(firstRow);
        if (background)
        {
            backgroundState = new RectTransformState(background);
            originalBackgroundWidth = background.rect.width;
        }
        // The Image is transparent and only catches raycasts while scrolling; the mask stays off
        // until Reflow decides scrolling is needed.
        viewportObject = new GameObject("RepoGeral_RolagemListaNativa", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
        viewport = viewportObject.GetComponent<RectTransform>();
        viewport.SetParent(originalParent, false);
        viewport.SetSiblingIndex(content.GetSiblingIndex());
        // Both anchors use the container's anchorMin, giving a point anchor, so later
        // SetSizeWithCurrentAnchors calls set an absolute size.
        viewport.anchorMin = content.anchorMin; viewport.anchorMax = content.anchorMin; viewport.pivot = new Vector2(0f, 1f);
        viewport.localPosition = baseOrigin + new Vector3(baseRowLeft, baseRowTop, 0f);
        viewportObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        viewportObject.GetComponent<Image>().raycastTarget = false;
        mask = viewportObject.GetComponent<RectMask2D>(); mask.enabled = false;
        // worldPositionStays is false, so the container is then re-anchored to the viewport's
        // top-left at zero offset and unit scale.
        content.SetParent(viewport, false);
        content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(0f, 1f); content.pivot = new Vector2(0f, 1f);
        content.anchoredPosition = Vector2.zero; content.localScale = Vector3.one;
        scroll = viewportObject.GetComponent<ScrollRect>();
        scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = true;
        scroll.scrollSensitivity = 28f;
        scroll.onValueChanged.AddListener(ScrollChanged);
        // MakeScrollbar assigns scroll.verticalScrollbar, so it must run after scroll is set.
        MakeScrollbar();
        initialized = true;
        if (Logger != null) Logger.LogInfo("Lista nativa preparada: " + PathOf(content) + "; linha=" + baseWidth + "; fundo=" + (background ? PathOf(background) : "nao identificado"));
    }

    /// <summary>
    /// Full hierarchy path, used only in log messages.
    /// </summary>
    private static string PathOf(Transform t)
    {
        string path = t.name;
        while (t.parent) { t = t.parent; path = t.name + "/" + path; }
        return path;
    }

    /// <summary>
    /// Union of the row rect and every active Graphic's corners in row-local space, padded by 4 on
    /// left and right. Example: rect x 0..200 with an icon reaching x=-10 gives -14..204, width
    /// 218.
    /// </summary>
    private static Rect MeasureRow(RectTransform row)
    {
        float left = row.rect.xMin, right = row.rect.xMax, top = row.rect.yMax, bottom = row.rect.yMin;
        foreach (Graphic graphic in row.GetComponentsInChildren<Graphic>(false))
        {
            if (!graphic.isActiveAndEnabled) continue;
            graphic.rectTransform.GetWorldCorners(Corners);
            foreach (Vector3 world in Corners)
            {
                Vector3 local = row.transform.InverseTransformPoint(world);
                left = Math.Min(left, local.x); right = Math.Max(right, local.x);
                top = Math.Max(top, local.y); bottom = Math.Min(bottom, local.y);
            }
        }
        return Rect.MinMaxRect(left - 4f, bottom, right + 4f, top);
    }

    /// <summary>
    /// Picks the smallest Image or RawImage on the page outside the container that contains the
    /// first row's position and is at least 0.75×baseWidth wide and 150 tall. baseWidth must
    /// already be set; a null result skips background resizing.
    /// </summary>
    private RectTransform FindBackground(RectTransform firstRow)
    {
        RectTransform best = null;
        float bestArea = float.MaxValue;
        foreach (Graphic graphic in Page.GetComponentsInChildren<Graphic>(true))
        {
            if (!(graphic is Image) && !(graphic is RawImage)) continue;
            RectTransform t = graphic.rectTransform;
            if (t.IsChildOf(content) || t == content) continue;
            Vector3 point = t.InverseTransformPoint(firstRow.position);
            if (!t.rect.Contains(point)) continue;
            if (t.rect.width < baseWidth * 0.75f || t.rect.height < 150f) continue;
            float area = t.rect.width * t.rect.height;
            if (area < bestArea) { bestArea = area; best = t; }
        }
        return best;
    }

    /// <summary>
    /// A 6-unit bar stretched along the viewport's right edge, with a handle filling it; the
    /// Scrollbar drives the handle size and position.
    /// </summary>
    private void MakeScrollbar()
    {
        scrollbarObject = new GameObject("RolagemVertical", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        RectTransform rect = scrollbarObject.GetComponent<RectTransform>();
        rect.SetParent(viewport, false);
        rect.anchorMin = new Vector2(1f, 0f); rect.anchorMax = new Vector2(1f, 1f); rect.pivot = new Vector2(1f, .5f);
        rect.sizeDelta = new Vector2(6f, 0f); rect.anchoredPosition = Vector2.zero;
        Color dark = HudTheme.Ink; dark.a = .75f;
        scrollbarObject.GetComponent<Image>().color = dark;
        GameObject handle = new GameObject("Indicador", typeof(RectTransform), typeof(Image));
        RectTransform handleRect = handle.GetComponent<RectTransform>();
        handleRect.SetParent(rect, false); handleRect.anchorMin = Vector2.zero; handleRect.anchorMax = Vector2.one;
        handleRect.offsetMin = handleRect.offsetMax = Vector2.zero;
        handle.GetComponent<Image>().color = HudTheme.Accent;
        Scrollbar bar = scrollbarObject.GetComponent<Scrollbar>(); bar.direction = Scrollbar.Direction.BottomToTop;
        bar.handleRect = handleRect; bar.targetGraphic = handle.GetComponent<Image>(); scroll.verticalScrollbar = bar;
    }

    /// <summary>
    /// Sizes the viewport 8 wider than the grid to fit the scrollbar. Mask, vertical scrolling,
    /// raycasts and the scrollbar are switched together from plan.Scrolls.
    /// </summary>
    private void Reflow()
    {
        availableWidth = AvailableWidth();
        plan = LobbyRoster.Calculate(entries.Count, baseWidth, availableWidth);
        viewport.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, plan.Width + 8f);
        viewport.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, plan.VisibleHeight);
        content.sizeDelta = new Vector2(plan.Width, plan.ContentHeight);
        scroll.vertical = plan.Scrolls; mask.enabled = plan.Scrolls;
        viewportObject.GetComponent<Image>().raycastTarget = plan.Scrolls;
        scrollbarObject.SetActive(plan.Scrolls);
        if (!plan.Scrolls) content.anchoredPosition = Vector2.zero;
        else content.anchoredPosition = new Vector2(0f, Mathf.Clamp(content.anchoredPosition.y, 0f, plan.ContentHeight - plan.VisibleHeight));
        indexes.Clear();
        for (int i = 0; i < entries.Count; i++)
        {
            MenuPlayerListed row = entryRows[i];
            RectTransform rect = entries[i].GetComponent<RectTransform>();
            if (!row || !rect) continue;
            // Captured before the anchors change; RealSize is reapplied below so the switch to
            // point anchors keeps the row's measured size.
            if (!rowStates.ContainsKey(rect)) rowStates[rect] = new RectTransformState(rect);
            indexes[row] = i;
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(0f, 1f);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rowStates[rect].RealSize.x);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowStates[rect].RealSize.y);
            rect.localScale = Vector3.one * plan.Scale;
            PositionRow(row);
        }
        if (background)
        {
            // Widens the background by the grid's extra width and shifts it by the pivot fraction
            // so its left edge stays put. Example: 300 wide, plan 500, base 220 gives 580, shifted
            // 140 at pivot 0.5.
            float target = originalBackgroundWidth + Math.Max(0f, plan.Width - baseWidth);
            background.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, target);
            background.anchoredPosition = backgroundState.Position + new Vector2((target - originalBackgroundWidth) * background.pivot.x, 0f);
        }
        // Recording the screen size and count here prevents the next frame from reflowing again.
        UpdateNavigation();
        previousCount = entries.Count; previousScreenWidth = Screen.width; previousScreenHeight = Screen.height;
        layoutDirty = false;
    }

    /// <summary>
    /// Distance from the viewport's left edge to the root canvas's right edge, in the parent's
    /// space, minus a 16-unit margin and never below baseWidth; without a canvas it allows two rows
    /// plus 14.
    /// </summary>
    private float AvailableWidth()
    {
        Canvas canvas = Page.GetComponentInParent<Canvas>();
        RectTransform bounds = canvas ? canvas.rootCanvas.transform as RectTransform : null;
        if (!bounds) return baseWidth * 2f + 14f;
        bounds.GetWorldCorners(Corners);
        float right = originalParent.InverseTransformPoint(Corners[2]).x;
        return Math.Max(baseWidth, right - viewport.localPosition.x - 16f);
    }

    public void PositionRow(MenuPlayerListed row)
    {
        if (!isActiveAndEnabled || !Page || !Page.isActiveAndEnabled || !initialized || !row || !indexes.TryGetValue(row, out int index)) return;
        int col = index % plan.Columns, lin = index / plan.Columns;
        RectTransform t = row.transform as RectTransform;
        Vector2 target = new Vector2(col * (plan.CellWidth + plan.Gap) - baseRowLeft * plan.Scale,
                                      -lin * plan.CellHeight - baseRowTop * plan.Scale);
        if (t.anchoredPosition != target) t.anchoredPosition = target;
    }

    /// <summary>
    /// Each row's interactable elements are sorted left to right by world x. Up and down go to the
    /// horizontally nearest element one grid line away. With two columns, the edge elements of
    /// side-by-side rows also link left and right. Original navigation is saved once per element.
    /// </summary>
    public void UpdateNavigation()
    {
        if (!initialized || plan.Columns < 1) return;
        // A row with no interactable elements yields an empty array, so links toward it become
        // null.
        MenuSelectableElement[][] cells = entries.Select(x => x.GetComponentsInChildren<MenuSelectableElement>().Where(s => s.interactable).OrderBy(s => s.transform.position.x).ToArray()).ToArray();
        for (int i = 0; i < cells.Length; i++)
        {
            foreach (var selectable in cells[i])
            {
                if (!navigationStates.ContainsKey(selectable)) navigationStates[selectable] = selectable.navigation;
                Navigation nav = selectable.navigation;
                int up = i - plan.Columns, down = i + plan.Columns;
                nav.selectOnUp = Nearest(selectable, up >= 0 ? cells[up] : null);
                nav.selectOnDown = Nearest(selectable, down < cells.Length ? cells[down] : null);
                if (plan.Columns == 2 && i % 2 == 0 && i + 1 < cells.Length && cells[i + 1].Length > 0 && selectable == cells[i].Last())
                    nav.selectOnRight = cells[i + 1].First();
                if (plan.Columns == 2 && i % 2 == 1 && cells[i - 1].Length > 0 && selectable == cells[i].First())
                    nav.selectOnLeft = cells[i - 1].Last();
                selectable.navigation = nav;
            }
        }
        navigationDirty = false;
    }

    /// <summary>
    /// OrderBy is stable, so a tie goes to the leftmost candidate.
    /// </summary>
    private static Selectable Nearest(MenuSelectableElement from, MenuSelectableElement[] options)
    {
        if (options == null || options.Length == 0) return null;
        return options.OrderBy(x => Mathf.Abs(x.transform.position.x - from.transform.position.x)).First();
    }

    /// <summary>
    /// Prefers MenuManager's focused transform, falling back to the EventSystem selection. It
    /// scrolls only when the selection changes, so manual scrolling is not undone. Example:
    /// CellHeight 40, 2 columns, index 7 gives top 120 and bottom 160; with y 0 and window 100, y
    /// becomes 60.
    /// </summary>
    private void KeepSelectedVisible()
    {
        RectTransform focused = MenuManager.instance && NativeFocusField != null ? NativeFocusField.GetValue(MenuManager.instance) as RectTransform : null;
        GameObject selected = focused ? focused.gameObject : EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        // lastSelected is updated even when nothing scrolls, so the same selection never triggers
        // a scroll later.
        if (selected == lastSelected || !selected || !scroll.vertical) { lastSelected = selected; return; }
        lastSelected = selected;
        var owner = selected.GetComponentInParent<MenuPlayerListed>();
        if (!owner || !indexes.TryGetValue(owner, out int index)) return;
        float top = index / plan.Columns * plan.CellHeight, bottom = top + plan.CellHeight;
        float y = content.anchoredPosition.y;
        if (top < y) y = top; else if (bottom > y + plan.VisibleHeight) y = bottom - plan.VisibleHeight;
        content.anchoredPosition = new Vector2(0f, Mathf.Clamp(y, 0f, plan.ContentHeight - plan.VisibleHeight));
    }

    /// <summary>
    /// ScrollRect raises this on every scroll, so clipping is rechecked immediately.
    /// </summary>
    private void ScrollChanged(Vector2 unused)
    {
        UpdateSelectionVisibility();
    }

    /// <summary>
    /// Acts only while scrolling is active and the active selection box belongs to this page, by
    /// both its field and its hierarchy; switching boxes releases the previous one. Hidden when any
    /// corner of the focused element lies more than 0.5 outside the viewport.
    /// </summary>
    private void UpdateSelectionVisibility()
    {
        if (!initialized || !Page || !viewport || !scroll || !scroll.vertical)
        {
            SetSelectionHidden(false);
            return;
        }
        MenuPage page = Page.GetComponent<MenuPage>();
        MenuSelectionBox box = MenuManager.instance && ActiveBoxField != null ? ActiveBoxField.GetValue(MenuManager.instance) as MenuSelectionBox : null;
        if (!box || !page || BoxPageField == null || BoxPageField.GetValue(box) as MenuPage != page || box.GetComponentInParent<MenuPage>() != page)
        {
            ReleaseSelectionVisibility();
            return;
        }
        if (selectionBox != box)
        {
            ReleaseSelectionVisibility();
            selectionBox = box;
        }
        RectTransform selected = MenuManager.instance && NativeFocusField != null ? NativeFocusField.GetValue(MenuManager.instance) as RectTransform : null;
        MenuPlayerListed owner = selected ? selected.GetComponentInParent<MenuPlayerListed>() : null;
        bool hidden = false;
        if (selected && owner && indexes.ContainsKey(owner))
        {
            selected.GetWorldCorners(Corners);
            Rect clip = viewport.rect;
            foreach (Vector3 world in Corners)
            {
                Vector3 local = viewport.transform.InverseTransformPoint(world);
                if (local.x < clip.xMin - .5f || local.x > clip.xMax + .5f ||
                    local.y < clip.yMin - .5f || local.y > clip.yMax + .5f)
                {
                    hidden = true;
                    break;
                }
            }
        }
        SetSelectionHidden(hidden);
    }

    /// <summary>
    /// On the first hide, adds a CanvasGroup to the box if it has none, else to its first RawImage
    /// child if that has none, else dims that RawImage's CanvasRenderer directly; existing
    /// CanvasGroups are never changed. Showing restores 1 or the saved renderer alpha.
    /// </summary>
    private void SetSelectionHidden(bool hidden)
    {
        if (hidden && selectionBox && !selectionAlpha && !selectionRenderer)
        {
            RawImage art = selectionBox.GetComponentInChildren<RawImage>(true);
            GameObject target = !selectionBox.GetComponent<CanvasGroup>() ? selectionBox.gameObject : art && !art.GetComponent<CanvasGroup>() ? art.gameObject : null;
            if (target)
                selectionAlpha = target.AddComponent<CanvasGroup>();
            else if (art)
            {
                selectionRenderer = art.canvasRenderer;
                selectionRendererAlpha = selectionRenderer.GetAlpha();
            }
        }
        if (selectionAlpha) selectionAlpha.alpha = hidden ? 0f : 1f;
        if (selectionRenderer)
            selectionRenderer.SetAlpha(hidden ? 0f : selectionRendererAlpha);
    }

    /// <summary>
    /// Shows the box first, then destroys only the CanvasGroup this driver added and forgets the
    /// box, so the next hide chooses again.
    /// </summary>
    private void ReleaseSelectionVisibility()
    {
        SetSelectionHidden(false);
        if (selectionAlpha) Destroy(selectionAlpha);
        selectionAlpha = null;
        selectionRenderer = null;
        selectionBox = null;
    }

    /// <summary>
    /// Passing true also disables the component, so LateUpdate stops running.
    /// </summary>
    public void RestoreNativeLayout() { ReleaseLayout(true); }

    /// <summary>
    /// The container is moved out before the viewport is destroyed, since destroying a GameObject
    /// destroys its children. Caches are cleared so the next Setup captures fresh state; entries
    /// are kept for the next LateUpdate.
    /// </summary>
    private void ReleaseLayout(bool retiring)
    {
        if (!initialized) return;
        if (scroll) scroll.onValueChanged.RemoveListener(ScrollChanged);
        ReleaseSelectionVisibility();
        if (mask) mask.enabled = false;
        if (content && originalParent)
        {
            content.SetParent(originalParent, false);
            contentState.Restore(content);
            foreach (KeyValuePair<RectTransform, RectTransformState> saved in rowStates)
                if (saved.Key) saved.Value.Restore(saved.Key);
        }
        if (background) backgroundState.Restore(background);
        foreach (KeyValuePair<MenuSelectableElement, Navigation> saved in navigationStates)
            if (saved.Key) saved.Key.navigation = saved.Value;
        if (viewportObject) Destroy(viewportObject);
        initialized = false;
        indexes.Clear();
        rowStates.Clear();
        navigationStates.Clear();
        previousCount = -1;
        lastSelected = null;
        layoutDirty = true;
        content = null; viewport = null; scroll = null; mask = null; viewportObject = null; scrollbarObject = null; background = null;
        if (retiring) enabled = false;
        // Only called while the page is active.
        if (Page && Page.isActiveAndEnabled) Page.KickNavigationUpdate();
    }

    /// <summary>
    /// Removes the listener, restores the box alpha and drops every cache and list; the layout
    /// itself is restored only by ReleaseLayout.
    /// </summary>
    private void OnDestroy()
    {
        if (scroll) scroll.onValueChanged.RemoveListener(ScrollChanged);
        ReleaseSelectionVisibility();
        initialized = false;
        indexes.Clear();
        rowStates.Clear();
        navigationStates.Clear();
        entries.Clear();
        entryRows.Clear();
        nativeEntries = null;
    }

    /// <summary>
    /// Value snapshot of a RectTransform; Restore applies every field except RealSize, which only
    /// Reflow reads to resize rows under new anchors.
    /// </summary>
    private struct RectTransformState
    {
        public Vector2 Min, Max, Pivot, Size, Position, RealSize;
        public Vector3 Scale;
        public int Index;
        public RectTransformState(RectTransform r)
        {
            Min = r.anchorMin; Max = r.anchorMax; Pivot = r.pivot; Size = r.sizeDelta;
            Position = r.anchoredPosition; Scale = r.localScale; Index = r.GetSiblingIndex();
            RealSize = r.rect.size;
        }
        public void Restore(RectTransform r)
        {
            r.anchorMin = Min; r.anchorMax = Max; r.pivot = Pivot; r.sizeDelta = Size;
            r.anchoredPosition = Position; r.localScale = Scale; r.SetSiblingIndex(Index);
        }
    }
}

/*
 * Adds a refresh button to the game's server list menu page that reloads the list in place by
 * driving the page's own private coroutines. ServerBrowserRefresh checks at start that those
 * methods and fields exist. It then polls from Tick and, once the server list page is open and
 * active, attaches one ServerBrowserRefreshDriver to it; Shutdown tears that driver down. The
 * driver builds the button and a status line in the footer gap between the native Back and Create
 * New buttons. On click, a coroutine disconnects Photon and steps GetServerList, SearchLogic and
 * UpdatePage in turn, keeping the list rows hidden meanwhile. Update, the click handler, the
 * coroutine and Cancel share the busy, cancelled and ready flags, the current native iterator and
 * the hidden-row map, and leaving the page cancels a refresh that is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoGeral
{
    public static class ServerBrowserRefresh
    {
        /// <summary>
        /// Set by Initialize; the driver receives it in Configure and only logs through it when it
        /// is non-null.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// Holds the single attached driver. Because it is a UnityEngine.Object, it tests false
        /// once destroyed along with the page, which lets Tick attach a new one later.
        /// </summary>
        private static ServerBrowserRefreshDriver driver;
        /// <summary>
        /// Unscaled time before which Tick skips its scene search.
        /// </summary>
        private static float nextProbe;

        /// <summary>
        /// Private coroutine methods of the page, resolved once by name. Refresh invokes them
        /// through reflection and steps them by hand.
        /// </summary>
        internal static readonly MethodInfo Fetch = AccessTools.Method(typeof(MenuPageServerList), "GetServerList");
        internal static readonly MethodInfo Search = AccessTools.Method(typeof(MenuPageServerList), "SearchLogic");
        internal static readonly MethodInfo RenderPage = AccessTools.Method(typeof(MenuPageServerList), "UpdatePage");

        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            // Fails early with an exception instead of letting a refresh break later.
            if (Fetch == null || Search == null || RenderPage == null)
            {
                throw new MissingMethodException("O navegador de servidores desta versão não é compatível com a atualização.");
            }

            // These are the private page fields that the driver later reads and writes by name
            // through RuntimeSupport.
            string[] fields = { "receivedList", "searchString", "searchActive", "searchInProgress", "pageCurrent", "pagePrevious", "pageMax" };
            foreach (string field in fields)
            {
                if (AccessTools.Field(typeof(MenuPageServerList), field) == null)
                {
                    throw new MissingFieldException(typeof(MenuPageServerList).Name, field);
                }
            }
        }

        /// <summary>
        /// Cheap per-frame poll. It does nothing while a driver exists, and otherwise it checks at
        /// most every 0.35 s of unscaled time.
        /// </summary>
        public static void Tick()
        {
            if (driver || Time.unscaledTime < nextProbe)
            {
                return;
            }

            nextProbe = Time.unscaledTime + 0.35f;

            // The menu manager's current page index must be ServerList. Only then is the scene
            // searched for the page component.
            if (!MenuManager.instance || RuntimeSupport.Get<MenuPageIndex>(MenuManager.instance, "currentMenuPageIndex") != MenuPageIndex.ServerList)
            {
                return;
            }

            MenuPageServerList page = UnityEngine.Object.FindFirstObjectByType<MenuPageServerList>();
            if (!page || !page.isActiveAndEnabled)
            {
                return;
            }

            // The driver is added to the page's own GameObject, so it is destroyed with the page.
            driver = page.gameObject.AddComponent<ServerBrowserRefreshDriver>();
            driver.Configure(page, log);
        }

        /// <summary>
        /// Remove cancels any refresh and deletes the created UI objects before the component
        /// itself is destroyed. The field is cleared even when no driver was alive.
        /// </summary>
        public static void Shutdown()
        {
            if (driver)
            {
                driver.Remove();
                UnityEngine.Object.Destroy(driver);
            }

            driver = null;
        }
    }

    public sealed class ServerBrowserRefreshDriver : MonoBehaviour
    {
        /// <summary>
        /// The page whose private members are driven. nativePage is the MenuPage on the same
        /// object, used for page state and the selectable list.
        /// </summary>
        private MenuPageServerList page;
        private MenuPage nativePage;
        private ManualLogSource log;
        private GameObject buttonObject;
        private GameObject statusObject;
        private MenuButton nativeButton;
        private MenuSelectableElement selectable;
        private Button button;
        private Image buttonSurface;
        private RawImage buttonMascot;
        private TextMeshProUGUI label;
        private TextMeshProUGUI status;
        /// <summary>
        /// Running Refresh coroutine, kept so Cancel can stop it.
        /// </summary>
        private Coroutine refresh;
        /// <summary>
        /// The native coroutine currently being stepped by Advance. DisposeIterator clears it
        /// between stages.
        /// </summary>
        private IEnumerator iterator;
        /// <summary>
        /// Maps each list row seen during a refresh to its activeSelf from the first time it was
        /// seen, so RestoreRows can put it back.
        /// </summary>
        private readonly Dictionary<GameObject, bool> hiddenRows = new Dictionary<GameObject, bool>();
        /// <summary>
        /// busy is true while Refresh runs. cancelled tells the coroutine to stop. ready gates the
        /// first use of the button.
        /// </summary>
        private bool busy;
        private bool cancelled;
        private bool ready;
        /// <summary>
        /// Cooldown end after a refresh; the button stays disabled until then.
        /// </summary>
        private float nextAttempt;
        private float createdAt;
        /// <summary>
        /// Time the page's received flag was first seen true; -1 means not seen yet.
        /// </summary>
        private float receivedAt = -1f;
        /// <summary>
        /// Message shown in the status line when a refresh stage fails; null while no stage has
        /// failed.
        /// </summary>
        private string failure;

        internal void Configure(MenuPageServerList target, ManualLogSource logger)
        {
            page = target;
            nativePage = target.GetComponent<MenuPage>();
            log = logger;
            createdAt = Time.unscaledTime;

            // If building the UI throws, the partial UI is removed and the component is disabled
            // but kept. Tick's driver field still refers to it, so no new driver is attached while
            // this page lives.
            try
            {
                CreateFooterButton();
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogError("Não foi possível adicionar ATUALIZAR à lista de servidores: " + e);
                }

                Remove();
                enabled = false;
            }
        }

        /// <summary>
        /// Finds a native button by its serialized onClick wiring, not by name. It returns the
        /// first button, including inactive ones, with a persistent listener on target calling the
        /// given method, or null when none matches.
        /// </summary>
        private static Button FindAction(MenuPageServerList target, string method)
        {
            foreach (Button candidate in target.GetComponentsInChildren<Button>(true))
            {
                int count = candidate.onClick.GetPersistentEventCount();
                for (int i = 0; i < count; i++)
                {
                    if (candidate.onClick.GetPersistentTarget(i) == target && candidate.onClick.GetPersistentMethodName(i) == method)
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Converts the item's four world corners into root's local space and returns the
        /// axis-aligned box around them. This lets buttons under different parents be compared in
        /// one coordinate space.
        /// </summary>
        private static Bounds InPage(RectTransform root, RectTransform item)
        {
            Vector3[] corners = new Vector3[4];
            item.GetWorldCorners(corners);
            Bounds bounds = new Bounds(root.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++)
            {
                bounds.Encapsulate(root.InverseTransformPoint(corners[i]));
            }

            return bounds;
        }

        private void CreateFooterButton()
        {
            Button search = FindAction(page, "ButtonSearch");
            Button create = FindAction(page, "ButtonCreateNew");
            Button back = FindAction(page, "ExitPage");
            if (!search || !create || !back || !nativePage)
            {
                throw new InvalidOperationException("Os botões nativos Buscar, Voltar e Criar novo não foram encontrados.");
            }

            MenuButton nativeStyle = search.GetComponent<MenuButton>();
            TextMeshProUGUI nativeText = search.GetComponentInChildren<TextMeshProUGUI>(true);
            RectTransform pageRoot = nativePage.GetComponent<RectTransform>();
            if (!nativeStyle || !nativeText || !pageRoot)
            {
                throw new InvalidOperationException("Estilo nativo do navegador indisponível.");
            }

            Bounds backBounds = InPage(pageRoot, back.GetComponent<RectTransform>());
            Bounds createBounds = InPage(pageRoot, create.GetComponent<RectTransform>());
            // Back is taken as the left neighbour and Create New as the right. For example,
            // back.max.x = -100 and create.min.x = 100 give gap 200, width min(180, 184) = 180 and
            // center x 0. A gap below 70 throws.
            float gap = createBounds.min.x - backBounds.max.x;
            // The height matches the taller footer button, with a floor of 16.
            float height = Math.Max(16f, Math.Max(backBounds.size.y, createBounds.size.y));
            if (gap < 70f)
            {
                throw new InvalidOperationException("Não há espaço livre suficiente no rodapé nativo.");
            }

            float width = Math.Min(180f, gap - 16f);
            Vector2 center = new Vector2(
                (backBounds.max.x + createBounds.min.x) * 0.5f,
                (backBounds.center.y + createBounds.center.y) * 0.5f);

            buttonObject = new GameObject("R.O.P.E - Atualizar servidores", typeof(RectTransform));
            // Built while inactive, so components added below (Button, MenuButton) first wake with
            // their fields already set.
            buttonObject.SetActive(false);
            RectTransform root = buttonObject.GetComponent<RectTransform>();
            root.SetParent(pageRoot, false);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(width, height);
            root.localPosition = new Vector3(center.x, center.y, 0f);

            Image image = buttonObject.AddComponent<Image>();
            image.color = HudTheme.Accent;
            buttonSurface = image;
            button = buttonObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            // A fresh event replaces any inherited listeners, so the click only calls
            // RequestRefresh.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(RequestRefresh);

            label = CreateText("Texto", root, nativeText, nativeText.fontSize);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            // The left inset leaves room for the mascot icon. With height 30 and width 180,
            // min(32, 50.4) = 32.
            label.rectTransform.offsetMin = new Vector2(Math.Min(height + 2f, width * 0.28f), 0f);
            label.rectTransform.offsetMax = new Vector2(-4f, 0f);
            label.text = "ATUALIZAR";
            label.enableAutoSizing = true;
            label.fontSizeMin = nativeText.fontSize * 0.65f;
            label.fontSizeMax = nativeText.fontSize;
            label.color = HudTheme.Ink;

            GameObject symbol = new GameObject("R.O.P.E - Símbolo", typeof(RectTransform));
            RectTransform symbolRect = symbol.GetComponent<RectTransform>();
            symbolRect.SetParent(root, false);
            symbolRect.pivot = new Vector2(0f, 0.5f);
            symbolRect.anchorMin = symbolRect.anchorMax = new Vector2(0f, 0.5f);
            // The icon is square and sits 3 units from the left edge. With height 30 and width
            // 180, min(26, 43.2) = 26.
            float mascotSize = Mathf.Min(height - 4f, width * 0.24f);
            symbolRect.sizeDelta = new Vector2(mascotSize, mascotSize);
            symbolRect.anchoredPosition = new Vector2(3f, 0f);
            buttonMascot = symbol.AddComponent<RawImage>();
            buttonMascot.texture = HudTheme.RobotSymbol;
            buttonMascot.raycastTarget = false;

            // O Selectable nativo alimenta o mesmo cursor do rodapé.
            GameObject selectionMarker = new GameObject("Seleção", typeof(RectTransform));
            RectTransform markerRect = selectionMarker.GetComponent<RectTransform>();
            markerRect.SetParent(root, false);
            markerRect.anchorMin = Vector2.zero;
            markerRect.anchorMax = Vector2.one;
            markerRect.offsetMin = markerRect.offsetMax = Vector2.zero;
            Image selectionImage = selectionMarker.AddComponent<Image>();
            selectionImage.color = Color.clear;
            selectionImage.raycastTarget = false;
            selectable = selectionMarker.AddComponent<MenuSelectableElement>();
            // Unity's implicit null check catches a component that could not be added.
            if (!selectable)
            {
                throw new InvalidOperationException("O controle de seleção do botão não pôde ser criado.");
            }

            selectable.targetGraphic = selectionImage;
            selectable.transition = Selectable.Transition.None;
            selectable.navigation = new Navigation { mode = Navigation.Mode.Automatic };

            // The native menu button is configured with fixed ink colours and no hold or resize,
            // and it uses the marker as its selection rect. SetButton later recolours it and
            // toggles its disabled field.
            nativeButton = buttonObject.AddComponent<MenuButton>();
            nativeButton.rectTransformSelection = markerRect;
            nativeButton.resizeButton = false;
            nativeButton.holdLogic = false;
            nativeButton.hasHold = false;
            nativeButton.buttonTextString = "ATUALIZAR";
            nativeButton.customColors = true;
            nativeButton.colorNormal = nativeButton.colorHover = nativeButton.colorClick = HudTheme.Ink;
            nativeButton.autoRightToLeftAdjustment = false;

            // The status text is parented to the page, not the button. It is placed one button
            // height above the button's center and is slightly narrower than the gap.
            status = CreateText("R.O.P.E - Estado da atualização", pageRoot, nativeText, nativeText.fontSize * 0.65f);
            status.color = HudTheme.Muted;
            statusObject = status.gameObject;
            status.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            status.rectTransform.anchorMin = status.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            status.rectTransform.sizeDelta = new Vector2(gap - 8f, height * 0.85f);
            status.rectTransform.localPosition = new Vector3(center.x, center.y + height, 0f);
            status.enableAutoSizing = true;
            status.fontSizeMin = nativeText.fontSize * 0.48f;
            status.fontSizeMax = nativeText.fontSize * 0.65f;
            status.text = "R.O.P.E · Atualize sem sair desta tela.";

            buttonObject.SetActive(true);
            // Starts disabled; Update enables it once the page is ready.
            SetButton(false, "AGUARDE...");
        }

        /// <summary>
        /// Copies the font, material, style and colour of a native label. The text is centered,
        /// ignores raycasts and is cut with an ellipsis rather than wrapped.
        /// </summary>
        private static TextMeshProUGUI CreateText(string name, Transform parent, TextMeshProUGUI source, float size)
        {
            GameObject owner = new GameObject(name, typeof(RectTransform));
            owner.transform.SetParent(parent, false);
            TextMeshProUGUI text = owner.AddComponent<TextMeshProUGUI>();
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.fontStyle = source.fontStyle;
            text.fontSize = size;
            text.color = source.color;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// True only while the page exists and is active, its MenuPage is neither closing nor
        /// closed, and the menu manager still reports ServerList. Refresh and Update use it to stop
        /// work once the player leaves.
        /// </summary>
        private bool SamePage()
        {
            if (!page || !nativePage || !page.isActiveAndEnabled || !MenuManager.instance)
            {
                return false;
            }

            MenuPage.PageState state = RuntimeSupport.Get<MenuPage.PageState>(nativePage, "currentPageState");
            if (state == MenuPage.PageState.Closing || state == MenuPage.PageState.Closed)
            {
                return false;
            }

            return RuntimeSupport.Get<MenuPageIndex>(MenuManager.instance, "currentMenuPageIndex") == MenuPageIndex.ServerList;
        }

        private void Update()
        {
            if (!page || !buttonObject)
            {
                return;
            }

            // Leaving the page during a refresh cancels it without restoring rows, since the page
            // is no longer shown.
            if (busy && !SamePage())
            {
                Cancel(false);
                return;
            }

            // Before the first refresh, the button waits until the page's received flag has stayed
            // true for 1 s, or until 25 s have passed since creation. On timeout the status line
            // asks the player to refresh.
            if (!ready && !busy)
            {
                if (RuntimeSupport.Get<bool>(page, "receivedList"))
                {
                    if (receivedAt < 0f)
                    {
                        receivedAt = Time.unscaledTime;
                    }

                    if (Time.unscaledTime - receivedAt >= 1f)
                    {
                        ready = true;
                    }
                }
                else if (Time.unscaledTime - createdAt >= 25f)
                {
                    ready = true;
                    if (status)
                    {
                        status.text = "R.O.P.E · A consulta demorou. Tente atualizar.";
                        status.color = HudTheme.Accent;
                    }
                }
            }

            if (!busy)
            {
                // While idle, the button is usable only when ready, the page is not searching, and
                // the cooldown has passed. It is re-evaluated every frame.
                SetButton(ready && !RuntimeSupport.Get<bool>(page, "searchInProgress") && Time.unscaledTime >= nextAttempt, ready ? "ATUALIZAR" : "AGUARDE...");
            }
        }

        /// <summary>
        /// Applies one enabled or disabled state to every layer: colour, icon alpha, native
        /// colours, Button, the selectable and the native disabled field. Each is guarded because
        /// this also runs on partly built UI.
        /// </summary>
        private void SetButton(bool interactable, string text)
        {
            if (label)
            {
                label.text = text;
            }

            if (buttonSurface)
            {
                buttonSurface.color = interactable ? HudTheme.Accent : HudTheme.Card;
            }

            if (buttonMascot)
            {
                buttonMascot.color = new Color(1f, 1f, 1f, interactable ? 1f : 0.65f);
            }

            if (nativeButton)
            {
                nativeButton.colorNormal = nativeButton.colorHover = nativeButton.colorClick = interactable ? HudTheme.Ink : HudTheme.Muted;
            }

            if (button)
            {
                button.interactable = interactable;
            }

            if (selectable)
            {
                selectable.interactable = interactable;
            }

            if (nativeButton)
            {
                RuntimeSupport.Set(nativeButton, "disabled", !interactable);
            }
        }

        private void RequestRefresh()
        {
            // Repeats the Update conditions, because the click can arrive through the selectable
            // or native button as well as the Button.
            if (busy || !ready || !SamePage() || Time.unscaledTime < nextAttempt || RuntimeSupport.Get<bool>(page, "searchInProgress"))
            {
                return;
            }

            cancelled = false;
            busy = true;
            failure = null;
            SetButton(false, "ATUALIZANDO...");
            if (status)
            {
                status.text = "";
            }

            // Flags are reset before the coroutine starts so a previous cancel or failure does not
            // leak into this run.
            refresh = StartCoroutine(Refresh());
        }

        /// <summary>
        /// Steps the native coroutine once and then hides the list rows again, so rows the native
        /// code shows stay hidden. An exception sets failure, is logged and ends the calling loop
        /// by returning false.
        /// </summary>
        private bool Advance()
        {
            try
            {
                bool advanced = iterator.MoveNext();
                HideRows();
                return advanced;
            }
            catch (Exception e)
            {
                failure = "Falha ao atualizar. Tente novamente.";
                if (log != null)
                {
                    log.LogError("Atualização da lista de servidores: " + e);
                }

                return false;
            }
        }

        /// <summary>
        /// Disposes any previous iterator, then invokes the private method with no arguments to get
        /// its coroutine. A null result returns false without setting failure, so Refresh later
        /// shows the generic message.
        /// </summary>
        private bool BeginIterator(MethodInfo method)
        {
            DisposeIterator();
            try
            {
                iterator = (IEnumerator)method.Invoke(page, null);
                return iterator != null;
            }
            catch (Exception e)
            {
                failure = "Falha ao atualizar. Tente novamente.";
                if (log != null)
                {
                    log.LogError("Consulta nativa de servidores: " + e);
                }

                return false;
            }
        }

        private static bool Disconnected()
        {
            // PeerCreated also counts as disconnected, covering a client that has no live
            // connection.
            Photon.Realtime.ClientState state = Photon.Pun.PhotonNetwork.NetworkingClient.State;
            return state == Photon.Realtime.ClientState.Disconnected ||
                state == Photon.Realtime.ClientState.PeerCreated;
        }

        private IEnumerator Refresh()
        {
            // The page, page-count and search state are captured before anything changes. They are
            // written back for the search step or restored on failure.
            int oldPage = RuntimeSupport.Get<int>(page, "pageCurrent");
            int oldPageMax = RuntimeSupport.Get<int>(page, "pageMax");
            int oldPagePrevious = RuntimeSupport.Get<int>(page, "pagePrevious");
            string search = RuntimeSupport.Get<string>(page, "searchString");
            bool searchActive = RuntimeSupport.Get<bool>(page, "searchActive");
            bool received = false;
            bool completed = false;

            try
            {
                // Stops the page's own coroutines so none of them keeps running alongside the
                // copies stepped here.
                page.StopAllCoroutines();
                RuntimeSupport.Set(page, "searchInProgress", true);
                HideRows();
                page.loadingGraphics.Reset();
                Photon.Pun.PhotonNetwork.Disconnect();

                // One 25 s deadline covers both the disconnect wait and the fetch loop below.
                float deadline = Time.unscaledTime + 25f;
                while (!Disconnected() && !cancelled && SamePage() && Time.unscaledTime < deadline)
                {
                    yield return null;
                }

                // A cancel or a page change ends quietly; the finally block then skips all UI
                // updates.
                if (cancelled || !SamePage())
                {
                    yield break;
                }

                if (!Disconnected())
                {
                    failure = "Conexão demorou demais. Tente novamente.";
                    yield break;
                }

                // Cleared so the loop waits for a fresh list rather than the previous one.
                RuntimeSupport.Set(page, "receivedList", false);
                if (!BeginIterator(ServerBrowserRefresh.Fetch))
                {
                    yield break;
                }

                // The fetch is stepped only until the received flag turns true. The rest of the
                // native coroutine is not run and is disposed below. Each yielded value goes back
                // to Unity, so the native waits keep their timing.
                while (!RuntimeSupport.Get<bool>(page, "receivedList") && !cancelled && SamePage() && Time.unscaledTime < deadline && Advance())
                {
                    yield return iterator.Current;
                }

                if (cancelled || !SamePage())
                {
                    yield break;
                }

                // A fetch that stopped on the deadline or on an error leaves this false. A timeout
                // message is used only if Advance did not already set one.
                received = RuntimeSupport.Get<bool>(page, "receivedList");
                DisposeIterator();
                if (!received)
                {
                    if (failure == null)
                    {
                        failure = "Conexão demorou demais. Tente novamente.";
                    }

                    yield break;
                }

                // The captured search string and flag are written back, so the search step filters
                // the new list the same way as before.
                RuntimeSupport.Set(page, "searchString", search);
                RuntimeSupport.Set(page, "searchActive", searchActive);
                if (!BeginIterator(ServerBrowserRefresh.Search))
                {
                    yield break;
                }

                while (!cancelled && SamePage() && Advance())
                {
                    yield return iterator.Current;
                }

                DisposeIterator();
                if (cancelled || !SamePage() || failure != null)
                {
                    yield break;
                }

                // Set again before the page render, because the search step runs in between.
                RuntimeSupport.Set(page, "searchInProgress", true);
                // Clamps the old page index to the new page count. For example, old page 3 with
                // pageMax 1 renders page 1. A result of 0 skips the render step.
                int restoredPage = Math.Max(0, Math.Min(oldPage, RuntimeSupport.Get<int>(page, "pageMax")));
                if (restoredPage > 0)
                {
                    RuntimeSupport.Set(page, "pageCurrent", restoredPage);
                    if (!BeginIterator(ServerBrowserRefresh.RenderPage))
                    {
                        yield break;
                    }

                    while (!cancelled && SamePage() && Advance())
                    {
                        yield return iterator.Current;
                    }

                    DisposeIterator();
                    if (cancelled || !SamePage() || failure != null)
                    {
                        yield break;
                    }
                }

                completed = true;
            }
            finally
            {
                // Always runs, including after yield break.
                DisposeIterator();
                // Page state and UI are touched only when the player is still on the page and the
                // run was not cancelled.
                if (!cancelled && SamePage())
                {
                    // Page indices are restored only when no new list arrived. In that case the
                    // connection is dropped again; once a list was received, the indices it
                    // produced are kept.
                    if (!completed && !received)
                    {
                        Photon.Pun.PhotonNetwork.Disconnect();
                        RuntimeSupport.Set(page, "pageCurrent", oldPage);
                        RuntimeSupport.Set(page, "pageMax", oldPageMax);
                        RuntimeSupport.Set(page, "pagePrevious", oldPagePrevious);
                    }

                    RuntimeSupport.Set(page, "searchInProgress", false);
                    page.loadingGraphics.SetDone();
                    RestoreRows();
                    if (status)
                    {
                        status.text = completed ? "R.O.P.E · Lista atualizada." : "R.O.P.E · " + (failure ?? "Não foi possível atualizar. Tente novamente.");
                        status.color = completed ? HudTheme.Success : HudTheme.Accent;
                    }

                    // A 1 s cooldown. The button is shown disabled with its normal label, and
                    // Update enables it when the cooldown ends.
                    nextAttempt = Time.unscaledTime + 1f;
                    SetButton(false, "ATUALIZAR");
                }

                busy = false;
                refresh = null;
            }
        }

        private void DisposeIterator()
        {
            // The field is cleared before Dispose, so even if Dispose throws, the old iterator is
            // not stepped again. Disposing a C# iterator runs its pending finally blocks.
            IDisposable disposable = iterator as IDisposable;
            iterator = null;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Each row goes back to the active state recorded when it was first hidden. Rows destroyed
        /// meanwhile are skipped, and the map is emptied for the next refresh.
        /// </summary>
        private void RestoreRows()
        {
            foreach (KeyValuePair<GameObject, bool> row in hiddenRows)
            {
                if (row.Key)
                {
                    row.Key.SetActive(row.Value);
                }
            }

            hiddenRows.Clear();
        }

        /// <summary>
        /// Only the first sighting of a row is recorded. Calling this after every step therefore
        /// keeps the original state while also catching rows the native code adds.
        /// </summary>
        private void HideRows()
        {
            if (!page || !page.serverElementParent)
            {
                return;
            }

            foreach (Transform child in page.serverElementParent)
            {
                if (!hiddenRows.ContainsKey(child.gameObject))
                {
                    hiddenRows.Add(child.gameObject, child.gameObject.activeSelf);
                }

                child.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Marks the run as cancelled, stops the coroutine and clears busy and the iterator. Only
        /// with restore, and while still on the page, does it also clear the searching flag, finish
        /// the loading graphic and show the rows again.
        /// </summary>
        private void Cancel(bool restore)
        {
            cancelled = true;
            if (refresh != null)
            {
                StopCoroutine(refresh);
            }

            refresh = null;
            DisposeIterator();
            busy = false;

            if (restore && page && SamePage())
            {
                RuntimeSupport.Set(page, "searchInProgress", false);
                page.loadingGraphics.SetDone();
                RestoreRows();
            }
        }

        /// <summary>
        /// Besides cancelling and restoring, it takes the selection element out of the page's
        /// selectableElements list before the objects are destroyed, so the list keeps no destroyed
        /// entry.
        /// </summary>
        internal void Remove()
        {
            Cancel(true);
            if (nativePage && selectable)
            {
                List<MenuSelectableElement> selectables = RuntimeSupport.Get<List<MenuSelectableElement>>(nativePage, "selectableElements");
                if (selectables != null)
                {
                    selectables.Remove(selectable);
                }
            }

            if (buttonObject)
            {
                Destroy(buttonObject);
            }

            if (statusObject)
            {
                Destroy(statusObject);
            }
        }

        /// <summary>
        /// Disabling or destroying the component stops a refresh without touching the page, which
        /// may already be going away.
        /// </summary>
        private void OnDisable()
        {
            Cancel(false);
        }

        private void OnDestroy()
        {
            Cancel(false);
        }
    }
}

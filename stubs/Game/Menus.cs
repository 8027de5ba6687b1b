// Stand-in for the game's uGUI menus: MenuManager (page stack, selection, text pop-up), MenuPage, MenuPageIndex,
// MenuPageMain, MenuPageServerList (Photon room list with search and paging), MenuPageLobby + MenuPlayerListed (lobby roster),
// MenuPagePopUpTextInput, MenuButton, MenuSelectableElement, MenuSelectionBox, MenuLoadingGraphics, GameplayManager,
// and the host helper GameStandIn.MenuHost (click menu buttons by label, type into the pop-up, read the pages' text).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum MenuPageIndex
{
	Main = 0, Lobby = 1, Settings = 2, Escape = 3, ServerList = 4, PopUp = 5, TextInput = 6, Saves = 7, Credits = 8,
	Loading = 9, Colors = 10, ServerListCreateNew = 11, Audio = 12, Graphics = 13, Controls = 14, Gameplay = 15,
	Keybinds = 16, LobbySettings = 17, PlayerInfo = 18, Expressions = 19, Cosmetics = 20, Tutorial = 21, Quit = 22
}

/// <summary>Game settings the menus change (only what the game stand-in needs).</summary>
public class GameplayManager : MonoBehaviour
{
	public static GameplayManager instance;
	/// <summary>Show accessories on players.</summary>
	public bool cosmetics = true;

	private void Awake()
	{
		if (instance && instance != this) { Destroy(gameObject); return; }
		instance = this;
	}

	private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Opens and closes menu pages (a stack; the top one is current) on a canvas of the active scene.</summary>
public class MenuManager : MonoBehaviour
{
	public static MenuManager instance;

	public MenuPage currentMenuPage;
	public MenuPageIndex currentMenuPageIndex;
	public RectTransform currentMenuIDTransform;
	public MenuSelectionBox activeSelectionBox;
	public List<MenuPage> openPages = new List<MenuPage>();
	public Canvas menuCanvas;

	private void Awake()
	{
		if (instance && instance != this) { Destroy(gameObject); return; }
		instance = this;
	}

	private void OnDestroy() { if (instance == this) instance = null; }

	/// <summary>The canvas the pages live on; one per scene, so pages go away with their scene.</summary>
	public Canvas MenuCanvas
	{
		get
		{
			if (!menuCanvas)
			{
				GameObject holder = new GameObject("Menu Canvas", typeof(RectTransform));
				menuCanvas = holder.AddComponent<Canvas>();
				menuCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
				RectTransform rect = holder.GetComponent<RectTransform>();
				rect.sizeDelta = new Vector2(1920f, 1080f);
				rect.position = new Vector3(960f, 540f, 0f);
			}
			return menuCanvas;
		}
	}

	/// <summary>Opens a page; unless it is added on top, every other page is closed first.</summary>
	public MenuPage PageOpen(MenuPageIndex index, bool addedPageOnTop = false)
	{
		if (!addedPageOnTop) PageCloseAll();
		MenuPage page = MenuPages.Build(index, MenuCanvas.transform);
		openPages.Add(page);
		SetCurrent(page);
		return page;
	}

	public void PageClose(MenuPage page)
	{
		if (!page) return;
		page.currentPageState = MenuPage.PageState.Closed;
		openPages.Remove(page);
		Destroy(page.gameObject);
		SetCurrent(openPages.Count > 0 ? openPages[openPages.Count - 1] : null);
	}

	public void PageCloseAll()
	{
		foreach (MenuPage page in openPages.ToArray()) if (page) { page.currentPageState = MenuPage.PageState.Closed; Destroy(page.gameObject); }
		openPages.Clear();
		SetCurrent(null);
	}

	/// <summary>True while a page with this index is open.</summary>
	public bool PageCheck(MenuPageIndex index)
	{
		foreach (MenuPage page in openPages)
			if (page && page.menuPageIndex == index && page.currentPageState != MenuPage.PageState.Closing && page.currentPageState != MenuPage.PageState.Closed) return true;
		return false;
	}

	private void SetCurrent(MenuPage page)
	{
		currentMenuPage = page;
		if (page) currentMenuPageIndex = page.menuPageIndex;
		activeSelectionBox = page ? page.selectionBox : null;
		currentMenuIDTransform = null;
	}

	/// <summary>Opens a text pop-up on top of the current page; the confirm button hands the text to onConfirm.</summary>
	public void PagePopUpTextInput(string headerText, Sprite headerIcon, Color headerColor, string bodyText, string placeholderText,
		string inputText, string confirmButtonText, string cancelButtonText, bool multiline, int maxCharacters, bool allowEmpty,
		Action<string> onConfirm, Action onCancel)
	{
		MenuPage page = PageOpen(MenuPageIndex.TextInput, true);
		MenuPagePopUpTextInput popUp = page.GetComponent<MenuPagePopUpTextInput>();
		popUp.Setup(headerText, headerColor, bodyText, placeholderText, inputText, confirmButtonText, cancelButtonText, maxCharacters, allowEmpty, onConfirm, onCancel);
	}

	/// <summary>Moves the menu cursor (and the page's selection box) to an element.</summary>
	public void Select(RectTransform target)
	{
		currentMenuIDTransform = target;
		MenuPage page = target ? target.GetComponentInParent<MenuPage>() : null;
		if (page && page.selectionBox) activeSelectionBox = page.selectionBox;
	}

	private void Update()
	{
		openPages.RemoveAll(page => !page);
		if (openPages.Count == 0) OpenLevelPage();
		if (currentMenuPage == null || !currentMenuPage) { if (openPages.Count > 0) SetCurrent(openPages[openPages.Count - 1]); else currentMenuPage = null; }
		if (!currentMenuPage || Keyboard.current == null) return;
		Keyboard keyboard = Keyboard.current;
		if (keyboard[Key.UpArrow].wasPressedThisFrame) Navigate(0);
		else if (keyboard[Key.DownArrow].wasPressedThisFrame) Navigate(1);
		else if (keyboard[Key.LeftArrow].wasPressedThisFrame) Navigate(2);
		else if (keyboard[Key.RightArrow].wasPressedThisFrame) Navigate(3);
		else if (keyboard[Key.Enter].wasPressedThisFrame && currentMenuIDTransform)
		{
			MenuButton button = currentMenuIDTransform.GetComponentInParent<MenuButton>();
			if (button) button.OnClick();
		}
	}

	/// <summary>A ready menu level shows its page: the main page in the main menu, the roster in the lobby menu.</summary>
	private void OpenLevelPage()
	{
		if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !RunManager.instance || RunManager.instance.restarting) return;
		if (SemiFunc.IsMainMenu()) PageOpen(MenuPageIndex.Main);
		else if (SemiFunc.RunIsLobbyMenu()) PageOpen(MenuPageIndex.Lobby);
	}

	/// <summary>Keyboard navigation: an element's explicit links first, otherwise the page's list order.</summary>
	private void Navigate(int direction)
	{
		List<MenuSelectableElement> elements = currentMenuPage.selectableElements;
		elements.RemoveAll(element => !element);
		MenuSelectableElement current = currentMenuIDTransform ? currentMenuIDTransform.GetComponentInChildren<MenuSelectableElement>() : null;
		Selectable next = null;
		if (current)
		{
			Navigation links = current.navigation;
			next = direction == 0 ? links.selectOnUp : direction == 1 ? links.selectOnDown : direction == 2 ? links.selectOnLeft : links.selectOnRight;
			if (!next)
			{
				int index = elements.IndexOf(current);
				int step = direction == 0 || direction == 2 ? -1 : 1;
				for (int i = index + step; i >= 0 && i < elements.Count; i += step)
					if (elements[i].isActiveAndEnabled && elements[i].interactable) { next = elements[i]; break; }
			}
		}
		else foreach (MenuSelectableElement element in elements) if (element.isActiveAndEnabled && element.interactable) { next = element; break; }
		if (next) Select(next.transform as RectTransform);
	}
}

/// <summary>One menu page: its index, state and the selectable elements it contains.</summary>
public class MenuPage : MonoBehaviour
{
	public enum PageState { Opening, Active, Closing, Closed, Inactive }

	public MenuPageIndex menuPageIndex;
	public PageState currentPageState = PageState.Opening;
	public List<MenuSelectableElement> selectableElements = new List<MenuSelectableElement>();
	public MenuSelectionBox selectionBox;
	public string menuHeaderName = "";
	private float nextScan;

	private void Update()
	{
		if (currentPageState == PageState.Opening) currentPageState = PageState.Active;
		if (Time.unscaledTime < nextScan) return;
		nextScan = Time.unscaledTime + 0.25f;
		selectableElements.RemoveAll(element => !element);
		foreach (MenuSelectableElement element in GetComponentsInChildren<MenuSelectableElement>(true))
			if (!selectableElements.Contains(element)) selectableElements.Add(element);
	}

	/// <summary>The page's own "back" button.</summary>
	public void ClosePage()
	{
		if (MenuManager.instance) MenuManager.instance.PageClose(this);
		else Destroy(gameObject);
	}
}

/// <summary>A menu control the keyboard cursor can land on.</summary>
public class MenuSelectableElement : Selectable
{
}

/// <summary>The highlight drawn around the selected element of one page.</summary>
public class MenuSelectionBox : MonoBehaviour
{
	public MenuPage menuPage;

	private void LateUpdate()
	{
		MenuManager manager = MenuManager.instance;
		RectTransform target = manager && manager.activeSelectionBox == this ? manager.currentMenuIDTransform : null;
		RectTransform own = transform as RectTransform;
		if (!target || !own) return;
		own.position = target.position;
		own.sizeDelta = target.rect.size + new Vector2(8f, 8f);
	}
}

/// <summary>A menu button: label, colours and the disabled flag over a uGUI Button.</summary>
public class MenuButton : MonoBehaviour
{
	public RectTransform rectTransformSelection;
	public bool resizeButton = true;
	public bool holdLogic;
	public bool hasHold;
	public string buttonTextString = "";
	public bool customColors;
	public Color colorNormal = Color.white;
	public Color colorHover = new Color(1f, 0.8f, 0.3f);
	public Color colorClick = new Color(1f, 0.6f, 0.1f);
	public bool autoRightToLeftAdjustment = true;
	public bool disabled;
	public Button button;
	public TextMeshProUGUI buttonText;

	private void Awake()
	{
		if (!button) button = GetComponent<Button>();
		if (!buttonText) buttonText = GetComponentInChildren<TextMeshProUGUI>(true);
		if (!rectTransformSelection) rectTransformSelection = transform as RectTransform;
	}

	private void Start()
	{
		if (buttonText && string.IsNullOrEmpty(buttonText.text) && !string.IsNullOrEmpty(buttonTextString)) buttonText.text = buttonTextString;
	}

	private void Update()
	{
		if (buttonText && !customColors) buttonText.color = disabled ? new Color(0.5f, 0.5f, 0.5f) : colorNormal;
	}

	public string Label => buttonText && !string.IsNullOrEmpty(buttonText.text) ? buttonText.text : buttonTextString;

	/// <summary>Presses the button (ignored while disabled, not interactable or hidden).</summary>
	public bool OnClick()
	{
		if (disabled || !isActiveAndEnabled || (button && !button.interactable)) return false;
		if (MenuManager.instance) MenuManager.instance.Select(rectTransformSelection);
		if (button) button.onClick.Invoke();
		return true;
	}
}

/// <summary>The main menu page; its public-game button opens the server list.</summary>
public class MenuPageMain : MonoBehaviour
{
	/// <summary>The main menu plays offline: back from a room or the server list, the connection ends.</summary>
	private void Start() { if (PhotonNetwork.IsConnected && !PhotonNetwork.InRoom) PhotonNetwork.Disconnect(); }

	public void ButtonPublicGame() { if (MenuManager.instance) MenuManager.instance.PageOpen(MenuPageIndex.ServerList); }
}

/// <summary>The spinner of a page that waits for data.</summary>
public class MenuLoadingGraphics : MonoBehaviour
{
	public bool done;
	public void Reset() { done = false; }
	public void SetDone() { done = true; }
}

/// <summary>
/// The server list: connects to Photon, joins the lobby, receives the room list (OnRoomListUpdate), then shows it
/// in pages of serversPerPage rows under serverElementParent, optionally filtered by a search text.
/// </summary>
public class MenuPageServerList : MonoBehaviourPunCallbacks
{
	public class ServerListRoom
	{
		public string name;
		public string displayName;
		public int playerCount;
		public int maxPlayers;
	}

	public bool receivedList;
	public string searchString = "";
	public bool searchActive;
	public bool searchInProgress;
	public int pageCurrent;
	public int pagePrevious;
	public int pageMax;
	public int serversPerPage = 8;
	public MenuLoadingGraphics loadingGraphics;
	public Transform serverElementParent;
	public TextMeshProUGUI pageText;
	public List<ServerListRoom> roomList = new List<ServerListRoom>();
	public List<ServerListRoom> roomListSearched = new List<ServerListRoom>();

	private readonly Dictionary<string, RoomInfo> roomCache = new Dictionary<string, RoomInfo>();
	private bool roomListUpdated;

	private void Start() { StartCoroutine(GetServerList()); }

	public override void OnRoomListUpdate(List<RoomInfo> roomList)
	{
		foreach (RoomInfo room in roomList)
		{
			if (room == null) continue;
			if (room.RemovedFromList) roomCache.Remove(room.Name);
			else roomCache[room.Name] = room;
		}
		roomListUpdated = true;
	}

	/// <summary>Connects, joins the lobby and waits for the room list; receivedList turns true when it is shown.</summary>
	public IEnumerator GetServerList()
	{
		receivedList = false;
		roomListUpdated = false;
		roomCache.Clear();
		if (loadingGraphics) loadingGraphics.Reset();
		if (!PhotonNetwork.IsConnected) PhotonNetwork.ConnectUsingSettings();
		float deadline = Time.unscaledTime + 20f;
		while (!PhotonNetwork.IsConnectedAndReady && Time.unscaledTime < deadline) yield return null;
		if (!PhotonNetwork.IsConnectedAndReady) yield break;
		if (!PhotonNetwork.InLobby) PhotonNetwork.JoinLobby();
		while (!roomListUpdated && Time.unscaledTime < deadline) yield return null;
		if (!roomListUpdated) yield break;
		roomList.Clear();
		foreach (RoomInfo room in roomCache.Values)
		{
			if (!room.IsOpen || !room.IsVisible) continue;
			string shown = room.CustomProperties != null && room.CustomProperties["server_name"] is string named && named.Length > 0 ? named : room.Name;
			roomList.Add(new ServerListRoom { name = room.Name, displayName = shown, playerCount = room.PlayerCount, maxPlayers = room.MaxPlayers });
		}
		roomList.Sort((a, b) => b.playerCount != a.playerCount ? b.playerCount.CompareTo(a.playerCount) : string.CompareOrdinal(a.displayName, b.displayName));
		Filter();
		pageCurrent = 0;
		RenderPage();
		yield return null;
		receivedList = true;
		if (loadingGraphics) loadingGraphics.SetDone();
	}

	/// <summary>Applies the search text to the received list and shows its first page.</summary>
	public IEnumerator SearchLogic()
	{
		searchInProgress = true;
		Filter();
		pageCurrent = 0;
		RenderPage();
		yield return null;
		searchInProgress = false;
	}

	/// <summary>Shows the page pageCurrent.</summary>
	public IEnumerator UpdatePage()
	{
		pageCurrent = Mathf.Clamp(pageCurrent, 0, pageMax);
		RenderPage();
		yield return null;
	}

	private void Filter()
	{
		roomListSearched.Clear();
		foreach (ServerListRoom room in roomList)
			if (!searchActive || string.IsNullOrEmpty(searchString) || room.displayName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
				roomListSearched.Add(room);
		pageMax = roomListSearched.Count == 0 ? 0 : (roomListSearched.Count - 1) / serversPerPage;
	}

	private void RenderPage()
	{
		if (serverElementParent)
			foreach (Transform row in serverElementParent) Destroy(row.gameObject);
		int first = pageCurrent * serversPerPage;
		for (int i = first; i < roomListSearched.Count && i < first + serversPerPage && serverElementParent; i++)
		{
			ServerListRoom room = roomListSearched[i];
			Button button = MenuPages.MakeButton(serverElementParent, room.displayName + "  " + room.playerCount + "/" + room.maxPlayers,
				new Vector2(0f, 210f - (i - first) * 60f), new Vector2(760f, 52f), null, null);
			button.gameObject.name = "Server " + room.name;
			string roomName = room.name;
			button.onClick.AddListener(() => JoinServer(roomName));
		}
		pagePrevious = pageCurrent;
		if (pageText) pageText.text = (pageCurrent + 1) + " / " + (pageMax + 1);
	}

	public void JoinServer(string roomName)
	{
		if (searchInProgress || string.IsNullOrEmpty(roomName)) return;
		PhotonNetwork.JoinRoom(roomName);
	}

	public void ButtonSearch()
	{
		if (searchInProgress) return;
		MenuManager.instance.PagePopUpTextInput("Search", null, Color.white, "Server name", null, searchString, "Search", null, false, 30, true,
			text => { searchString = text ?? ""; searchActive = searchString.Length > 0; StartCoroutine(SearchLogic()); }, null);
	}

	/// <summary>Asks for a server name and starts a public lobby with it.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ButtonCreateNew()
	{
		if (searchInProgress) return;
		MenuManager.instance.PagePopUpTextInput("Create new server", null, Color.white, "Server name", null, "", "Create", null, false, 30, false, CreateServer, null);
	}

	private static void CreateServer(string serverName)
	{
		if (DataDirector.instance) MenuPages.SetField(DataDirector.instance, "networkServerName", serverName);
		if (GameManager.instance) { GameManager.instance.SetConnectRandom(true); GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Public); }
		if (RunManager.instance)
		{
			RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
			MenuPages.SetField(RunManager.instance, "lobbyJoin", true);
		}
	}

	public void ButtonPageNext()
	{
		if (searchInProgress || pageCurrent >= pageMax) return;
		pageCurrent++;
		StartCoroutine(UpdatePage());
	}

	public void ButtonPagePrevious()
	{
		if (searchInProgress || pageCurrent <= 0) return;
		pageCurrent--;
		StartCoroutine(UpdatePage());
	}

	public void ExitPage()
	{
		StopAllCoroutines();
		if (PhotonNetwork.InLobby) PhotonNetwork.LeaveLobby();
		MenuPage page = GetComponent<MenuPage>();
		if (MenuManager.instance) { MenuManager.instance.PageClose(page); if (!MenuManager.instance.currentMenuPage) MenuManager.instance.PageOpen(MenuPageIndex.Main); }
	}
}

/// <summary>The lobby roster: one MenuPlayerListed row per player in the room, under playerListTransform.</summary>
public class MenuPageLobby : MonoBehaviour
{
	public static MenuPageLobby instance;
	public RectTransform playerListTransform;
	public List<GameObject> listObjects = new List<GameObject>();

	private void Awake() { instance = this; }

	private void OnDestroy() { if (instance == this) instance = null; }

	private void Update()
	{
		var wanted = new List<Photon.Realtime.Player>();
		if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
		{
			wanted.AddRange(PhotonNetwork.CurrentRoom.Players.Values);
			wanted.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
		}
		else wanted.Add(PhotonNetwork.LocalPlayer);
		bool changed = false;
		for (int i = listObjects.Count - 1; i >= 0; i--)
		{
			MenuPlayerListed row = listObjects[i] ? listObjects[i].GetComponent<MenuPlayerListed>() : null;
			if (row && wanted.Contains(row.photonPlayer)) continue;
			if (listObjects[i]) Destroy(listObjects[i]);
			listObjects.RemoveAt(i);
			changed = true;
		}
		foreach (Photon.Realtime.Player player in wanted)
		{
			if (listObjects.Exists(entry => entry && entry.GetComponent<MenuPlayerListed>().photonPlayer == player)) continue;
			listObjects.Add(MenuPages.MakePlayerRow(this, player));
			changed = true;
		}
		for (int i = 0; i < listObjects.Count; i++) if (listObjects[i]) listObjects[i].GetComponent<MenuPlayerListed>().listSpot = i;
		if (changed) KickNavigationUpdate();
	}

	/// <summary>Links the rows' controls for the keyboard cursor (up/down between rows).</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void KickNavigationUpdate()
	{
		var cells = new List<MenuSelectableElement>();
		foreach (GameObject entry in listObjects)
			if (entry) { MenuSelectableElement element = entry.GetComponentInChildren<MenuSelectableElement>(); if (element) cells.Add(element); }
		for (int i = 0; i < cells.Count; i++)
		{
			Navigation links = cells[i].navigation;
			links.selectOnUp = i > 0 ? cells[i - 1] : null;
			links.selectOnDown = i + 1 < cells.Count ? cells[i + 1] : null;
			cells[i].navigation = links;
		}
	}

	public void ExitPage()
	{
		if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
		if (MenuManager.instance) MenuManager.instance.PageClose(GetComponent<MenuPage>());
	}
}

/// <summary>One row of the lobby roster; it lays itself out under its parent by list position.</summary>
public class MenuPlayerListed : MonoBehaviour
{
	public Photon.Realtime.Player photonPlayer;
	public string playerName = "";
	public int listSpot;
	public TextMeshProUGUI playerNameText;
	private RectTransform parentTransform;

	private void Start() { parentTransform = transform.parent as RectTransform; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		if (!parentTransform) return;
		if (photonPlayer != null && !string.IsNullOrEmpty(photonPlayer.NickName)) playerName = photonPlayer.NickName;
		if (playerNameText) playerNameText.text = playerName;
		RectTransform rect = transform as RectTransform;
		if (rect) rect.anchoredPosition = new Vector2(0f, -listSpot * 32f);
	}

	public void ButtonKick()
	{
		if (photonPlayer != null && PhotonNetwork.IsMasterClient && !photonPlayer.IsLocal && NetworkManager.instance) NetworkManager.instance.KickPlayer(photonPlayer);
	}
}

/// <summary>The text pop-up: a header, a prompt, one text field and confirm/cancel buttons.</summary>
public class MenuPagePopUpTextInput : MonoBehaviour
{
	public TextMeshProUGUI headerText;
	public TextMeshProUGUI bodyText;
	public TextMeshProUGUI inputTextDisplay;
	public TextMeshProUGUI confirmText;
	public TextMeshProUGUI cancelText;
	public string inputText = "";
	public string placeholderText = "";
	public int maxCharacters = 30;
	public bool allowEmpty;
	public Action<string> onConfirm;
	public Action onCancel;

	internal void Setup(string header, Color headerColor, string body, string placeholder, string input, string confirm, string cancel,
		int maximum, bool empty, Action<string> confirmed, Action cancelled)
	{
		if (headerText) { headerText.text = header ?? ""; headerText.color = headerColor; }
		if (bodyText) bodyText.text = body ?? "";
		if (confirmText) confirmText.text = string.IsNullOrEmpty(confirm) ? "OK" : confirm;
		if (cancelText) cancelText.text = string.IsNullOrEmpty(cancel) ? "CANCEL" : cancel;
		placeholderText = placeholder ?? "";
		maxCharacters = maximum > 0 ? maximum : 30;
		allowEmpty = empty;
		onConfirm = confirmed;
		onCancel = cancelled;
		SetText(input);
	}

	public void SetText(string text)
	{
		inputText = text ?? "";
		if (inputText.Length > maxCharacters) inputText = inputText.Substring(0, maxCharacters);
		if (inputTextDisplay) inputTextDisplay.text = inputText.Length > 0 ? inputText : placeholderText;
	}

	private void Update() { if (InputManager.instance) InputManager.instance.textInputsActive = true; }

	public void ButtonConfirm()
	{
		if (!allowEmpty && string.IsNullOrWhiteSpace(inputText)) return;
		Action<string> confirmed = onConfirm;
		string text = inputText;
		Close();
		if (confirmed != null) confirmed(text);
	}

	public void ButtonCancel()
	{
		Action cancelled = onCancel;
		Close();
		if (cancelled != null) cancelled();
	}

	private void Close() { GetComponent<MenuPage>().ClosePage(); }
}

/// <summary>Builds the pages' object trees (the stand-in's "prefabs").</summary>
internal static class MenuPages
{
	internal static MenuPage Build(MenuPageIndex index, Transform canvas)
	{
		RectTransform root = Rect("Menu Page " + index, canvas, Vector2.zero, new Vector2(1920f, 1080f));
		MenuPage page = root.gameObject.AddComponent<MenuPage>();
		page.menuPageIndex = index;
		page.menuHeaderName = index.ToString();
		RectTransform box = Rect("Selection Box", root, Vector2.zero, new Vector2(10f, 10f));
		box.gameObject.AddComponent<RawImage>().raycastTarget = false;
		page.selectionBox = box.gameObject.AddComponent<MenuSelectionBox>();
		page.selectionBox.menuPage = page;
		switch (index)
		{
			case MenuPageIndex.ServerList: BuildServerList(root); break;
			case MenuPageIndex.Lobby: BuildLobby(root); break;
			case MenuPageIndex.TextInput: BuildTextInput(root); break;
			case MenuPageIndex.Main: BuildMain(root); break;
			default:
				Text(root, index.ToString().ToUpperInvariant(), new Vector2(0f, 440f), new Vector2(900f, 80f), 48f);
				MakeButton(root, "BACK", new Vector2(-760f, -460f), new Vector2(200f, 56f), page, nameof(MenuPage.ClosePage));
				break;
		}
		return page;
	}

	private static void BuildMain(RectTransform root)
	{
		MenuPageMain main = root.gameObject.AddComponent<MenuPageMain>();
		Text(root, "MAIN MENU", new Vector2(0f, 300f), new Vector2(800f, 70f), 48f);
		MakeButton(root, "PUBLIC GAME", new Vector2(0f, 60f), new Vector2(320f, 56f), main, nameof(MenuPageMain.ButtonPublicGame));
	}

	private static void BuildServerList(RectTransform root)
	{
		Image background = Rect("Background", root, Vector2.zero, new Vector2(1000f, 900f)).gameObject.AddComponent<Image>();
		background.color = new Color(0f, 0f, 0f, 0.6f);
		MenuPageServerList list = root.gameObject.AddComponent<MenuPageServerList>();
		Text(root, "SERVER LIST", new Vector2(0f, 410f), new Vector2(800f, 70f), 48f);
		MakeButton(root, "SEARCH", new Vector2(0f, 330f), new Vector2(240f, 52f), list, nameof(MenuPageServerList.ButtonSearch));
		list.serverElementParent = Rect("Servers", root, Vector2.zero, new Vector2(800f, 520f));
		MakeButton(root, "<", new Vector2(-140f, -320f), new Vector2(70f, 52f), list, nameof(MenuPageServerList.ButtonPagePrevious));
		MakeButton(root, ">", new Vector2(140f, -320f), new Vector2(70f, 52f), list, nameof(MenuPageServerList.ButtonPageNext));
		list.pageText = Text(root, "1 / 1", new Vector2(0f, -320f), new Vector2(160f, 52f), 28f);
		MakeButton(root, "BACK", new Vector2(-380f, -400f), new Vector2(180f, 52f), list, nameof(MenuPageServerList.ExitPage));
		MakeButton(root, "CREATE NEW", new Vector2(380f, -400f), new Vector2(220f, 52f), list, nameof(MenuPageServerList.ButtonCreateNew));
		list.loadingGraphics = Rect("Loading", root, new Vector2(0f, 260f), new Vector2(64f, 64f)).gameObject.AddComponent<MenuLoadingGraphics>();
	}

	private static void BuildLobby(RectTransform root)
	{
		Image background = Rect("Background", root, new Vector2(-500f, 20f), new Vector2(440f, 620f)).gameObject.AddComponent<Image>();
		background.color = new Color(0f, 0f, 0f, 0.6f);
		MenuPageLobby lobby = root.gameObject.AddComponent<MenuPageLobby>();
		Text(root, "LOBBY", new Vector2(-500f, 290f), new Vector2(400f, 60f), 40f);
		RectTransform list = Rect("Player List", root, new Vector2(-500f, 240f), new Vector2(360f, 440f));
		list.pivot = new Vector2(0.5f, 1f);
		lobby.playerListTransform = list;
		MakeButton(root, "LEAVE", new Vector2(-500f, -330f), new Vector2(200f, 52f), lobby, nameof(MenuPageLobby.ExitPage));
	}

	private static void BuildTextInput(RectTransform root)
	{
		Image background = Rect("Background", root, Vector2.zero, new Vector2(700f, 360f)).gameObject.AddComponent<Image>();
		background.color = new Color(0f, 0f, 0f, 0.85f);
		MenuPagePopUpTextInput popUp = root.gameObject.AddComponent<MenuPagePopUpTextInput>();
		popUp.headerText = Text(root, "", new Vector2(0f, 130f), new Vector2(640f, 60f), 36f);
		popUp.bodyText = Text(root, "", new Vector2(0f, 60f), new Vector2(640f, 40f), 24f);
		popUp.inputTextDisplay = Text(root, "", new Vector2(0f, 0f), new Vector2(600f, 50f), 28f);
		popUp.confirmText = MakeButton(root, "OK", new Vector2(140f, -110f), new Vector2(200f, 52f), popUp, nameof(MenuPagePopUpTextInput.ButtonConfirm)).GetComponentInChildren<TextMeshProUGUI>();
		popUp.cancelText = MakeButton(root, "CANCEL", new Vector2(-140f, -110f), new Vector2(200f, 52f), popUp, nameof(MenuPagePopUpTextInput.ButtonCancel)).GetComponentInChildren<TextMeshProUGUI>();
	}

	internal static GameObject MakePlayerRow(MenuPageLobby lobby, Photon.Realtime.Player player)
	{
		RectTransform row = Rect("Player Listed", lobby.playerListTransform, Vector2.zero, new Vector2(340f, 28f));
		row.anchorMin = row.anchorMax = new Vector2(0.5f, 1f);
		row.pivot = new Vector2(0.5f, 1f);
		row.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.1f);
		MenuPlayerListed listed = row.gameObject.AddComponent<MenuPlayerListed>();
		listed.photonPlayer = player;
		listed.playerName = player != null && !string.IsNullOrEmpty(player.NickName) ? player.NickName : "Player";
		listed.playerNameText = Text(row, listed.playerName, new Vector2(-40f, 0f), new Vector2(240f, 28f), 22f);
		RectTransform pick = Rect("Select", row, new Vector2(-40f, 0f), new Vector2(240f, 28f));
		pick.gameObject.AddComponent<Image>().color = Color.clear;
		pick.gameObject.AddComponent<MenuSelectableElement>();
		if (PhotonNetwork.IsMasterClient && player != null && !player.IsLocal)
		{
			Button kick = MakeButton(row, "KICK", new Vector2(130f, 0f), new Vector2(70f, 26f), listed, nameof(MenuPlayerListed.ButtonKick));
			kick.gameObject.name = "Kick";
		}
		return row.gameObject;
	}

	internal static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
	{
		GameObject holder = new GameObject(name, typeof(RectTransform));
		RectTransform rect = holder.GetComponent<RectTransform>();
		rect.SetParent(parent, false);
		rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
		rect.sizeDelta = size;
		rect.anchoredPosition = position;
		return rect;
	}

	internal static TextMeshProUGUI Text(Transform parent, string text, Vector2 position, Vector2 size, float fontSize)
	{
		RectTransform rect = Rect("Text", parent, position, size);
		TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
		label.text = text;
		label.fontSize = fontSize;
		label.alignment = TextAlignmentOptions.Center;
		label.raycastTarget = false;
		return label;
	}

	/// <summary>A menu button whose click calls target.method (a persistent listener, as a prefab would have it).</summary>
	internal static Button MakeButton(Transform parent, string label, Vector2 position, Vector2 size, UnityEngine.Object target, string method)
	{
		RectTransform rect = Rect("Button " + label, parent, position, size);
		GameObject holder = rect.gameObject;
		holder.SetActive(false);
		Image surface = holder.AddComponent<Image>();
		surface.color = new Color(1f, 1f, 1f, 0.15f);
		Button button = holder.AddComponent<Button>();
		button.targetGraphic = surface;
		if (target != null) UnityEngine.StandIn.EventsHost.AddPersistentListener(button.onClick, target, method);
		Text(rect, label, Vector2.zero, size, 28f);
		RectTransform selection = Rect("Selection", rect, Vector2.zero, size);
		selection.gameObject.AddComponent<Image>().color = Color.clear;
		selection.gameObject.AddComponent<MenuSelectableElement>();
		MenuButton menuButton = holder.AddComponent<MenuButton>();
		menuButton.buttonTextString = label;
		menuButton.rectTransformSelection = selection;
		holder.SetActive(true);
		return button;
	}

	internal static void SetField(object owner, string field, object value)
	{
		FieldInfo info = owner?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (info != null && (value == null || info.FieldType.IsInstanceOfType(value))) info.SetValue(owner, value);
	}
}

namespace GameStandIn
{
	/// <summary>Host access to the game's menus: open pages, press buttons by their label, type into the text pop-up.</summary>
	public static class MenuHost
	{
		/// <summary>Presses the occurrence-th visible button whose label equals the text (current page first). False if none or disabled.</summary>
		public static bool Click(string label, int occurrence = 0)
		{
			MenuManager manager = MenuManager.instance;
			if (!manager) return false;
			var pages = new List<MenuPage>();
			if (manager.currentMenuPage) pages.Add(manager.currentMenuPage);
			for (int i = manager.openPages.Count - 1; i >= 0; i--) if (manager.openPages[i] && !pages.Contains(manager.openPages[i])) pages.Add(manager.openPages[i]);
			foreach (MenuPage page in pages)
				foreach (MenuButton button in page.GetComponentsInChildren<MenuButton>())
					if (string.Equals(button.Label, label, StringComparison.OrdinalIgnoreCase) && occurrence-- == 0) return button.OnClick();
			return false;
		}

		/// <summary>The texts shown on the open pages (bottom page first), e.g. the server list's rows.</summary>
		public static List<string> Texts()
		{
			var texts = new List<string>();
			if (MenuManager.instance)
				foreach (MenuPage page in MenuManager.instance.openPages)
					if (page) foreach (TextMeshProUGUI label in page.GetComponentsInChildren<TextMeshProUGUI>()) if (!string.IsNullOrEmpty(label.text)) texts.Add(label.text);
			return texts;
		}

		/// <summary>The open text pop-up, if any.</summary>
		public static MenuPagePopUpTextInput PopUp
		{
			get
			{
				MenuManager manager = MenuManager.instance;
				if (!manager) return null;
				for (int i = manager.openPages.Count - 1; i >= 0; i--)
					if (manager.openPages[i] && manager.openPages[i].GetComponent<MenuPagePopUpTextInput>()) return manager.openPages[i].GetComponent<MenuPagePopUpTextInput>();
				return null;
			}
		}

		/// <summary>Replaces the pop-up's text; false when no pop-up is open.</summary>
		public static bool Type(string text)
		{
			MenuPagePopUpTextInput popUp = PopUp;
			if (!popUp) return false;
			popUp.SetText(text);
			return true;
		}
	}
}

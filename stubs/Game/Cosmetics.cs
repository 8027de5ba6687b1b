// Stand-in for the game's player appearance: MetaManager (palette, accessory catalogue, the account's saved
// look), ColorPreset, CosmeticAsset, PlayerCosmetics (applies and syncs colours/accessories), PlayerAvatarVisuals,
// PlayerAvatarMenu (menu preview avatar) and PlayerExpressionsUI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A named palette entry.</summary>
public class ColorPreset : ScriptableObject
{
	public Color color = Color.white;
}

/// <summary>An accessory of the catalogue: its prefab, the slot it takes, its icon and a stable id.</summary>
public class CosmeticAsset : ScriptableObject
{
	public enum Slot { Head, Face, Eyes, Neck, Body, Back }

	public PrefabRef prefab;
	public Slot type;
	public Sprite icon;
	public string assetId = "";
}

/// <summary>
/// The account's appearance data: the palette (colors), the accessory catalogue (cosmeticAssets) and the look the
/// player picked in the game's own customisation (colorsEquipped / cosmeticEquipped, saved to a file), plus the
/// preview selections of the customisation menu.
/// </summary>
public class MetaManager : MonoBehaviour
{
	public static MetaManager instance;

	public List<ColorPreset> colors = new List<ColorPreset>();
	public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
	public int[] colorsEquipped;
	public List<int> cosmeticEquipped = new List<int>();
	public int[] colorsPreview;
	public List<int> cosmeticPreview = new List<int>();
	public bool colorsPreviewEnabled;
	public bool cosmeticPreviewEnabled;
	public bool saveReady;

	private static readonly (string, Color)[] DefaultPalette =
	{
		("Red", new Color(0.85f, 0.15f, 0.15f)), ("Orange", new Color(1f, 0.55f, 0.1f)), ("Yellow", new Color(0.95f, 0.85f, 0.2f)),
		("Lime", new Color(0.55f, 0.9f, 0.2f)), ("Green", new Color(0.15f, 0.65f, 0.25f)), ("Teal", new Color(0.1f, 0.6f, 0.6f)),
		("Cyan", new Color(0.3f, 0.85f, 0.95f)), ("Blue", new Color(0.2f, 0.35f, 0.9f)), ("Purple", new Color(0.5f, 0.25f, 0.8f)),
		("Pink", new Color(0.95f, 0.45f, 0.7f)), ("White", new Color(0.95f, 0.95f, 0.95f)), ("Black", new Color(0.1f, 0.1f, 0.1f))
	};

	public static int ColorSlots => Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length;

	private void Awake()
	{
		if (instance && instance != this) { Destroy(gameObject); return; }
		instance = this;
		if (colors.Count == 0)
			foreach ((string name, Color color) in DefaultPalette)
			{
				ColorPreset preset = ScriptableObject.CreateInstance<ColorPreset>();
				preset.name = name;
				preset.color = color;
				colors.Add(preset);
			}
		if (colorsEquipped == null || colorsEquipped.Length != ColorSlots) colorsEquipped = new int[ColorSlots];
		if (colorsPreview == null || colorsPreview.Length != ColorSlots) colorsPreview = (int[])colorsEquipped.Clone();
	}

	private void Start() { Load(); }

	private void OnDestroy() { if (instance == this) instance = null; }

	private static string SavePath => Path.Combine(Application.persistentDataPath, "meta", "appearance.json");

	[Serializable]
	private class SavedLook { public int[] colors; public int[] cosmetics; }

	/// <summary>Reads the saved look (if any); afterwards the selection counts as loaded (saveReady).</summary>
	public void Load()
	{
		try
		{
			if (File.Exists(SavePath))
			{
				SavedLook look = JsonUtility.FromJson<SavedLook>(File.ReadAllText(SavePath));
				if (look != null && look.colors != null && look.colors.Length == ColorSlots) colorsEquipped = look.colors;
				if (look != null && look.cosmetics != null) cosmeticEquipped = new List<int>(look.cosmetics);
			}
		}
		catch (Exception error) { Debug.LogWarning("Appearance save unreadable: " + error.Message); }
		colorsPreview = (int[])colorsEquipped.Clone();
		cosmeticPreview = new List<int>(cosmeticEquipped);
		saveReady = true;
	}

	public void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
		File.WriteAllText(SavePath, JsonUtility.ToJson(new SavedLook { colors = colorsEquipped, cosmetics = cosmeticEquipped.ToArray() }));
	}

	public bool ValidColor(int index) => index >= 0 && index < colors.Count && colors[index];
	public bool ValidCosmetic(int id) => id >= 0 && id < cosmeticAssets.Count && cosmeticAssets[id] && cosmeticAssets[id].prefab != null && cosmeticAssets[id].prefab.IsValid();

	/// <summary>The game's own customisation: picks a palette colour for one slot, saves it and dresses the local player.</summary>
	public void ColorSet(int slot, int index)
	{
		if (slot < 0 || slot >= colorsEquipped.Length || !ValidColor(index)) return;
		colorsEquipped[slot] = index;
		colorsPreview = (int[])colorsEquipped.Clone();
		Save();
		ApplyToPlayer();
	}

	private void ApplyToPlayer()
	{
		PlayerAvatar local = PlayerAvatar.instance;
		if (local && local.playerCosmetics)
		{
			local.playerCosmetics.SetupCosmetics(true, true, null);
			local.playerCosmetics.SetupColors(true, null);
		}
		if (PlayerAvatarMenu.instance)
			foreach (PlayerCosmetics preview in PlayerAvatarMenu.instance.GetComponentsInChildren<PlayerCosmetics>(true))
			{
				preview.SetupCosmetics(false, true, null);
				preview.SetupColors(false, null);
			}
	}
}

/// <summary>
/// The look of one body (avatar, death head or menu preview): colour indices per CosmeticType slot and the
/// accessory ids. SetupColors/SetupCosmetics apply them to the visuals; with _synced (and a view this client owns)
/// they are also sent to the others (SetupColorsRPC/SetupCosmeticsRPC, buffered). A null list means "the
/// account's own selection" for the local player and previews, "keep what is worn" for other bodies.
/// </summary>
public class PlayerCosmetics : MonoBehaviour
{
	public PlayerAvatarVisuals playerAvatarVisuals;
	public PhotonView photonView;
	public bool firstSetup = true;
	public int[] colorsEquipped = new int[0];
	public List<int> cosmeticEquippedRaw = new List<int>();
	public List<GameObject> cosmeticInstances = new List<GameObject>();

	private bool colorsDone, cosmeticsDone;

	private void Awake()
	{
		if (!photonView) photonView = GetComponent<PhotonView>();
		if (!playerAvatarVisuals) playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
		if (!playerAvatarVisuals) playerAvatarVisuals = GetComponentInParent<PlayerAvatarVisuals>();
	}

	private void Start()
	{
		if (GetComponent<PlayerDeathHead>()) return;
		if (OwnLook || IsPreview)
		{
			SetupCosmetics(!IsPreview, false, null);
			SetupColors(!IsPreview, null);
		}
	}

	private bool IsPreview => playerAvatarVisuals && playerAvatarVisuals.isMenuAvatar;

	/// <summary>The local player's own avatar body.</summary>
	private bool OwnLook
	{
		get
		{
			PlayerAvatar avatar = GetComponent<PlayerAvatar>();
			return avatar && (!SemiFunc.IsMultiplayer() || (photonView && photonView.IsMine));
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetupCosmetics(bool _synced, bool _forced, List<int> _cosmetics)
	{
		MetaManager meta = MetaManager.instance;
		if (_cosmetics == null)
		{
			if (meta && IsPreview) _cosmetics = meta.cosmeticPreviewEnabled ? meta.cosmeticPreview : meta.cosmeticEquipped;
			else if (meta && OwnLook) _cosmetics = meta.cosmeticEquipped;
			else _cosmetics = cosmeticEquippedRaw;
		}
		var worn = new List<int>();
		var slots = new HashSet<CosmeticAsset.Slot>();
		foreach (int id in _cosmetics)
		{
			if (!meta || !meta.ValidCosmetic(id) || worn.Contains(id) || !slots.Add(meta.cosmeticAssets[id].type)) continue;
			worn.Add(id);
		}
		bool same = worn.Count == cosmeticEquippedRaw.Count && worn.TrueForAll(cosmeticEquippedRaw.Contains);
		cosmeticEquippedRaw = worn;
		if (_forced || !same || !cosmeticsDone) SpawnCosmetics();
		cosmeticsDone = true;
		if (_synced && SemiFunc.IsMultiplayer() && photonView && photonView.IsMine && photonView.ViewID > 0)
			photonView.RPC("SetupCosmeticsRPC", RpcTarget.OthersBuffered, cosmeticEquippedRaw.ToArray());
		FirstSetupCheck();
	}

	[PunRPC]
	public void SetupCosmeticsRPC(int[] _cosmetics, PhotonMessageInfo _info)
	{
		SetupCosmetics(false, true, new List<int>(_cosmetics ?? new int[0]));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetupColors(bool _synced, int[] _colors)
	{
		MetaManager meta = MetaManager.instance;
		if (_colors == null)
		{
			if (meta && IsPreview) _colors = meta.colorsPreviewEnabled ? meta.colorsPreview : meta.colorsEquipped;
			else if (meta && OwnLook) _colors = meta.colorsEquipped;
			else _colors = colorsEquipped;
		}
		int count = MetaManager.ColorSlots;
		int palette = meta ? meta.colors.Count : 0;
		var chosen = new int[count];
		for (int i = 0; i < count; i++)
			chosen[i] = i < _colors.Length && palette > 0 ? Mathf.Clamp(_colors[i], 0, palette - 1) : 0;
		colorsEquipped = chosen;
		ApplyColors();
		colorsDone = true;
		if (_synced && SemiFunc.IsMultiplayer() && photonView && photonView.IsMine && photonView.ViewID > 0)
			photonView.RPC("SetupColorsRPC", RpcTarget.OthersBuffered, colorsEquipped);
		FirstSetupCheck();
	}

	[PunRPC]
	public void SetupColorsRPC(int[] _colors, PhotonMessageInfo _info)
	{
		SetupColors(false, _colors ?? new int[0]);
	}

	private void FirstSetupCheck() { if (colorsDone && cosmeticsDone) firstSetup = false; }

	/// <summary>Paints each colour slot's renderer with its palette colour.</summary>
	private void ApplyColors()
	{
		MetaManager meta = MetaManager.instance;
		if (!meta || !playerAvatarVisuals || playerAvatarVisuals.colorRenderers == null) return;
		for (int slot = 0; slot < colorsEquipped.Length && slot < playerAvatarVisuals.colorRenderers.Length; slot++)
		{
			Renderer renderer = playerAvatarVisuals.colorRenderers[slot];
			int index = colorsEquipped[slot];
			if (renderer && meta.ValidColor(index) && renderer.material) renderer.material.color = meta.colors[index].color;
		}
	}

	/// <summary>Replaces the worn accessory objects by instances of the current ids (hidden when the game's option is off).</summary>
	private void SpawnCosmetics()
	{
		foreach (GameObject old in cosmeticInstances) if (old) Destroy(old);
		cosmeticInstances.Clear();
		MetaManager meta = MetaManager.instance;
		if (!meta) return;
		Transform parent = playerAvatarVisuals ? playerAvatarVisuals.CosmeticParent : transform;
		bool shown = !GameplayManager.instance || GameplayManager.instance.cosmetics;
		foreach (int id in cosmeticEquippedRaw)
		{
			GameObject prefab = meta.cosmeticAssets[id].prefab.Prefab;
			if (!prefab) continue;
			GameObject worn = Instantiate(prefab, parent);
			worn.name = meta.cosmeticAssets[id].name;
			worn.SetActive(shown);
			cosmeticInstances.Add(worn);
		}
	}
}

/// <summary>The body renderers of an avatar (or a menu preview): colour slots, the accessory anchor and visibility.</summary>
public class PlayerAvatarVisuals : MonoBehaviour
{
	public PlayerAvatar playerAvatar;
	public PlayerAvatarMenu playerAvatarMenu;
	public PlayerCosmetics playerCosmetics;
	public bool isMenuAvatar;
	/// <summary>One renderer per colour slot (index = SemiFunc.CosmeticType value).</summary>
	public Renderer[] colorRenderers = new Renderer[0];
	public Transform cosmeticParent;
	public float showSelfTimer;
	public bool visible = true;

	public Transform CosmeticParent => cosmeticParent ? cosmeticParent : transform;

	private void Awake()
	{
		if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
		if (!playerAvatarMenu) playerAvatarMenu = GetComponentInParent<PlayerAvatarMenu>();
		if (playerAvatarMenu) isMenuAvatar = true;
		if (!playerCosmetics) playerCosmetics = GetComponentInParent<PlayerCosmetics>();
		if (!playerCosmetics) playerCosmetics = GetComponentInChildren<PlayerCosmetics>(true);
	}

	private void Update() { showSelfTimer = Mathf.Max(0f, showSelfTimer - Time.deltaTime); }

	/// <summary>Lets the local player see their own body for a while (third-person views); 0 ends it.</summary>
	public void ShowSelfOverride(float time) { showSelfTimer = Mathf.Max(0f, time); }

	public bool ShowingSelf => showSelfTimer > 0f;

	public void SetVisible(bool show)
	{
		visible = show;
		foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = show;
		foreach (Collider collider in GetComponentsInChildren<Collider>(true)) collider.enabled = show;
	}

	/// <summary>The local player's own body is drawn on the "PlayerVisualsLocal" layer (culled by the first-person camera).</summary>
	public void SetLocalLayer()
	{
		int layer = LayerMask.NameToLayer("PlayerVisualsLocal");
		if (layer < 0) return;
		foreach (Transform part in GetComponentsInChildren<Transform>(true)) part.gameObject.layer = layer;
	}
}

/// <summary>An avatar shown in menus (customisation preview, icon maker, world or expression avatar).</summary>
public class PlayerAvatarMenu : MonoBehaviour
{
	public static PlayerAvatarMenu instance;
	public bool iconMakerAvatar;
	public bool worldAvatar;
	public bool expressionAvatar;

	private void Awake()
	{
		if (!iconMakerAvatar && !worldAvatar && !expressionAvatar) instance = this;
		foreach (PlayerAvatarVisuals visuals in GetComponentsInChildren<PlayerAvatarVisuals>(true)) { visuals.isMenuAvatar = true; visuals.playerAvatarMenu = this; }
	}

	private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The expression wheel; it shows the local look on its own preview avatar.</summary>
public class PlayerExpressionsUI : MonoBehaviour
{
	public static PlayerExpressionsUI instance;
	public PlayerAvatarVisuals playerAvatarVisuals;

	private void Awake()
	{
		instance = this;
		if (!playerAvatarVisuals) playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
	}

	private void OnDestroy() { if (instance == this) instance = null; }
}

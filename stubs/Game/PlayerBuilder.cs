// Stand-in for the game's player prefabs: GameStandIn.PlayerBuilder builds the object trees the game would load
// (avatar, local controller, voice object, inventory bar, menu/expression preview avatars, accessory assets).
using System;
using UnityEngine;

namespace GameStandIn
{
	/// <summary>
	/// Builders for the player objects. Every method returns a live object in the active scene; to use one as a
	/// network prefab, register it with UnityEngine.StandIn.ResourcesHost.Register right after building it (in the
	/// same frame: the parts only wire themselves in Awake, everything global happens in Start).
	/// </summary>
	public static class PlayerBuilder
	{
		/// <summary>
		/// The networked avatar: root (PhotonView, PlayerHealth, PhysGrabber, PlayerCosmetics, RoomVolumeCheck,
		/// PlayerAvatar), "Visuals" (PlayerAvatarVisuals with one coloured part per SemiFunc.CosmeticType value and
		/// a trigger PlayerAvatarCollision), "Tumble" and "Death Head" bodies (PhotonView, Rigidbody, collider,
		/// PhysGrabObject, PlayerTumble / PlayerDeathHead + PlayerCosmetics). Set steamID/playerName before its
		/// first frame to fix the identity; otherwise it comes from the Photon owner or the Steam client.
		/// </summary>
		public static GameObject BuildAvatar(string name = "PlayerAvatar")
		{
			GameObject root = new GameObject(name);
			root.AddComponent<Photon.Pun.PhotonView>();
			root.AddComponent<PlayerHealth>();
			root.AddComponent<PhysGrabber>();
			root.AddComponent<PlayerCosmetics>();
			root.AddComponent<RoomVolumeCheck>();

			GameObject visuals = Child("Visuals", root.transform, Vector3.zero);
			PlayerAvatarVisuals look = visuals.AddComponent<PlayerAvatarVisuals>();
			look.colorRenderers = Parts(visuals.transform, 0.1f, 1.7f, 0.55f);
			look.cosmeticParent = Child("Cosmetics", visuals.transform, new Vector3(0f, 1.7f, 0f)).transform;
			GameObject hitVolume = Child("Collision", visuals.transform, Vector3.zero);
			CapsuleCollider capsule = hitVolume.AddComponent<CapsuleCollider>();
			capsule.isTrigger = true;
			capsule.center = new Vector3(0f, 0.9f, 0f);
			capsule.height = 1.8f;
			capsule.radius = 0.35f;
			hitVolume.AddComponent<PlayerAvatarCollision>();

			GameObject tumble = Child("Tumble", root.transform, new Vector3(0f, 0.9f, 0f));
			tumble.AddComponent<Photon.Pun.PhotonView>();
			Body(tumble, 40f);
			tumble.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.6f, 0.4f);
			tumble.AddComponent<PhysGrabObject>();
			tumble.AddComponent<PlayerTumble>();

			GameObject head = Child("Death Head", root.transform, new Vector3(0f, 1.5f, 0f));
			head.AddComponent<Photon.Pun.PhotonView>();
			Body(head, 2f);
			head.AddComponent<SphereCollider>().radius = 0.2f;
			head.AddComponent<PhysGrabObject>();
			GameObject headVisuals = Child("Visuals", head.transform, Vector3.zero);
			PlayerAvatarVisuals headLook = headVisuals.AddComponent<PlayerAvatarVisuals>();
			headLook.colorRenderers = Parts(headVisuals.transform, -0.2f, 0.4f, 0.35f);
			head.AddComponent<PlayerCosmetics>();
			head.AddComponent<PlayerDeathHead>();

			root.AddComponent<PlayerAvatar>();
			return root;
		}

		/// <summary>The local player's body on layer "Ignore Raycast": Rigidbody, capsule, PlayerController and its ground/fall probes.</summary>
		public static PlayerController BuildController(Vector3 position, string name = "Player Controller")
		{
			GameObject root = new GameObject(name);
			root.layer = 2;
			root.transform.position = position;
			Rigidbody body = root.AddComponent<Rigidbody>();
			body.mass = 1f;
			body.useGravity = true;
			CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
			capsule.center = new Vector3(0f, 0.9f, 0f);
			capsule.height = 1.8f;
			capsule.radius = 0.35f;
			Child("Grounded", root.transform, Vector3.zero).AddComponent<PlayerCollisionGrounded>();
			Child("Collision", root.transform, Vector3.zero).AddComponent<PlayerCollisionController>();
			return root.AddComponent<PlayerController>();
		}

		/// <summary>The voice object (own PhotonView); its owner announces it with UpdateMyPlayerVoiceChat.</summary>
		public static PlayerVoiceChat BuildVoiceChat(string name = "Voice")
		{
			GameObject root = new GameObject(name);
			root.AddComponent<Photon.Pun.PhotonView>();
			return root.AddComponent<PlayerVoiceChat>();
		}

		/// <summary>The slot bar of the HUD with numbered spots (index 0..slots-1), 68 units apart.</summary>
		public static Inventory BuildInventory(int slots = 3)
		{
			GameObject root = new GameObject("Inventory", typeof(RectTransform));
			root.SetActive(false);
			for (int i = 0; i < slots; i++)
			{
				GameObject spot = new GameObject("Inventory Spot " + (i + 1), typeof(RectTransform));
				spot.transform.SetParent(root.transform, false);
				spot.transform.localPosition = new Vector3(i * 68f, 0f, 0f);
				GameObject label = new GameObject("Number", typeof(RectTransform));
				label.transform.SetParent(spot.transform, false);
				TMPro.TextMeshProUGUI text = label.AddComponent<TMPro.TextMeshProUGUI>();
				text.text = (i + 1).ToString();
				InventorySpot component = spot.AddComponent<InventorySpot>();
				component.inventorySpotIndex = i;
				component.noItem = text;
			}
			Inventory inventory = root.AddComponent<Inventory>();
			root.SetActive(true);
			return inventory;
		}

		/// <summary>A preview avatar for menus; the plain one (no flag) becomes PlayerAvatarMenu.instance.</summary>
		public static PlayerAvatarMenu BuildMenuAvatar(bool iconMaker = false, bool world = false, bool expression = false, Transform parent = null)
		{
			GameObject root = new GameObject(expression ? "Expression Avatar" : "Menu Avatar");
			root.SetActive(false);
			if (parent) root.transform.SetParent(parent, false);
			GameObject visuals = Child("Visuals", root.transform, Vector3.zero);
			PlayerAvatarVisuals look = visuals.AddComponent<PlayerAvatarVisuals>();
			look.isMenuAvatar = true;
			look.colorRenderers = Parts(visuals.transform, 0.1f, 1.7f, 0.55f);
			look.cosmeticParent = Child("Cosmetics", visuals.transform, new Vector3(0f, 1.7f, 0f)).transform;
			visuals.AddComponent<PlayerCosmetics>();
			PlayerAvatarMenu menu = root.AddComponent<PlayerAvatarMenu>();
			menu.iconMakerAvatar = iconMaker;
			menu.worldAvatar = world;
			menu.expressionAvatar = expression;
			look.playerAvatarMenu = menu;
			root.SetActive(true);
			return menu;
		}

		/// <summary>The expression wheel with its own preview avatar.</summary>
		public static PlayerExpressionsUI BuildExpressionsUI()
		{
			GameObject root = new GameObject("Expressions UI");
			root.SetActive(false);
			BuildMenuAvatar(false, false, true, root.transform);
			PlayerExpressionsUI ui = root.AddComponent<PlayerExpressionsUI>();
			root.SetActive(true);
			return ui;
		}

		/// <summary>Adds an accessory to MetaManager.instance's catalogue; its id is the returned index.</summary>
		public static int AddCosmetic(string name, CosmeticAsset.Slot slot, PrefabRef prefab, Sprite icon = null, string assetId = null)
		{
			CosmeticAsset asset = ScriptableObject.CreateInstance<CosmeticAsset>();
			asset.name = name;
			asset.type = slot;
			asset.prefab = prefab;
			asset.icon = icon;
			asset.assetId = assetId ?? "cosmetic." + name.ToLowerInvariant().Replace(' ', '_');
			MetaManager.instance.cosmeticAssets.Add(asset);
			return MetaManager.instance.cosmeticAssets.Count - 1;
		}

		private static GameObject Child(string name, Transform parent, Vector3 localPosition)
		{
			GameObject child = new GameObject(name);
			child.transform.SetParent(parent, false);
			child.transform.localPosition = localPosition;
			return child;
		}

		private static void Body(GameObject holder, float mass)
		{
			Rigidbody body = holder.AddComponent<Rigidbody>();
			body.mass = mass;
			body.isKinematic = true;
		}

		/// <summary>One coloured box per colour slot, stacked from bottom to top.</summary>
		private static Renderer[] Parts(Transform parent, float bottom, float height, float width)
		{
			string[] slots = Enum.GetNames(typeof(SemiFunc.CosmeticType));
			var renderers = new Renderer[slots.Length];
			float step = height / Math.Max(1, slots.Length);
			for (int i = 0; i < slots.Length; i++)
			{
				GameObject part = Child("Part " + slots[i], parent, new Vector3(0f, bottom + step * (i + 0.5f), 0f));
				part.transform.localScale = new Vector3(width, step, width * 0.7f);
				part.AddComponent<MeshFilter>();
				MeshRenderer renderer = part.AddComponent<MeshRenderer>();
				renderer.material = new Material(Shader.Find("Standard"));
				renderers[i] = renderer;
			}
			return renderers;
		}
	}
}

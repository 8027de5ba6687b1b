// Stand-in for the game's input layer: InputKey, InputManager (bindings, disable timers, text-input flags),
// CursorManager (cursor lock) and ChatManager (the in-game chat box).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public enum InputKey
{
	Move, Aim, Jump, Slide, Use, Crouch, Sprint, Grab, Rotate, Interact, Tumble,
	Inventory1, Inventory2, Inventory3, Chat, Menu, Map, Confirm, Back
}

/// <summary>Keyboard/mouse bindings of the game's logical keys, with the timers that menus use to block them.</summary>
[DefaultExecutionOrder(-500)]
public class InputManager : MonoBehaviour
{
	public static InputManager instance;

	/// <summary>Set during a frame by anything that owns a text field (chat, pop-ups); copied to the PrevFrame flag in LateUpdate.</summary>
	public bool textInputsActive;
	public bool textInputsActivePrevFrame;
	public bool externalTextInputActive;
	public bool externalTextInputActivePrevFrame;
	/// <summary>Settings: sprint/crouch keys toggle instead of being held.</summary>
	public bool toggleSprintSetting;
	public bool toggleCrouchSetting;
	/// <summary>Look input for this frame in degrees (yaw, pitch); the host may set it, PlayerController consumes it.</summary>
	public Vector2 aimInput;

	public float disableMovementTimer, disableAimingTimer, disableControlsTimer;
	private List<InputKey> controlsAllowed = new List<InputKey>();
	private readonly Dictionary<InputKey, Key[]> keys = new Dictionary<InputKey, Key[]>
	{
		{ InputKey.Jump, new[] { Key.Space } }, { InputKey.Crouch, new[] { Key.LeftCtrl } }, { InputKey.Slide, new[] { Key.LeftCtrl } },
		{ InputKey.Sprint, new[] { Key.LeftShift } }, { InputKey.Use, new[] { Key.E } }, { InputKey.Interact, new[] { Key.E } },
		{ InputKey.Tumble, new[] { Key.Q } }, { InputKey.Inventory1, new[] { Key.Digit1 } }, { InputKey.Inventory2, new[] { Key.Digit2 } },
		{ InputKey.Inventory3, new[] { Key.Digit3 } }, { InputKey.Chat, new[] { Key.T } }, { InputKey.Menu, new[] { Key.Escape } },
		{ InputKey.Map, new[] { Key.Tab } }, { InputKey.Confirm, new[] { Key.Enter } }, { InputKey.Back, new[] { Key.Escape } },
		{ InputKey.Move, new[] { Key.W, Key.A, Key.S, Key.D } }
	};

	private void Awake()
	{
		if (instance && instance != this) { Destroy(gameObject); return; }
		instance = this;
	}

	private void OnDestroy() { if (instance == this) instance = null; }

	private void Update()
	{
		float dt = Time.deltaTime;
		disableMovementTimer = Mathf.Max(0f, disableMovementTimer - dt);
		disableAimingTimer = Mathf.Max(0f, disableAimingTimer - dt);
		disableControlsTimer = Mathf.Max(0f, disableControlsTimer - dt);
	}

	private void LateUpdate()
	{
		textInputsActivePrevFrame = textInputsActive;
		externalTextInputActivePrevFrame = externalTextInputActive;
		textInputsActive = false;
		externalTextInputActive = false;
		aimInput = Vector2.zero;
	}

	public void DisableMovement(float time) { disableMovementTimer = Mathf.Max(disableMovementTimer, time); }
	public void DisableAiming(float time) { disableAimingTimer = Mathf.Max(disableAimingTimer, time); }

	/// <summary>Blocks every key except the listed ones for the given time.</summary>
	public void DisableControlsExcept(float time, List<InputKey> allowed)
	{
		disableControlsTimer = Mathf.Max(disableControlsTimer, time);
		controlsAllowed = allowed ?? new List<InputKey>();
	}

	private bool Allowed(InputKey key)
	{
		if (textInputsActivePrevFrame && key != InputKey.Confirm && key != InputKey.Back) return false;
		if (key == InputKey.Move && disableMovementTimer > 0f) return false;
		if (key == InputKey.Aim && disableAimingTimer > 0f) return false;
		return disableControlsTimer <= 0f || controlsAllowed.Contains(key);
	}

	public bool KeyDown(InputKey key) => Allowed(key) && Check(key, 0);
	public bool KeyHold(InputKey key) => Allowed(key) && Check(key, 1);

	private bool Check(InputKey key, int mode)
	{
		if (key == InputKey.Grab || key == InputKey.Rotate)
		{
			Mouse mouse = Mouse.current;
			if (mouse == null) return false;
			var button = key == InputKey.Grab ? mouse.leftButton : mouse.rightButton;
			return mode == 0 ? button.wasPressedThisFrame : mode == 1 ? button.isPressed : button.wasReleasedThisFrame;
		}
		Keyboard keyboard = Keyboard.current;
		if (keyboard == null || !keys.TryGetValue(key, out Key[] bound)) return false;
		foreach (Key k in bound)
		{
			var control = keyboard[k];
			if (mode == 0 ? control.wasPressedThisFrame : mode == 1 ? control.isPressed : control.wasReleasedThisFrame) return true;
		}
		return false;
	}

	/// <summary>WASD as a vector (x = right, y = forward), zero while movement is disabled.</summary>
	public Vector2 GetMovement()
	{
		Keyboard keyboard = Keyboard.current;
		if (keyboard == null || !Allowed(InputKey.Move)) return Vector2.zero;
		float x = (keyboard[Key.D].isPressed ? 1f : 0f) - (keyboard[Key.A].isPressed ? 1f : 0f);
		float y = (keyboard[Key.W].isPressed ? 1f : 0f) - (keyboard[Key.S].isPressed ? 1f : 0f);
		return Vector2.ClampMagnitude(new Vector2(x, y), 1f);
	}

	/// <summary>Look delta for this frame (degrees), zero while aiming is disabled.</summary>
	public Vector2 GetAim() => Allowed(InputKey.Aim) ? aimInput : Vector2.zero;
}

/// <summary>Locks the cursor during play and frees it in menus or while something asked for it (Unlock).</summary>
[DefaultExecutionOrder(-400)]
public class CursorManager : MonoBehaviour
{
	public static CursorManager instance;
	public float unlockTimer;

	private void Awake()
	{
		if (instance && instance != this) { Destroy(gameObject); return; }
		instance = this;
	}

	private void OnDestroy() { if (instance == this) instance = null; }

	public void Unlock(float time) { unlockTimer = Mathf.Max(unlockTimer, time); Apply(false); }

	private void Update()
	{
		unlockTimer = Mathf.Max(0f, unlockTimer - Time.deltaTime);
		bool menu = SemiFunc.MenuLevel() || (MenuManager.instance && MenuManager.instance.currentMenuPage)
			|| (ChatManager.instance && ChatManager.instance.StateIsActive());
		Apply(unlockTimer <= 0f && !menu && PlayerAvatar.instance);
	}

	private static void Apply(bool locked)
	{
		Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
		Cursor.visible = !locked;
	}
}

/// <summary>The chat box: T opens it, typed keys build the message, Enter sends, Escape closes.</summary>
public class ChatManager : MonoBehaviour
{
	public enum ChatState { Inactive, Active, Possessed, Send }

	public static ChatManager instance;
	private static readonly Key[] Letters = BuildLetters();
	public ChatState chatState = ChatState.Inactive;
	public string chatMessage = "";
	public List<string> chatHistory = new List<string>();
	private float possessTimer;

	private void Awake()
	{
		if (instance && instance != this) { Destroy(gameObject); return; }
		instance = this;
	}

	private void OnDestroy() { if (instance == this) instance = null; }

	private static Key[] BuildLetters()
	{
		var letters = new Key[26];
		for (int i = 0; i < 26; i++) letters[i] = (Key)System.Enum.Parse(typeof(Key), ((char)('A' + i)).ToString());
		return letters;
	}

	public bool StateIsActive() => chatState == ChatState.Active;
	public bool StateIsPossessed() => chatState == ChatState.Possessed;

	public void ChatActivate() { if (chatState == ChatState.Inactive) { chatState = ChatState.Active; chatMessage = ""; } }
	public void ChatDeactivate() { chatState = ChatState.Inactive; chatMessage = ""; }

	public void ChatSend()
	{
		if (!string.IsNullOrEmpty(chatMessage)) chatHistory.Add(chatMessage);
		chatState = ChatState.Send;
	}

	private void Update()
	{
		Keyboard keyboard = Keyboard.current;
		switch (chatState)
		{
			case ChatState.Inactive:
				if (keyboard != null && InputManager.instance && InputManager.instance.KeyDown(InputKey.Chat)
					&& !SemiFunc.MenuLevel() && PlayerAvatar.instance) ChatActivate();
				break;
			case ChatState.Active:
				if (InputManager.instance) InputManager.instance.textInputsActive = true;
				if (keyboard == null) break;
				if (keyboard[Key.Escape].wasPressedThisFrame) { ChatDeactivate(); break; }
				if (keyboard[Key.Enter].wasPressedThisFrame) { ChatSend(); break; }
				if (keyboard[Key.Backspace].wasPressedThisFrame && chatMessage.Length > 0) chatMessage = chatMessage.Substring(0, chatMessage.Length - 1);
				foreach (Key k in Letters) if (keyboard[k].wasPressedThisFrame) chatMessage += k.ToString().ToLowerInvariant();
				if (keyboard[Key.Space].wasPressedThisFrame) chatMessage += " ";
				break;
			case ChatState.Possessed:
				possessTimer -= Time.deltaTime;
				if (possessTimer <= 0f) ChatDeactivate();
				break;
			case ChatState.Send:
				ChatDeactivate();
				break;
		}
	}
}

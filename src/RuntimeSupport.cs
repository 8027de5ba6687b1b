/*
 * Reads and writes game fields and calls game methods by name through reflection, caching the
 * lookups per type. It also holds a status message with a revision counter and timestamp for the
 * HUD. `Safe` runs actions and turns their exceptions into status text and log entries. The
 * remaining members are short helpers for host checks, player names, object searches and GUI
 * controls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RepoGeral;

/// <summary>Cached, safe access to runtime state.</summary>
internal static class RuntimeSupport
{
	/// <summary>
	/// Only fields that are found get cached; a missing name is looked up again on every call.
	/// </summary>
	static readonly ConcurrentDictionary<Type, ConcurrentDictionary<string, FieldInfo>> fields = new();
	/// <summary>
	/// Built once per type, mapping each method name to its overloads and their parameter counts.
	/// </summary>
	static readonly ConcurrentDictionary<Type, Dictionary<string, Callable[]>> methods = new();
	internal static ManualLogSource Log;
	static string status = "Pronto.";

	private static FieldInfo CachedField(Type type, string name)
	{
		ConcurrentDictionary<string, FieldInfo> byName = fields.GetOrAdd(type, _ => new(StringComparer.Ordinal));
		if (byName.TryGetValue(name, out FieldInfo known)) return known;
		FieldInfo found = AccessTools.Field(type, name);
		if (found != null) byName.TryAdd(name, found);
		return found;
	}

	private struct Callable { internal MethodInfo Method; internal int Arity; }
	private static Dictionary<string, Callable[]> CacheMethods(Type type)
	{
		// Only methods the type itself declares are collected, grouped by name.
		return AccessTools.GetDeclaredMethods(type)
			.GroupBy(m => m.Name)
			.ToDictionary(g => g.Key, g => g.Select(m => new Callable { Method = m, Arity = m.GetParameters().Length }).ToArray(), StringComparer.Ordinal);
	}

	internal static void ClearMemberCaches() { fields.Clear(); methods.Clear(); }
	internal static int StatusRevision { get; private set; }
	internal static float StatusChangedAt { get; private set; }
	internal static string Status
	{
		get => status;
		// Null is stored as empty. Every assignment bumps the revision and records unscaled time,
		// even when the text is unchanged.
		set { status = value ?? ""; StatusRevision++; StatusChangedAt = Time.unscaledTime; }
	}
	public static bool IsHost => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();
	internal static bool NetworkSessionEnding => (NetworkManager.instance && Get<bool>(NetworkManager.instance, "leavePhotonRoom"))
		|| (RunManager.instance && (bool)Invoke(RunManager.instance, "get_SceneHandoffCancelling"));
	public static PlayerAvatar LocalPlayer => PlayerAvatar.instance;
	public static bool AppearanceMenuOpen => MenuManager.instance && (MenuManager.instance.PageCheck((MenuPageIndex)20) || MenuManager.instance.PageCheck((MenuPageIndex)10));

	public static T Get<T>(object instance, string name)
	{
		// A null instance yields the default value here, whereas `Set` and `Invoke` throw.
		if (instance == null) return default;
		FieldInfo field = CachedField(instance.GetType(), name);
		// An unknown field name always throws, even though a null instance does not.
		if (field == null) throw new MissingFieldException(instance.GetType().Name, name);
		object value = field.GetValue(instance);
		// A null field value gives the default; a value of another type makes the cast throw.
		return value != null ? (T)value : default;
	}

	public static void Set(object instance, string name, object value)
	{
		if (instance == null) throw new InvalidOperationException("Objeto ainda não disponível.");
		FieldInfo field = CachedField(instance.GetType(), name);
		if (field == null) throw new MissingFieldException(instance.GetType().Name, name);
		field.SetValue(instance, value);
	}

	public static object Invoke(object instance, string name, params object[] values)
	{
		if (instance == null) throw new InvalidOperationException("Objeto ainda não disponível.");
		Type type = instance.GetType();
		MethodInfo method = null;
		// Overloads are matched only by argument count. Both no match and more than one match
		// throw `MissingMethodException`, so `Invoke(x, "get_Foo")` picks the single
		// zero-parameter method.
		if (methods.GetOrAdd(type, CacheMethods).TryGetValue(name, out Callable[] overloads))
			foreach (Callable overload in overloads)
				if (overload.Arity == values.Length)
				{
					if (method != null) throw new MissingMethodException(type.Name, name);
					method = overload.Method;
				}
		if (method == null) throw new MissingMethodException(type.Name, name);
		return method.Invoke(instance, values);
	}

	public static void Safe(Action action)
	{
		try { action(); }
		catch (Exception ex)
		{
			while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
			// Counts as a user-facing message only for `InvalidOperationException` or
			// `ArgumentException` thrown by code in this assembly, such as `RequireHost`. That
			// text is shown cleaned and logged as a warning; anything else gets a generic status
			// and a full error log.
			bool user = (ex is InvalidOperationException || ex is ArgumentException)
				&& ex.TargetSite != null && ex.TargetSite.DeclaringType != null
				&& ex.TargetSite.DeclaringType.Assembly == typeof(RuntimeSupport).Assembly;
			Status = user ? Clean(ex.Message) : "Ação não concluída; consulte o registro de diagnóstico.";
			if (Log != null) { if (user) Log.LogWarning(ex.Message); else Log.LogError(ex); }
		}
	}

	public static void RequireHost() { if (!IsHost) throw new InvalidOperationException("Esta função só funciona na sua própria sala."); }
	/// <summary>
	/// Strips angle brackets so names cannot inject rich-text tags, and flattens line breaks; null
	/// or empty text becomes "Sem nome".
	/// </summary>
	public static string Clean(string text) => string.IsNullOrEmpty(text) ? "Sem nome" : text.Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ");
	public static string PlayerName(PlayerAvatar avatar) => Clean(avatar ? SemiFunc.PlayerGetName(avatar) : "Jogador desconectado");
	public static T[] Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
	public static void Button(string label, Action action, bool enabled = true) => HudTheme.Button(label, action, enabled, false, false);
	public static string TextField(string id, string value, int maxLength = 40, params GUILayoutOption[] options)
	{
		// Naming the control lets Unity's focus functions refer to it by this prefixed id.
		GUI.SetNextControlName("RepoGeral_Text_" + id);
		return GUILayout.TextField(value, maxLength, options);
	}
}

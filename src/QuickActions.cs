/*
 * Builds a fixed catalogue of quick actions and keeps favourite and recent ids as comma-separated
 * config strings. Each action either runs a delegate or opens a page number. `EnsurePreferences`
 * reparses those strings only when their text has changed, and `ReuseResult` hands back the
 * previous array when the contents match. That lets `Items`, `HomeItems` and `DrawManager` be
 * called repeatedly without rebuilding. `Run` records the item as most recent, executes it through
 * `RuntimeSupport.Safe` and returns the page to show. `Initialize` must run before the other
 * members, and `Shutdown` clears everything and drops the config entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoGeral;

/// <summary>Fixed action catalogue with persistent favourites and recent actions.</summary>
internal static class QuickActions
{
	/// <summary>
	/// `Page` is -1 for actions that run `Execute` in place; page entries have a page number but no
	/// `Execute` or `Active` delegate.
	/// </summary>
	internal sealed class ActionItem
	{
		internal string Id;
		internal string Title;
		internal string Hint;
		internal int Icon;
		internal int Page;
		internal bool HostOnly;
		internal Action Execute;
		internal Func<bool> Available;
		internal Func<bool> Active;
	}

	internal static readonly List<ActionItem> Catalog = new();
	/// <summary>
	/// Lookup used to validate stored ids; when two entries share an id, the later one wins.
	/// </summary>
	static readonly Dictionary<string, ActionItem> byId = new(StringComparer.Ordinal);
	static ConfigEntry<string> favorites, recent;
	static readonly HashSet<string> favoriteSet = new(StringComparer.Ordinal);
	/// <summary>
	/// Reused on every call so list queries do not allocate; the home list holds at most three
	/// items.
	/// </summary>
	static readonly List<ActionItem> itemBuffer = new(), homeBuffer = new(3);
	/// <summary>
	/// Fill the home slots, in this order, when fewer than three favourites are usable.
	/// </summary>
	static readonly string[] FallbackIds = ["flight", "skin", "energy", "appearance", "shopping", "settings"];
	/// <summary>
	/// The last config strings that were parsed; null forces the next `EnsurePreferences` to
	/// reparse.
	/// </summary>
	static string favoriteText, recentText;
	static string[] favoriteOrder = Array.Empty<string>(), recentOrder = Array.Empty<string>();
	/// <summary>
	/// One cached result per `Items` mode: slot 0 for the catalogue, 1 for favourites, 2 for
	/// recents.
	/// </summary>
	static readonly ActionItem[][] itemResults = [Array.Empty<ActionItem>(), Array.Empty<ActionItem>(), Array.Empty<ActionItem>()];
	static ActionItem[] homeResult = Array.Empty<ActionItem>();

	internal static void Initialize(ConfigFile config)
	{
		favorites = config.Bind("Acesso rápido", "Favoritos", "flight,skin,spawn", "Até seis ações fixadas por identificador.");
		recent = config.Bind("Acesso rápido", "Recentes", "", "Até oito atalhos usados recentemente.");
		// Cached orders from an earlier catalogue are dropped before rebuilding.
		Catalog.Clear(); byId.Clear(); ResetCaches();
		Add("flight", "Voar", 1, FlightTools.ToggleFlight, () => FlightTools.CanUse, () => FlightTools.Flying, "F6");
		Add("walls", "Atravessar", 2, FlightTools.ToggleWalls, () => FlightTools.CanUse, () => FlightTools.ThroughWalls, "F7");
		AddOption("energy", "Fôlego infinito", 3, HostTools.PersonalOption.Energy);
		AddOption("strength", "Superforça", 6, HostTools.PersonalOption.Strength);
		AddOption("invisible", "Invisível à IA", 7, HostTools.PersonalOption.Invisible);
		AddOption("invincible", "Invencível", 4, HostTools.PersonalOption.Invincible);
		Add("skin", "Copiar aparência", 8, () => { SkinCopy.CopyLookedAt(); RuntimeSupport.Status = SkinCopy.Status; }, () => RuntimeSupport.LocalPlayer, null, "F10");
		AddPage("spawn", "Criar itens", 10, 2, true);
		AddPage("players", "Jogadores", 9, 3, true);
		AddPage("shopping", "Planejar compras", 10, 8, false);
		AddPage("cart", "Carrinhos", 11, 10, true);
		AddPage("appearance", "Aparência salva", 8, 4, false);
		AddPage("settings", "Ajustes", 12, 14, false);
		// Strength and invisible are flagged host-only after creation; `AddOption` already gave
		// them the host hint.
		foreach (ActionItem item in Catalog)
			if (item.Id == "strength" || item.Id == "invisible") item.HostOnly = true;
		// `byId` must be filled before the `Read` calls below, since `Read` keeps only ids it
		// contains.
		foreach (ActionItem item in Catalog) byId[item.Id] = item;
		// Rewrites the stored values in normalised form: unknown and repeated ids are dropped and
		// the lists are cut to six and eight. For example, "flight,foo,flight,skin" becomes
		// "flight,skin".
		favorites.Value = Pack(Read(favorites.Value), 6);
		recent.Value = Pack(Read(recent.Value), 8);
		EnsurePreferences();
	}

	static void Add(string id, string title, int icon, Action run, Func<bool> allowed, Func<bool> active, string hint)
	{ Catalog.Add(new ActionItem { Id = id, Title = title, Icon = icon, Execute = run, Available = allowed, Active = active, Page = -1, Hint = hint }); }

	static void AddOption(string id, string title, int icon, HostTools.PersonalOption option)
	{
		Add(id, title, icon, () => HostTools.ToggleOption(option), () => HostTools.CanChange(option),
			() => HostTools.OptionValue(option), option is HostTools.PersonalOption.Strength or HostTools.PersonalOption.Invisible ? "Só anfitrião" : "");
	}

	/// <summary>
	/// Host pages are gated twice: by `HostOnly` in `Visible` and by `Available`, which checks
	/// `IsHost` on each call.
	/// </summary>
	static void AddPage(string id, string title, int icon, int page, bool host)
	{ Catalog.Add(new ActionItem { Id = id, Title = title, Icon = icon, Page = page, HostOnly = host, Available = () => !host || RuntimeSupport.IsHost, Hint = host ? "Só anfitrião" : "Abrir" }); }

	static IEnumerable<string> Read(string text)
	{
		HashSet<string> seen = new(StringComparer.Ordinal);
		// Yields known ids in stored order, keeping only the first occurrence of each; null text
		// is treated as empty.
		foreach (string id in (text ?? "").Split(',')) if (byId.ContainsKey(id) && seen.Add(id)) yield return id;
	}

	static void EnsurePreferences()
	{
		// Before `Initialize` or after `Shutdown` the entries are null and both lists read as
		// empty.
		string favoriteValue = favorites == null ? "" : favorites.Value, recentValue = recent == null ? "" : recent.Value;
		// The ordinal text comparison means parsing only happens after the config value changes,
		// whichever code changed it.
		if (!string.Equals(favoriteValue, favoriteText, StringComparison.Ordinal))
		{
			favoriteText = favoriteValue;
			favoriteOrder = Read(favoriteValue).ToArray();
			favoriteSet.Clear();
			foreach (string id in favoriteOrder)
				favoriteSet.Add(id);
		}
		if (!string.Equals(recentValue, recentText, StringComparison.Ordinal))
		{
			recentText = recentValue;
			recentOrder = Read(recentValue).ToArray();
		}
	}

	static void ResetCaches()
	{
		// Null rather than empty, so the next check always reparses, even when a stored value is
		// empty.
		recentText = favoriteText = null;
		favoriteOrder = recentOrder = Array.Empty<string>();
		favoriteSet.Clear(); itemBuffer.Clear(); homeBuffer.Clear(); homeResult = Array.Empty<ActionItem>();
		for (int i = 0; i < itemResults.Length; i++) itemResults[i] = Array.Empty<ActionItem>();
	}

	/// <summary>
	/// Returns the earlier array when it holds the same items by reference in the same order, so
	/// unchanged results allocate nothing.
	/// </summary>
	static ActionItem[] ReuseResult(ActionItem[] previous, List<ActionItem> next)
	{
		bool same = previous.Length == next.Count;
		if (same)
			for (int i = 0; i < previous.Length; i++) if (!ReferenceEquals(previous[i], next[i])) { same = false; break; }
		return same ? previous : next.ToArray();
	}

	static string Pack(IEnumerable<string> ids, int max) => string.Join(",", ids.Take(max).ToArray());
	internal static bool IsFavorite(string id) { EnsurePreferences(); return favorites != null && favoriteSet.Contains(id); }
	/// <summary>
	/// Works on the parsed order, so unknown and duplicate ids are already gone. For example,
	/// toggling skin on "flight,skin,spawn" gives "flight,spawn", while adding a seventh id is
	/// refused with a status message and leaves the config untouched.
	/// </summary>
	internal static void ToggleFavorite(string id)
	{
		EnsurePreferences();
		List<string> values = new(favoriteOrder);
		if (values.Contains(id)) values.Remove(id);
		else if (values.Count >= 6) { RuntimeSupport.Status = "Seis favoritos: remova um para fixar outro."; return; }
		else values.Add(id);
		favorites.Value = Pack(values, 6);
		RuntimeSupport.Status = values.Contains(id) ? "Atalho fixado nos favoritos." : "Atalho removido dos favoritos.";
	}

	internal static ActionItem[] Items(int mode)
	{
		EnsurePreferences();
		itemBuffer.Clear();
		// Any mode other than 0 or 1 uses slot 2 and the recent order.
		int cache = mode == 0 ? 0 : mode == 1 ? 1 : 2;
		if (mode == 0)
		{
			foreach (ActionItem item in Catalog)
				if (Visible(item)) { itemBuffer.Add(item); if (itemBuffer.Count == 9) break; }
		}
		else
		{
			foreach (string id in mode == 1 ? favoriteOrder : recentOrder)
				if (byId.TryGetValue(id, out var item) && Visible(item)) itemBuffer.Add(item);
		}
		return itemResults[cache] = ReuseResult(itemResults[cache], itemBuffer);
	}

	internal static bool Visible(ActionItem item) => !item.HostOnly || RuntimeSupport.IsHost;

	internal static ActionItem[] HomeItems()
	{
		EnsurePreferences();
		homeBuffer.Clear();
		// Favourites come first, then the fallbacks, until three items are chosen. For example, a
		// non-host with favourites "flight,spawn" gets flight (spawn is host-only), then skin and
		// energy if both are available, because the fallback flight is skipped as a duplicate.
		foreach (string id in favoriteOrder) { AddHomeItem(id); if (homeBuffer.Count == 3) break; }
		if (homeBuffer.Count < 3)
			foreach (string id in FallbackIds)
			{
				AddHomeItem(id);
				if (homeBuffer.Count == 3) break;
			}
		return homeResult = ReuseResult(homeResult, homeBuffer);
	}

	static void AddHomeItem(string id)
	{
		// Unlike `Items`, the home list also requires `Available` and skips items already added.
		if (byId.TryGetValue(id, out var item) && Visible(item) && item.Available() && !homeBuffer.Contains(item))
			homeBuffer.Add(item);
	}

	internal static int Run(ActionItem item, int page)
	{
		// Rejected actions are not recorded as recent.
		if (!Visible(item) || !item.Available()) { RuntimeSupport.Status = "Ação indisponível neste momento."; return page; }
		EnsurePreferences();
		// Moves the id to the front and keeps eight: "skin,flight,energy" becomes
		// "flight,skin,energy" after running flight. This is written before `Execute`, so the
		// action is recorded even if it then fails inside `Safe`.
		recent.Value = Pack(new[] { item.Id }.Concat(recentOrder.Where(id => id != item.Id)), 8);
		if (item.Execute != null) RuntimeSupport.Safe(item.Execute);
		// Page entries navigate to their page, and plain actions keep the caller's page.
		return item.Page < 0 ? page : item.Page;
	}

	internal static void Shutdown()
	{
		Catalog.Clear(); byId.Clear(); ResetCaches();
		// After this, `Run` and `ToggleFavorite` need `Initialize` again, since they write to
		// these entries.
		recent = null; favorites = null;
	}

	internal static void DrawManager(bool open = false)
	{
		// Passing `open` skips the foldout and always draws the list.
		if (!open && !HudTheme.Foldout("quick.manage", "Organizar favoritos", false)) return;
		HudTheme.Hint("Até seis favoritos. Os três primeiros disponíveis aparecem no Início.");
		EnsurePreferences();
		foreach (ActionItem item in Catalog)
			if (Visible(item))
			{
				bool favorite = IsFavorite(item.Id);
				// The toggle returns the new state, so a difference means the user clicked it.
				if (HudTheme.Toggle(favorite, item.Title, null, true) != favorite) ToggleFavorite(item.Id);
			}
	}
}

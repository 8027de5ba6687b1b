// Stand-in for the game's level assets (Level, LevelValuables) and its localization assets (LocalizationManager, LocaleAsset, LocalizedAsset).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>
/// A level kind. Everything LevelGenerator builds comes from here: the start room (truck), the modules placed in a row,
/// extraction points, valuables (from ValuablePresets), items, carts, enemies and shop items, each by resource path.
/// </summary>
public class Level : ScriptableObject
{
    public string NarrativeName = "";
    public LocalizedAsset NarrativeNameLocalized;
    public string ResourcePath = "";
    /// <summary>Start room prefab (the truck in a run level); holds SpawnPoints, the TruckSafetySpawnPoint and a truck LevelPoint.</summary>
    public string StartRoomPath = "";
    /// <summary>One module per entry, placed after the start room along +X, ModuleSpacing apart.</summary>
    public List<string> ModulePaths = new List<string>();
    public float ModuleSpacing = 12f;
    public string ExtractionPointPath = "";
    public int ExtractionPointAmount;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
    public int ValuableAmount;
    public List<string> ItemPaths = new List<string>();
    public List<string> CartPaths = new List<string>();
    public int EnemyAmount;
    /// <summary>Priced items placed in the start room (shop levels).</summary>
    public List<string> ShopItemPaths = new List<string>();
}

/// <summary>Valuable prefabs of a level, by size class.</summary>
public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();

    public IEnumerable<PrefabRef> All()
    {
        foreach (List<PrefabRef> list in new[] { tiny, small, medium, big, wide, tall, veryTall })
            foreach (PrefabRef prefab in list)
                if (prefab != null && prefab.IsValid()) yield return prefab;
    }
}

/// <summary>A text with one translation per locale code.</summary>
public class LocalizedAsset : ScriptableObject
{
    public readonly Dictionary<string, string> texts = new Dictionary<string, string>();

    public LocalizedAsset Set(string localeCode, string text) { texts[localeCode] = text; return this; }
    public bool ExistsForLocale(Locale locale) => locale && texts.ContainsKey(locale.Identifier.Code);
    public string GetLocalizedString(Locale locale) => locale && texts.TryGetValue(locale.Identifier.Code, out string text) ? text : "";
}

/// <summary>A language the game ships, pointing at the Localization package's locale.</summary>
public class LocaleAsset : ScriptableObject
{
    public Locale LocaleReference;
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    /// <summary>Locale code → asset.</summary>
    public Dictionary<string, LocaleAsset> Locales = new Dictionary<string, LocaleAsset>();

    void Awake()
    {
        instance = this;
        if (LocalizationSettings.AvailableLocales == null) return;
        foreach (Locale locale in LocalizationSettings.AvailableLocales.Locales)
        {
            if (!locale || Locales.ContainsKey(locale.Identifier.Code)) continue;
            LocaleAsset asset = ScriptableObject.CreateInstance<LocaleAsset>();
            asset.name = locale.Identifier.Code;
            asset.LocaleReference = locale;
            Locales[locale.Identifier.Code] = asset;
        }
    }
}

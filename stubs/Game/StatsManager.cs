// Stand-in for the game's StatsManager: run statistics, per-player upgrades, purchased items and the save files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public class SaveFolder
    {
        public string name;
        public bool isValid;
        public List<string> backups = new List<string>();
    }

    public static StatsManager instance;

    // The 22 native groups; every one is also listed in dictionaryOfDictionaries (same instances).
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    public Dictionary<string, int> itemsUpgradesPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemBatteryUpgrades = new Dictionary<string, int>();
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleClimb = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleWings = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeCrouchRest = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeDeathHeadBattery = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeMapPlayerCount = new Dictionary<string, int>();
    public Dictionary<string, int> playerHasCrown = new Dictionary<string, int>();
    /// <summary>Purchased item instances "Item Name/n" → index of the item in itemDictionary.</summary>
    public Dictionary<string, int> item = new Dictionary<string, int>();
    public Dictionary<string, int> itemStatBattery = new Dictionary<string, int>();

    /// <summary>Per-player inventory spots (Steam id → item key hash, -1 = empty); not part of the synced groups.</summary>
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();
    public Dictionary<string, string> playerNames = new Dictionary<string, string>();

    public SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>();
    /// <summary>Every item the game knows, by item name.</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    public bool statsSynced;
    public int latestSaveVersion = 1;
    public List<GameManager.LobbyTypes> savedLobbyTypes = new List<GameManager.LobbyTypes> { GameManager.LobbyTypes.Private };
    public string saveFileCurrent = "";
    public string teamName = "Team";
    public bool teamNameChanged;
    public string dateAndTime = "";
    public float timePlayed;
    /// <summary>The ES3 password of the native save files.</summary>
    string totallyNormalString = "sfm-stand-in-save-key";

    public static readonly string[] RunStatKeys = { "level", "currency", "lives", "chargingStationCharge", "chargingStationChargeTotal", "totalHaul" };

    void Awake()
    {
        instance = this;
        foreach (var field in GroupFields()) dictionaryOfDictionaries[field.Name] = (Dictionary<string, int>)field.GetValue(this);
        ResetRunStats();
    }

    void Update()
    {
        if (!SemiFunc.MenuLevel()) timePlayed += Time.deltaTime;
        // The master (or a single player) holds the stats itself: they are in sync once a run level is playing.
        if (!statsSynced && !SemiFunc.MenuLevel() && SemiFunc.IsMasterClientOrSingleplayer()) statsSynced = true;
    }

    static IEnumerable<System.Reflection.FieldInfo> GroupFields() =>
        typeof(StatsManager).GetFields().Where(f => f.FieldType == typeof(Dictionary<string, int>) && !f.Name.StartsWith("playerInventorySpot", StringComparison.Ordinal));

    void ResetRunStats()
    {
        runStats["level"] = 0;
        runStats["currency"] = 0;
        runStats["lives"] = 3;
        runStats["chargingStationCharge"] = 1;
        runStats["chargingStationChargeTotal"] = 100;
        runStats["totalHaul"] = 0;
    }

    /// <summary>Empties every group in place (references stay valid) and restores the run defaults.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        foreach (Dictionary<string, int> group in dictionaryOfDictionaries.Values) group?.Clear();
        playerInventorySpot1.Clear(); playerInventorySpot2.Clear(); playerInventorySpot3.Clear();
        ResetRunStats();
        teamNameChanged = false;
        timePlayed = 0f;
        statsSynced = false;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            if (player && !string.IsNullOrEmpty(player.steamID)) PlayerAdd(player.steamID, player.playerName);
    }

    // ---- players and run ----
    /// <summary>Registers a player: a name and default entries in every player group and inventory spot.</summary>
    public void PlayerAdd(string _steamID, string _playerName)
    {
        if (string.IsNullOrEmpty(_steamID)) return;
        playerNames[_steamID] = _playerName ?? "";
        foreach (KeyValuePair<string, Dictionary<string, int>> group in dictionaryOfDictionaries)
            if (group.Key.StartsWith("player", StringComparison.Ordinal) && group.Value != null && !group.Value.ContainsKey(_steamID))
                group.Value[_steamID] = group.Key == "playerHealth" ? 100 : 0;
        foreach (Dictionary<string, int> spot in new[] { playerInventorySpot1, playerInventorySpot2, playerInventorySpot3 })
            if (!spot.ContainsKey(_steamID)) spot[_steamID] = -1;
    }

    public int GetRunStatCurrency() => runStats.TryGetValue("currency", out int value) ? value : 0;
    public int GetRunStatLevel() => runStats.TryGetValue("level", out int value) ? value : 0;
    public void SetRunStatSet(string _key, int _value) { runStats[_key] = _value; }
    public void AddRunStat(string _key, int _value) { runStats.TryGetValue(_key, out int value); runStats[_key] = value + _value; }

    /// <summary>Position of the item in itemDictionary (the value the "item" group stores), or -1.</summary>
    public int GetIndexThatHoldsThisItemFromItemDictionary(string _itemName)
    {
        int index = 0;
        foreach (string key in itemDictionary.Keys)
        {
            if (key == _itemName) return index;
            index++;
        }
        return -1;
    }

    /// <summary>Records a bought item: counters and a new instance "Name/n" in the item group.</summary>
    public string ItemPurchase(string _itemName)
    {
        itemsPurchased.TryGetValue(_itemName, out int bought); itemsPurchased[_itemName] = bought + 1;
        itemsPurchasedTotal.TryGetValue(_itemName, out int total); itemsPurchasedTotal[_itemName] = total + 1;
        int n = 1;
        while (item.ContainsKey(_itemName + "/" + n)) n++;
        string key = _itemName + "/" + n;
        item[key] = GetIndexThatHoldsThisItemFromItemDictionary(_itemName);
        return key;
    }

    // ---- save files ----
    static string SaveRoot => Path.Combine(Application.persistentDataPath, "saves");
    static string SavePath(string name) => Path.Combine(SaveRoot, name, name + ".es3");
    ES3Settings FileSettings(string path) => new ES3Settings(path, ES3.EncryptionType.AES, totallyNormalString);

    /// <summary>A new campaign: empty stats and a new save folder written at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate()
    {
        ResetAllStats();
        teamName = "Team";
        saveFileCurrent = "REPO_SAVE_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
        SaveGame(saveFileCurrent);
    }

    public void SaveFileSave()
    {
        if (!string.IsNullOrEmpty(saveFileCurrent)) SaveGame(saveFileCurrent);
    }

    /// <summary>Writes saves/&lt;name&gt;/&lt;name&gt;.es3 (AES); the previous file becomes &lt;name&gt;_BACKUP1.es3 (up to 3 backups).</summary>
    public void SaveGame(string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || Path.GetFileName(fileName) != fileName) throw new ArgumentException("Invalid save name: " + fileName);
        string path = SavePath(fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (File.Exists(path))
        {
            for (int i = 3; i >= 1; i--)
            {
                string source = i == 1 ? path : BackupPath(fileName, i - 1);
                if (File.Exists(source)) File.Copy(source, BackupPath(fileName, i), true);
            }
        }
        dateAndTime = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        runStats["level"] = RunManager.instance ? RunManager.instance.levelsCompleted : GetRunStatLevel();
        var settings = new ES3Settings(path, ES3.Location.Cache) { encryptionType = ES3.EncryptionType.AES, encryptionPassword = totallyNormalString };
        ES3.Save("teamName", teamName, settings);
        ES3.Save("teamNameChanged", teamNameChanged, settings);
        ES3.Save("dateAndTime", dateAndTime, settings);
        ES3.Save("timePlayed", timePlayed, settings);
        ES3.Save("playerNames", new Dictionary<string, string>(playerNames), settings);
        var groups = new Dictionary<string, Dictionary<string, int>>();
        foreach (KeyValuePair<string, Dictionary<string, int>> group in dictionaryOfDictionaries)
            if (group.Value != null) groups[group.Key] = new Dictionary<string, int>(group.Value);
        ES3.Save("dictionaryOfDictionaries", groups, settings);
        ES3.Save("saveVersion", latestSaveVersion, settings);
        ES3.StoreCachedFile(settings);
        saveFileCurrent = fileName;
    }

    static string BackupPath(string name, int n) => Path.Combine(SaveRoot, name, name + "_BACKUP" + n + ".es3");

    /// <summary>Reads a save (or, if it can't be read, its backups in order) into the stats. Unknown groups are kept.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName, List<string> backupList)
    {
        var candidates = new List<string> { SavePath(fileName) };
        if (backupList != null) foreach (string backup in backupList) candidates.Add(Path.IsPathRooted(backup) ? backup : Path.Combine(SaveRoot, fileName, backup.EndsWith(".es3") ? backup : backup + ".es3"));
        Exception failure = null;
        foreach (string path in candidates)
        {
            try { Apply(FileSettings(path)); saveFileCurrent = fileName; return; }
            catch (Exception ex) { failure = ex; }
        }
        throw new IOException("Save \"" + fileName + "\" could not be loaded.", failure);
    }

    void Apply(ES3Settings settings)
    {
        var groups = ES3.Load<Dictionary<string, Dictionary<string, int>>>("dictionaryOfDictionaries", settings);
        string loadedTeam = ES3.Load("teamName", "Team", settings);
        var names = ES3.Load("playerNames", new Dictionary<string, string>(), settings);
        foreach (Dictionary<string, int> group in dictionaryOfDictionaries.Values) group?.Clear();
        foreach (KeyValuePair<string, Dictionary<string, int>> group in groups)
        {
            if (!dictionaryOfDictionaries.TryGetValue(group.Key, out Dictionary<string, int> target) || target == null)
                dictionaryOfDictionaries[group.Key] = target = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> pair in group.Value) target[pair.Key] = pair.Value;
        }
        foreach (string key in RunStatKeys) if (!runStats.ContainsKey(key)) runStats[key] = key == "lives" ? 3 : 0;
        teamName = loadedTeam;
        teamNameChanged = ES3.Load("teamNameChanged", false, settings);
        timePlayed = ES3.Load("timePlayed", 0f, settings);
        dateAndTime = ES3.Load("dateAndTime", "", settings);
        playerNames.Clear();
        foreach (KeyValuePair<string, string> pair in names) playerNames[pair.Key] = pair.Value;
        if (RunManager.instance) RunManager.instance.levelsCompleted = GetRunStatLevel();
    }

    /// <summary>Lists the save folders (dot-folders are staging and skipped); a folder is valid when its main file reads.</summary>
    public Task<List<SaveFolder>> SaveFileGetAllAsync()
    {
        string root = SaveRoot;
        string password = totallyNormalString;
        return Task.Run(() =>
        {
            var folders = new List<SaveFolder>();
            if (!Directory.Exists(root)) return folders;
            foreach (string directory in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(directory);
                if (name.StartsWith(".", StringComparison.Ordinal)) continue;
                var folder = new SaveFolder { name = name };
                string main = Path.Combine(directory, name + ".es3");
                try { folder.isValid = File.Exists(main) && ES3.KeyExists("dictionaryOfDictionaries", new ES3Settings(main, ES3.EncryptionType.AES, password)); }
                catch { folder.isValid = false; }
                foreach (string file in Directory.GetFiles(directory, name + "_BACKUP*.es3").OrderBy(f => f, StringComparer.Ordinal))
                    folder.backups.Add(Path.GetFileNameWithoutExtension(file));
                folders.Add(folder);
            }
            return folders;
        });
    }

    public string SaveFileGetTeamName(string _fileName) => ES3.Load<string>("teamName", FileSettings(SavePath(_fileName)));

    public int SaveFileGetRunLevel(string _fileName)
    {
        var groups = ES3.Load<Dictionary<string, Dictionary<string, int>>>("dictionaryOfDictionaries", FileSettings(SavePath(_fileName)));
        return groups.TryGetValue("runStats", out var run) && run.TryGetValue("level", out int level) ? level : 0;
    }

    /// <summary>Deletes a save folder (a lost run).</summary>
    public void SaveFileDelete(string _fileName)
    {
        if (string.IsNullOrEmpty(_fileName) || Path.GetFileName(_fileName) != _fileName) return;
        string folder = Path.Combine(SaveRoot, _fileName);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        if (saveFileCurrent == _fileName) saveFileCurrent = "";
    }
}

// The start: does BepInEx's and the game's part for the plug-in. It boots the game stand-in, creates the Plugin
// component as BepInEx's chain-loader does, runs frames and passes on a player's keys, clicks and typed text, and
// plays the other players' and the world's part, read one command a line from standard input. The tests drive the
// plug-in through the same Session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameStandIn;
using Photon.Pun;
using Photon.Pun.StandIn;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace RepoGeral.Example
{
    /// <summary>
    /// Holds one running game with the plug-in loaded. As a log listener it collects every BepInEx
    /// log line, and Run turns one text command into input, frames or events that seem to come from
    /// remote players.
    /// </summary>
    public sealed class Session : ILogListener
    {
        /// <summary>
        /// Every formatted log event since construction, appended by LogEvent in arrival order, so
        /// tests can inspect it after a Run call.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        public Plugin Plugin { get; private set; }
        public string Root { get; }
        /// <summary>
        /// Read on each log event, so changing it later affects only the lines that follow; the
        /// engine's echo is set only once, from the constructor argument.
        /// </summary>
        public bool Echo { get; set; }

        /// <summary>A fresh game under <paramref name="root"/>, in the main menu unless told otherwise, with the plug-in loaded.</summary>
        public Session(string root, bool echo = true, Action<Session> beforePlugin = null)
        {
            // Resolved against the current directory once, so Root stays fixed even if the working
            // directory changes later.
            Root = Path.GetFullPath(root); Echo = echo;
            Paths.SetRoot(Root);
            Chainloader.Reset();
            // Listeners from earlier Sessions and the console listener are removed before this one
            // is added, so a second Session in one process doesn't record or print every line
            // twice; ToList copies each set first because the collection changes inside the loop.
            foreach (ILogListener old in BepInEx.Logging.Logger.Listeners.OfType<Session>().ToList()) BepInEx.Logging.Logger.Listeners.Remove(old);
            foreach (ILogListener console in BepInEx.Logging.Logger.Listeners.OfType<ConsoleLogListener>().ToList()) BepInEx.Logging.Logger.Listeners.Remove(console);
            BepInEx.Logging.Logger.Listeners.Add(this);
            Engine.EchoLog = echo;
            // The game boots and sits in the main menu before the plug-in exists; beforePlugin
            // runs in between, so a caller can change that starting state first.
            GameHost.Boot(Path.Combine(Root, "game"));
            GameHost.MainMenu();
            beforePlugin?.Invoke(this);
            // The plug-in lives as a component on a manager object kept across scene loads and is
            // registered with Chainloader; LoadPlugin later adds its components to this same
            // object.
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Chainloader.ManagerObject = manager;
            Plugin = manager.AddComponent<Plugin>();
            Chainloader.Register(Plugin);
            // One frame runs before the constructor returns, so the plug-in has already been
            // through a frame when the first command arrives.
            Engine.Frame();
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            string line = e.ToString();
            Log.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        /// <summary>
        /// Required because ILogListener is disposable; nothing is held, and the listener stays
        /// registered until a later Session removes it.
        /// </summary>
        public void Dispose() { }

        /// <summary>Runs one command line and returns what it prints (besides the log).</summary>
        public string Run(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # print nothing.
            if (line.Length == 0 || line.StartsWith("#")) return "";
            int space = line.IndexOf(' ');
            // The verb is the text up to the first space, lower-cased, so the verb itself is
            // case-insensitive; rest keeps its case because guest and object names are matched as
            // written.
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant(), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                // Example: "frames" runs one frame and "frames 30" runs thirty; non-numeric text
                // throws FormatException, which Main prints as an error line.
                case "frames": Engine.Frames(rest.Length == 0 ? 1 : int.Parse(rest)); return "";
                // Every input command runs one frame afterwards so the plug-in sees the change;
                // hold and release let a key stay down across several frames.
                case "key": InputHost.Tap(ParseKey(rest)); Engine.Frame(); return "";
                case "hold": InputHost.Press(ParseKey(rest)); Engine.Frame(); return "";
                case "release": InputHost.Release(ParseKey(rest)); Engine.Frame(); return "";
                case "click":
                {
                    // A trailing " #n" picks the n-th control with that label: "click Salvar #2"
                    // finds hash 6, n 2, clicks occurrence 1 of "Salvar"; without a valid number
                    // the whole text is the label.
                    int occurrence = 0, hash = rest.LastIndexOf(" #", StringComparison.Ordinal);
                    if (hash > 0 && int.TryParse(rest.Substring(hash + 2), out int n)) { occurrence = n - 1; rest = rest.Substring(0, hash); }
                    GuiHost.Click(rest, occurrence); Engine.Frame();
                    return string.IsNullOrEmpty(GuiHost.LastClickResult) ? "" : "click: " + GuiHost.LastClickResult;
                }
                case "type": GuiHost.Type(rest); Engine.Frame(); return string.IsNullOrEmpty(GuiHost.LastTypeResult) ? "" : "type: " + GuiHost.LastTypeResult;
                case "slide":
                {
                    int cut = rest.LastIndexOf(' ');
                    // The value is the last word, parsed with the invariant culture so "0.75"
                    // reads the same on any locale; "slide Volume 0.75" slides "Volume" to 0.75.
                    GuiHost.Slide(rest.Substring(0, cut), float.Parse(rest.Substring(cut + 1), System.Globalization.CultureInfo.InvariantCulture)); Engine.Frame();
                    return string.IsNullOrEmpty(GuiHost.LastSlideResult) ? "" : "slide: " + GuiHost.LastSlideResult;
                }
                case "hover": GuiHost.Hover(rest.Length == 0 ? null : rest); Engine.Frame(); return "";
                case "screen": return string.Join(Environment.NewLine, GuiHost.ScreenText);
                case "controls": return GuiHost.Dump();
                case "menu": GameHost.MainMenu(); return "";
                case "lobbymenu": GameHost.LobbyMenu(); return "";
                case "lobby": case "truck": GameHost.Truck(); return "";
                case "level": GameHost.Level(); return "";
                case "shop": GameHost.Shop(); return "";
                case "arena": GameHost.Arena(); return "";
                case "host":
                {
                    // A last word "public" makes the room public and is cut from the name: "host
                    // Minha sala public" gives "Minha sala"; "host public" leaves an empty name,
                    // so "Sala" is used.
                    bool isPublic = rest == "public" || rest.EndsWith(" public");
                    string name = isPublic ? rest.Substring(0, rest.Length - "public".Length).Trim() : rest;
                    GameHost.HostRoom(name.Length == 0 ? "Sala" : name, isPublic); return "";
                }
                case "guest": GameHost.AddGuest(rest); Engine.Frame(); return "";
                case "leave": GameHost.RemoveGuest(rest); Engine.Frame(); return "";
                case "walk":
                {
                    string[] w = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Missing numbers fall back to 0.1, 0, 0 and a count of 6; "walk Ana 0 0 2"
                    // passes (0, 0, 2) and 6, and a fourth value of 6.9 is cut to 6 by the int
                    // cast.
                    float At(int i, float otherwise) => w.Length > i ? float.Parse(w[i], System.Globalization.CultureInfo.InvariantCulture) : otherwise;
                    GameHost.MoveGuest(w[0], new Vector3(At(1, 0.1f), At(2, 0f), At(3, 0f)), (int)At(4, 6)); return "";
                }
                // An unknown name throws through GuestNamed rather than creating a guest.
                case "mute": GuestNamed(rest).LinksVoice = false; return "";
                case "stall":
                {
                    // AutoReport takes the value of off: "stall Ana" sets it false, "stall Ana
                    // off" sets it true; an unknown name adds the guest first.
                    bool off = rest.EndsWith(" off");
                    if (off) rest = rest.Substring(0, rest.Length - 4);
                    (GameHost.FindGuest(rest) ?? GameHost.AddGuest(rest)).AutoReport = off; Engine.Frame(); return "";
                }
                case "extract":
                {
                    // The trailing number is 1-based and defaults to 1: "extract Ana 2" uses list
                    // index 1; the request arrives as an RPC from that guest's player with the
                    // point's view id.
                    int n = TakeNumber(ref rest) ?? 1;
                    GameObject point = RoundDirector.instance.extractionPointList[n - 1];
                    PhotonHost.ReceiveRpc(GuestNamed(rest).Player, RoundDirector.instance.photonView, "RequestExtractionPointActivationRPC", point.GetComponent<PhotonView>().ViewID);
                    Engine.Frame(); return "";
                }
                case "equip":
                {
                    // "equip Ana Lanterna 2": TakeNumber takes the slot 2, the first word is the
                    // guest, the remainder names the object; the RPC carries slot index 1 and the
                    // guest's grabber view id.
                    int spot = TakeNumber(ref rest) ?? 1, cut = rest.IndexOf(' ');
                    Guest guest = GuestNamed(rest.Substring(0, cut));
                    var item = Find(rest.Substring(cut + 1)).GetComponentInParent<ItemEquippable>();
                    if (!item) return "equip: " + rest.Substring(cut + 1) + " is not an item for a slot";
                    PhotonHost.ReceiveRpc(guest.Player, item.photonView, "RequestEquipRPC", spot - 1, guest.Avatar.physGrabber.photonView.ViewID);
                    Engine.Frame(); return "";
                }
                case "hit":
                {
                    int? amount = TakeNumber(ref rest);
                    // "me" is the local avatar. Checks run player, then monster, then valuable, so
                    // a target under several parents is treated as the first that matches.
                    Transform target = rest == "me" ? PlayerAvatar.instance.transform : Find(rest);
                    PlayerAvatar player = target.GetComponentInParent<PlayerAvatar>();
                    EnemyParent enemy = target.GetComponentInParent<EnemyParent>();
                    var impacts = target.GetComponentInParent<PhysGrabObjectImpactDetector>();
                    if (player)
                    {
                        // A player takes the amount, default 10, and then tumbles.
                        player.playerHealth.HurtOther(amount ?? 10, player.transform.position, false, -1);
                        player.tumble.TumbleSet(true, false, false);
                    }
                    else if (enemy) enemy.GetComponentInChildren<EnemyHealth>(true).Hurt(amount ?? 10, target.position - PlayerAvatar.instance.transform.position);
                    else if (impacts && impacts.valuableObject) impacts.Break(amount ?? impacts.valuableObject.dollarValueCurrent, target.position, 3);
                    else return "hit: " + rest + " is neither a player, a monster nor a valuable";
                    Engine.Frame(); return "";
                }
                // No cause means ClientTimeout; otherwise the name is parsed case-insensitively,
                // and an unknown name throws.
                case "disconnect": PhotonHost.DropConnection(rest.Length == 0 ? DisconnectCause.ClientTimeout : Enum.Parse<DisconnectCause>(rest, true)); Engine.Frame(); return "";
                case "plugin": LoadPlugin(rest); Engine.Frame(); return "";
                case "look": PlayerController.instance.AimAt(Find(rest).position); Engine.Frame(); return "";
                case "grab":
                {
                    var target = Find(rest).GetComponentInParent<PhysGrabObject>();
                    if (!target) return "grab: " + rest + " is not an object";
                    PlayerController.instance.AimAt(target.transform.position);
                    // Both the mouse button and the grabber are set after aiming, so input and
                    // grab state agree; drop undoes both.
                    InputHost.MousePress(0); PlayerAvatar.instance.physGrabber.GrabObject(target); Engine.Frame(); return "";
                }
                case "drop": InputHost.MouseRelease(0); PlayerAvatar.instance.physGrabber.ReleaseObject(-1, 0.1f); Engine.Frame(); return "";
                case "mouseclick": InputHost.MouseClick(rest.Length == 0 ? 0 : int.Parse(rest)); Engine.Frame(); return "";
                // "press text ..." types into a game pop-up and anything else clicks a game-menu
                // button; a false result is reported instead of thrown.
                case "press": { bool done = rest.StartsWith("text ") ? MenuHost.Type(rest.Substring(5)) : MenuHost.Click(rest); Engine.Frame(); return done ? "" : "press: no enabled game-menu button or pop-up for " + rest; }
                case "menutext": return string.Join(Environment.NewLine, MenuHost.Texts());
                case "room":
                {
                    string[] parts = rest.Split(' ');
                    // The last two words are the two numbers for MakeRoomInfo and everything
                    // before them is the name: "room Sala dos amigos 2 6" gives "Sala dos amigos",
                    // 2 and 6.
                    PhotonHost.PublicRooms.Add(PhotonHost.MakeRoomInfo(string.Join(" ", parts, 0, parts.Length - 2), int.Parse(parts[parts.Length - 2]), int.Parse(parts[parts.Length - 1])));
                    return "";
                }
                case "master":
                {
                    RunManager run = RunManager.instance;
                    if (rest.StartsWith("stats"))
                    {
                        // The master's statistics: the local groups, with its runStats values as given.
                        var groups = StatsManager.instance.dictionaryOfDictionaries.ToDictionary(g => g.Key, g => new Dictionary<string, int>(g.Value));
                        string[] pairs = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Words after "stats" are key and value pairs: "master stats currency 500
                        // level 3" sets both; a trailing key without a value fails the i + 1 test
                        // and is ignored.
                        for (int i = 1; i + 1 < pairs.Length; i += 2) groups["runStats"][pairs[i]] = int.Parse(pairs[i + 1]);
                        GameHost.ReceiveStatsFromMaster(groups); Engine.Frame(); return "";
                    }
                    // Any other word throws before any scene change; shop and arena use the first
                    // entry of their lists.
                    global::Level level = rest == "lobbymenu" ? run.levelLobbyMenu : rest == "lobby" ? run.levelLobby : rest == "shop" ? run.levelShop[0]
                        : rest == "arena" ? run.levelArena[0] : rest == "level" ? run.PickRunLevel() : throw new ArgumentException("no level " + rest);
                    GameHost.FollowMaster(level); return "";
                }
                // The kick comes from the first non-local player with that nickname; when none
                // exists, First throws.
                case "kickby": PhotonHost.ReceiveEvent(PhotonNetwork.CurrentRoom.Players.Values.First(p => !p.IsLocal && p.NickName == rest), NetworkManager.KickEventCode, null); Engine.Frame(); return "";
                // Empty output while the plug-in has not written its config file.
                case "config": return File.Exists(Plugin.Config.ConfigFilePath) ? File.ReadAllText(Plugin.Config.ConfigFilePath) : "";
                // Destroying the manager object removes the plug-in and any added by "plugin";
                // Unity finishes the destruction at the end of the frame that follows.
                case "quit": UnityEngine.Object.Destroy(Plugin.gameObject); Engine.Frame(); return "";
                default: return "unknown command: " + verb;
            }
        }

        /// <summary>As BepInEx's chain-loader does for each plug-in of its folder: a BaseUnityPlugin type with its
        /// [BepInPlugin] (here made at run time, named <paramref name="name"/>) added to the manager object and registered.</summary>
        static void LoadPlugin(string name)
        {
            // Each call builds its own run-only assembly, so every named plug-in is a distinct
            // type.
            var module = System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new System.Reflection.AssemblyName("Plugin " + name),
                System.Reflection.Emit.AssemblyBuilderAccess.Run).DefineDynamicModule("Plugin");
            var type = module.DefineType("OtherPlugin", System.Reflection.TypeAttributes.Public, typeof(BaseUnityPlugin));
            // The attribute's arguments are the name twice and version 1.0.0.
            type.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { name, name, "1.0.0" }));
            // AddComponent creates the instance, so the type needs a public parameterless
            // constructor.
            type.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
            Chainloader.Register((BaseUnityPlugin)Chainloader.ManagerObject.AddComponent(type.CreateType()));
        }

        static Guest GuestNamed(string name) => GameHost.FindGuest(name) ?? throw new ArgumentException("No guest named " + name);

        /// <summary>Takes a whole number off the end of the text, if it ends with one.</summary>
        static int? TakeNumber(ref string text)
        {
            // "Ana 2" returns 2 and leaves "Ana"; "Ana x" returns null with the text unchanged; a
            // lone "2" has no space, so nothing is taken.
            int cut = text.LastIndexOf(' ');
            if (cut < 0 || !int.TryParse(text.Substring(cut + 1), out int n)) return null;
            text = text.Substring(0, cut);
            return n;
        }

        /// <summary>
        /// Key names are matched ignoring case; an unknown name throws.
        /// </summary>
        static Key ParseKey(string name) => (Key)Enum.Parse(typeof(Key), name, true);

        /// <summary>A guest's avatar by guest name, else the first live object whose name is or contains the text.</summary>
        public static Transform Find(string name)
        {
            // A guest's name wins over object names; after that an exact name match comes before
            // the first name that contains the text, ignoring case.
            Guest guest = GameHost.FindGuest(name);
            if (guest != null && guest.Avatar) return guest.Avatar.transform;
            // No sort order is asked for, so when several names partly match, which one is
            // returned isn't fixed.
            Transform[] all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
            return all.FirstOrDefault(t => t.name == name)
                ?? all.FirstOrDefault(t => t.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new ArgumentException("Nothing named " + name);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an argument the root is example/run under the current directory.
            string root = args.Length > 0 ? args[0] : Path.Combine("example", "run");
            var session = new Session(root);
            string line;
            // Reads until end of input; a failing command prints its message and the loop goes on,
            // so one bad line doesn't end a script.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    string output = session.Run(line);
                    // Empty output prints nothing, keeping the console to log lines and real
                    // answers.
                    if (output.Length > 0) Console.WriteLine(output);
                }
                catch (Exception error) { Console.WriteLine("error: " + error.Message); }
            }
            return 0;
        }
    }
}

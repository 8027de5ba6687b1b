using System;
using System.IO;
using System.Linq;
using RepoGeral.Example;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoGeral.Tests
{
    /// <summary>A fresh game with the plug-in loaded, driven like the example: keys, clicks, typed text.</summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly Session S;
        protected PluginTest() { S = new Session(Path.Combine(Path.GetTempPath(), "repogeral-tests", Guid.NewGuid().ToString("N")), echo: false); }
        public virtual void Dispose() { try { Directory.Delete(S.Root, true); } catch (IOException) { } }

        protected string Run(params string[] lines) { string last = ""; foreach (string line in lines) last = S.Run(line); return last; }
        protected string Screen => string.Join("\n", GuiHost.ScreenText);
        protected void Click(string text, int occurrence = 1)
        {
            string result = S.Run("click " + text + (occurrence > 1 ? " #" + occurrence : ""));
            Assert.True(result.Length == 0, result);
        }
        protected bool Logged(string text) => S.Log.Any(l => l.Contains(text));
        /// <summary>Where the plug-in saves its diagnostics captures.</summary>
        protected string DiagnosticsFolder => Path.Combine(Path.GetDirectoryName(S.Plugin.Config.ConfigFilePath), "RepoGeral", "diagnosticos");
        /// <summary>In the shop: sets the balance to 50, carries the gun to the extraction point and presses its button.</summary>
        protected void BuyTheGunInTheShop() => Run("key F8", "click Buscar", "type saldo", "click Sala  ›", "type 50", "click Aplicar saldo", "key Escape",
            "frames 20", "grab Item Gun Handgun", "look Extraction Point", "hold W", "frames 80", "release W", "frames 30", "key E", "frames 200");
        /// <summary>Joins another host's public room through the game's server list and follows its master ("Host", with "Player 2") to the truck.</summary>
        protected void JoinAsGuest() => Run("room Sala 2 6", "press PUBLIC GAME", "frames 3", "press Sala  2/6", "master lobby");
    }
}

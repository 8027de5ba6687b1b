/*
 * Rearranges the lobby's player list into one or two columns through two Harmony postfixes, on
 * MenuPlayerListed.Update and MenuPageLobby.KickNavigationUpdate, which forward to a
 * LobbyRosterDriver component attached to the current lobby page. Initialize binds the setting and
 * patches once, and Tick must then be called repeatedly to create or remove the driver as the
 * setting or the page instance changes. Calculate supplies the grid sizes, Status holds a text
 * shown in the panel, and Shutdown removes the driver before unpatching.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RepoGeral
{
    public static class LobbyRoster
    {
        /// <summary>
        /// Reads the page's private listObjects field; Entries returns null if that field is not a
        /// List&lt;GameObject&gt;.
        /// </summary>
        private static readonly FieldInfo ObjectsField = AccessTools.Field(typeof(MenuPageLobby), "listObjects");

        public struct LayoutPlan
        {
            public int Columns;
            public int Rows;
            public float Scale;
            public float CellWidth;
            public float CellHeight;
            public float Gap;
            public float Width;
            public float VisibleHeight;
            public float ContentHeight;
            /// <summary>
            /// The 0.1 margin stops rounding noise from turning on scrolling when content exactly
            /// fills six rows.
            /// </summary>
            public bool Scrolls => ContentHeight > VisibleHeight + 0.1f;
        }

        private static Harmony harmony;
        private static ManualLogSource log;
        private static ConfigEntry<bool> enabled;
        private static LobbyRosterDriver driver;
        public static string Status { get; private set; }

        /// <summary>
        /// Example: 8 entries, rowWidth 200, availableWidth 300 give 2 columns, gap 14, natural
        /// width 414, scale about 0.725, 4 rows of about 23.2 each; content is padded to 6 rows, so
        /// it does not scroll, while 14 entries give 7 rows and scroll. Scale never exceeds 1 and
        /// both widths are floored at 120.
        /// </summary>
        public static LayoutPlan Calculate(int count, float rowWidth, float availableWidth)
        {
            count = Math.Max(0, count);
            rowWidth = Math.Max(120f, rowWidth);
            int columns = count > 6 ? 2 : 1;
            float gap = columns == 2 ? 14f : 0f;
            float naturalWidth = columns * rowWidth + gap;
            float scale = Math.Min(1f, Math.Max(120f, availableWidth) / naturalWidth);
            int rows = (count + columns - 1) / columns;
            float rowHeight = 32f * scale;
            return new LayoutPlan
            {
                Columns = columns,
                Rows = rows,
                Scale = scale,
                CellWidth = rowWidth * scale,
                CellHeight = rowHeight,
                Gap = gap * scale,
                Width = naturalWidth * scale,
                VisibleHeight = 6f * rowHeight,
                ContentHeight = Math.Max(6, rows) * rowHeight
            };
        }

        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            enabled = config.Bind("Sala", "ListaEmDuasColunas", true,
                "Ate 6 jogadores: uma coluna. Acima de 6: duas colunas com rolagem vertical no painel original.");
            // The setting is rebound on every call, but patching happens only once per Harmony
            // instance.
            if (harmony != null) return;

            harmony = new Harmony("br.fensavel.repogeral.lobbyroster");
            harmony.Patch(AccessTools.Method(typeof(MenuPlayerListed), "Update"),
                postfix: new HarmonyMethod(typeof(LobbyRoster), nameof(RowUpdated)));
            harmony.Patch(AccessTools.Method(typeof(MenuPageLobby), "KickNavigationUpdate"),
                postfix: new HarmonyMethod(typeof(LobbyRoster), nameof(NavigationUpdated)));
            Status = "Lista nativa: 1 coluna ate 6; 2 colunas acima de 6, com rolagem.";
        }

        public static void Tick()
        {
            if (enabled == null || !enabled.Value || !MenuPageLobby.instance)
            {
                RemoveDriver();
                return;
            }
            // Unity's object test treats a destroyed driver as false, so a replaced lobby page
            // also gets a fresh driver.
            if (!driver || driver.Page != MenuPageLobby.instance)
            {
                RemoveDriver();
                driver = MenuPageLobby.instance.gameObject.AddComponent<LobbyRosterDriver>();
                driver.Page = MenuPageLobby.instance;
                driver.Logger = log;
            }
        }

        public static void DrawPanel()
        {
            HudTheme.Section("Todo mundo à vista",
                "A lista do lobby mantém os nomes e os controles do jogo.", 9);
            if (enabled != null)
                enabled.Value = HudTheme.Toggle(enabled.Value, "Ampliar a lista do lobby",
                    "Duas colunas quando houver mais de seis pessoas.", true);
            HudTheme.Hint("Até 6: lista original. De 7 a 12: duas colunas. Acima de 12: duas colunas com rolagem.");
            if (HudTheme.Foldout("lobby.diagnostico", "Conferir a lista", false))
                HudTheme.Notice(Status);
        }

        public static void Shutdown()
        {
            RemoveDriver();
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
        }

        /// <summary>
        /// Runs after every row's Update; it does nothing while no driver exists.
        /// </summary>
        private static void RowUpdated(MenuPlayerListed __instance)
        {
            if (driver) driver.PositionRow(__instance);
        }

        private static void NavigationUpdated(MenuPageLobby __instance)
        {
            if (driver && driver.Page == __instance) driver.InvalidateRoster();
        }

        private static void RemoveDriver()
        {
            if (driver)
            {
                // The native layout is restored only while the page is still the current, active
                // instance in a loaded scene; otherwise the driver is simply destroyed.
                if (driver.Page && driver.Page == MenuPageLobby.instance &&
                    driver.Page.isActiveAndEnabled && driver.Page.gameObject.scene.isLoaded)
                    driver.RestoreNativeLayout();
                UnityEngine.Object.Destroy(driver);
            }
            // Cleared even when the driver was already destroyed, so Tick will create a new one on
            // its next call.
            driver = null;
        }

        internal static System.Collections.Generic.List<GameObject> Entries(MenuPageLobby page)
            => ObjectsField.GetValue(page) as System.Collections.Generic.List<GameObject>;

        internal static void Report(string value) => Status = value;
    }
}

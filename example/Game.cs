// The start: it does the host's part and no more. It builds the stand-in world, loads the EpicLoot
// replacement and the plug-in through the BepInEx stand-in's chainloader, then turns each line of
// standard input into what a player does, stepping game frames after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimEpicLootNoFogDestinations
{
    public sealed class Game : IDisposable
    {
        private const float FrameSeconds = 0.05f;
        private readonly List<GameObject> holders = new List<GameObject>();
        private string shown;

        public Game(bool withEpicLoot)
        {
            WorldGenerator.instance = new WorldGenerator();
            foreach (Type type in new[] { typeof(Minimap), typeof(Player), typeof(ZoneSystem), typeof(UnifiedPopup), typeof(Console) }) Add(type);
            if (withEpicLoot) Chainloader.Load(typeof(EpicLootPlugin));
            Chainloader.Load(typeof(EpicLootNoFogDestinationsPlugin));
        }

        public static void Main(string[] args)
        {
            using (Game game = new Game(Array.IndexOf(args, "--without-epicloot") < 0))
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) if (line.Trim() != "") game.Do(line.Trim());
            }
        }

        public void Do(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "explore":
                case "share":
                    Explore(Number(words[1]), Number(words[2]), Number(words[3]), words[0] == "share");
                    break;
                case "treasure":
                case "bounty":
                    Heightmap.Biome biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), words[1], true);
                    if (!Chainloader.PluginInfos.ContainsKey(EpicLootNoFogDestinationsPlugin.EpicGuid)) System.Console.WriteLine("EpicLoot is not loaded: no merchant to trade with.");
                    else if (words[0] == "treasure") Trade(Treasure(biome));
                    else Trade(Bounty(biome));
                    break;
                case "wait":
                    for (float end = Time.realtimeSinceStartup + Number(words[1]); Time.realtimeSinceStartup < end;) Frame(null);
                    break;
                case "enabled":
                    Chainloader.PluginInfos[EpicLootNoFogDestinationsPlugin.PluginGuid].Instance.Config.Bind("General", "Enabled", true, "").Value = bool.Parse(words[1]);
                    break;
                case "resetmap":
                    Minimap.instance.Reset();
                    break;
                case "popup":
                    if (UnifiedPopup.IsVisible()) UnifiedPopup.PressOk();
                    break;
                default:
                    // Typed into the console, opened first as a player does.
                    Console.instance.m_chatWindow.gameObject.SetActive(true);
                    Console.instance.TryRunCommand(line);
                    break;
            }
            Run(null);
        }

        /// <summary>
        /// Opens EpicLoot's treasure-map panel with one offer in the biome, selected.
        /// </summary>
        public TreasureMapListPanel Treasure(Heightmap.Biome biome)
        {
            TreasureMapListPanel panel = (TreasureMapListPanel)Add(typeof(TreasureMapListPanel));
            panel.Items.Add(panel.gameObject.AddComponent<TreasureMapListElement>());
            panel.Items[0].Biome = biome;
            return panel;
        }

        /// <summary>
        /// Opens EpicLoot's available-bounty panel with one offer in the biome, selected.
        /// </summary>
        public AvailableBountiesListPanel Bounty(Heightmap.Biome biome)
        {
            AvailableBountiesListPanel panel = (AvailableBountiesListPanel)Add(typeof(AvailableBountiesListPanel));
            panel.Items.Add(panel.gameObject.AddComponent<BountyListElement>());
            panel.Items[0].BountyInfo = new BountyInfo { Biome = biome, State = BountyState.Available };
            return panel;
        }

        /// <summary>
        /// Frames run while EpicLoot refreshes the main button, then the player presses it, frames
        /// run until placement ends, and the panel closes.
        /// </summary>
        public void Trade<T>(MerchantListPanel<T> panel) where T : MonoBehaviour
        {
            shown = null;
            Run(panel.MainButton);
            panel.MainButton.Press();
            Run(panel.MainButton);
            UnityEngine.Object.Destroy(panel.gameObject);
        }

        /// <summary>
        /// Frames run until no coroutine is left, a minute of game time at most, then one more, so
        /// that what finished is shown.
        /// </summary>
        public void Run(Button watched)
        {
            float end = Time.realtimeSinceStartup + 60f;
            do Frame(watched);
            while (Time.Busy && Time.realtimeSinceStartup < end);
            Frame(watched);
        }

        public void Dispose()
        {
            // Destroying the manager object destroys the plug-ins, so their OnDestroy runs.
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            Chainloader.PluginInfos.Clear();
            foreach (GameObject holder in holders) UnityEngine.Object.Destroy(holder);
        }

        private void Frame(Button watched)
        {
            Time.Step(FrameSeconds);
            if (!watched) return;
            UITooltip tip = watched.GetComponent<UITooltip>();
            string state = (watched.interactable ? "Button interactable" : "Button not interactable") + (tip && tip.m_text != "" ? ": " + tip.m_text : "");
            if (state != shown) System.Console.WriteLine(shown = state);
        }

        private Component Add(Type type)
        {
            GameObject holder = new GameObject();
            holders.Add(holder);
            return holder.AddComponent(type);
        }

        /// <summary>
        /// The player uncovers every map pixel whose centre lies within radius of (x, z), or, when
        /// shared, receives them through a shared map.
        /// </summary>
        private static void Explore(float x, float z, float radius, bool shared)
        {
            Minimap map = Minimap.instance;
            int half = map.m_textureSize / 2;
            for (int row = 0; row < map.m_textureSize; ++row)
            {
                for (int column = 0; column < map.m_textureSize; ++column)
                {
                    float dx = (column - half) * map.m_pixelSize - x, dz = (row - half) * map.m_pixelSize - z;
                    if (dx * dx + dz * dz > radius * radius) continue;
                    if (shared) map.ExploreOthers(column, row);
                    else map.Explore(column, row);
                }
            }
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}

// A small working replacement for the EpicLoot mod: its adventure merchant's treasure-map and
// bounty panels and its placement of their centres, blind to the fog. Not EpicLoot; written from
// the plug-in's callers and ApiContract.Entries, with exactly that API and what the example needs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using EpicLoot.Adventure;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.16.0")]
    public sealed class EpicLootPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
        }
    }
}

namespace EpicLoot.Adventure
{
    public enum BiomeIndexState
    {
        NotBuilt = 0,
        Ready = 2
    }

    public enum BountyState
    {
        Available,
        InProgress
    }

    public class BountyInfo
    {
        public Heightmap.Biome Biome;
        public BountyState State;
    }

    public class BountyListElement : MonoBehaviour
    {
        public BountyInfo BountyInfo;
    }

    public class TreasureMapListElement : MonoBehaviour
    {
        public bool AlreadyPurchased;

        public Heightmap.Biome Biome { get; set; }
    }

    public class AdventureSaveData
    {
    }

    public class Currencies
    {
    }

    internal static class WorldBiomeIndex
    {
        internal static BiomeIndexState State { get; private set; }

        /// <summary>
        /// Placement reads the world's biomes, so the index is ready once a world exists.
        /// </summary>
        internal static void EnsureBuilt()
        {
            State = WorldGenerator.instance != null ? BiomeIndexState.Ready : BiomeIndexState.NotBuilt;
        }

        /// <summary>
        /// Passes when the position is in the biome (if checkBiome) and its distance from the world
        /// centre lies in [minRadius, maxRadius] (if checkRadius); each refusal is counted.
        /// </summary>
        internal static bool TryCandidate(Heightmap.Biome biome, Vector2 position, float minRadius, float maxRadius, bool checkRadius, bool checkBiome, ref int rejections, out Vector3 point)
        {
            point = new Vector3(position.x, 0f, position.y);
            double radius = Math.Sqrt((double)position.x * position.x + (double)position.y * position.y);
            if ((checkBiome && WorldGenerator.instance.GetBiome(position.x, position.y, 0.02f, false) != biome) || (checkRadius && (radius < minRadius || radius > maxRadius)))
            {
                ++rejections;
                return false;
            }
            return true;
        }
    }
}

namespace EpicLoot.Adventure.Feature
{
    /// <summary>
    /// A merchant panel: the offers it lists, the selected one, and a main button that buys or
    /// accepts it.
    /// </summary>
    public abstract class MerchantListPanel<T> : MonoBehaviour where T : MonoBehaviour
    {
        public Button MainButton;
        public readonly List<T> Items = new List<T>();
        public int SelectedIndex;
        private readonly Currencies currencies = new Currencies();
        private readonly AdventureSaveData saveData = new AdventureSaveData();

        protected void Awake()
        {
            MainButton = gameObject.AddComponent<Button>();
            MainButton.onClick.Add(OnMainButtonClicked);
        }

        /// <summary>
        /// While the panel is open, the main button is refreshed every frame.
        /// </summary>
        protected void Update()
        {
            RefreshButton(currencies);
        }

        public abstract void RefreshButton(Currencies currencies);

        protected abstract void OnMainButtonClicked();

        protected T GetSelectedItem()
        {
            return SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex] : null;
        }

        /// <summary>
        /// Runs the placement as a coroutine; only a success changes the offer, through placed.
        /// </summary>
        protected void Place(Heightmap.Biome biome, string what, Action placed)
        {
            StartCoroutine(BountyLocationEarlyCache.TryGetBiomePoint(biome, saveData, delegate(bool success, Vector3 point)
            {
                if (!success) return;
                placed();
                EpicLootPlugin.Log.LogInfo(what + " in " + biome + " at (" + point.x.ToString("0.0") + ", " + point.z.ToString("0.0") + ").");
            }));
        }
    }

    public class TreasureMapListPanel : MerchantListPanel<TreasureMapListElement>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RefreshButton(Currencies currencies)
        {
            TreasureMapListElement selected = GetSelectedItem();
            MainButton.interactable = selected && !selected.AlreadyPurchased;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnMainButtonClicked()
        {
            TreasureMapListElement selected = GetSelectedItem();
            if (selected && !selected.AlreadyPurchased) Place(selected.Biome, "Bought treasure map", delegate() { selected.AlreadyPurchased = true; });
        }
    }

    public class AvailableBountiesListPanel : MerchantListPanel<BountyListElement>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RefreshButton(Currencies currencies)
        {
            BountyListElement selected = GetSelectedItem();
            MainButton.interactable = selected && selected.BountyInfo.State == BountyState.Available;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnMainButtonClicked()
        {
            BountyListElement selected = GetSelectedItem();
            if (selected && selected.BountyInfo.State == BountyState.Available) Place(selected.BountyInfo.Biome, "Accepted bounty", delegate() { selected.BountyInfo.State = BountyState.InProgress; });
        }
    }

    public static class BountyLocationEarlyCache
    {
        /// <summary>
        /// Each biome's band of distance from the world centre, fitted to the world's layout.
        /// </summary>
        internal static void GetRadiusBand(Heightmap.Biome biome, out float min, out float max)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: min = 300f; max = 1500f; break;
                case Heightmap.Biome.BlackForest:
                case Heightmap.Biome.Swamp: min = 2000f; max = 3500f; break;
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.Plains: min = 4000f; max = 5500f; break;
                default: min = 6000f; max = 7500f; break;
            }
        }

        /// <summary>
        /// Tries random positions in the biome's band, a batch a frame, and completes with the
        /// first that is in the biome, or as failure after 2000 tries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator TryGetBiomePoint(Heightmap.Biome biome, AdventureSaveData saveData, Action<bool, Vector3> onComplete)
        {
            WorldBiomeIndex.EnsureBuilt();
            float min, max;
            GetRadiusBand(biome, out min, out max);
            System.Random random = new System.Random();
            int rejections = 0;
            for (int attempt = 1; attempt <= 2000; ++attempt)
            {
                double angle = random.NextDouble() * 2d * Math.PI;
                double radius = min + random.NextDouble() * (max - min);
                Vector3 point;
                if (WorldBiomeIndex.TryCandidate(biome, new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius)), min, max, true, true, ref rejections, out point))
                {
                    onComplete(true, point);
                    yield break;
                }
                if (attempt % 100 == 0) yield return null;
            }
            onComplete(false, Vector3.zero);
        }
    }
}

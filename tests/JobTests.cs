/*
 * Integration tests that start a Game, with or without EpicLoot, and redirect all Console output
 * into a per-test StringWriter. Assertions then check that log and the state of the offer buttons.
 * Each test drives the game through console-style commands, panel helpers and single time steps,
 * and reads the plug-in's state through NativeBridge. xUnit builds a new JobTests per test and
 * calls Dispose afterwards, which tears the Game down.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Harmony patches and the game's singletons are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimEpicLootNoFogDestinations.Tests
{
    /// <summary>
    /// Each test loads EpicLoot's replacement and the plug-in through the chainloader, as the game
    /// does, acts as the player and tears the world down after.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// The refusal text appears both as the button tooltip and as the centre message, and it is
        /// compared verbatim.
        /// </summary>
        private const string Missing = "No suitable explored centre found. Explore more of this biome.";
        /// <summary>
        /// A fresh writer per instance keeps each test's log separate, because xUnit builds a new
        /// class instance for every test.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// The field stays null until Start, so Dispose skips teardown for a test that never
        /// started a game.
        /// </summary>
        private Game game;

        private void Start(bool withEpicLoot)
        {
            // Output is redirected before the Game is built, so messages written during plug-in
            // load reach the log.
            System.Console.SetOut(output);
            game = new Game(withEpicLoot);
        }

        public void Dispose()
        {
            if (game != null) game.Dispose();
        }

        /// <summary>
        /// Each read returns everything written so far, so Contains checks are cumulative and
        /// Single counts span the whole test.
        /// </summary>
        private string Log
        {
            get { return output.ToString(); }
        }

        [Fact]
        public void LoadBindsTheSettingRegistersTheCommandAndInstallsTheHooks()
        {
            Start(true);
            // Bind on an existing key returns the entry already bound. Because the default passed
            // here is false, a true result shows the plug-in's own binding holds true.
            Assert.True(Chainloader.PluginInfos[EpicLootNoFogDestinationsPlugin.PluginGuid].Instance.Config.Bind("General", "Enabled", false, "").Value);
            Assert.True(Harmony.HasAnyPatches(EpicLootNoFogDestinationsPlugin.PluginGuid));
            Assert.Contains("EpicLoot 0.16.0 passed API checks", Log);
            Assert.Contains("EpicLoot: No Fog Destinations v0.3.3 loaded", Log);
            // The command only has to be known here: the absence of "Unknown command" shows it was
            // registered.
            game.Do("epiclootnofog_warningpreview");
            Assert.DoesNotContain("Unknown command", Log);
        }

        [Fact]
        public void WithoutEpicLootNoHookIsInstalledAndTheInactiveWarningShowsOnce()
        {
            Start(false);
            // One wait lets the startup warning appear before the checks.
            game.Do("wait 1");
            Assert.False(Harmony.HasAnyPatches(EpicLootNoFogDestinationsPlugin.PluginGuid));
            Assert.Contains("[Error:EpicLoot: No Fog Destinations] No exploration patches installed. EpicLoot not detected.", Log);
            Assert.Contains("[Popup] EpicLoot: No Fog Destinations — INACTIVE\n", Log);
            game.Do("popup ok");
            game.Do("wait 1");
            Assert.False(UnifiedPopup.IsVisible());
            Assert.Contains("Compatibility warning popup acknowledged.", Log);
            // After the popup is acknowledged and a further wait, the log still holds a single
            // INACTIVE, so the warning was not shown a second time.
            Assert.Single(Regex.Matches(Log, "INACTIVE"));
        }

        [Fact]
        public void WarningPreviewClosesTheConsoleShowsThePopupAndRefusesWhenItCannot()
        {
            Start(true);
            game.Do("epiclootnofog_warningpreview");
            Assert.False(Console.IsVisible());
            Assert.Contains("[Popup] PREVIEW — EpicLoot: No Fog Destinations — INACTIVE\nPREVIEW ONLY", Log);
            // The first preview's popup is still open, so this call is refused with the console
            // message.
            game.Do("epiclootnofog_warningpreview");
            Assert.Contains("[Console] Close the existing popup before previewing the warning.", Log);
            game.Do("popup ok");
            // With no local player, the next preview is refused for lack of a world.
            UnityEngine.Object.Destroy(Player.m_localPlayer);
            game.Do("epiclootnofog_warningpreview");
            Assert.Contains("[Console] Enter a world and wait for the UI before previewing the warning.", Log);
            // Only the first preview produced a popup, so "PREVIEW —" appears exactly once.
            Assert.Single(Regex.Matches(Log, "PREVIEW —"));
        }

        [Fact]
        public void OfferButtonIsBlockedWithTheReasonOnlyForOffersWithoutAnExploredCentre()
        {
            Start(true);
            TreasureMapListPanel maps = game.Treasure(Heightmap.Biome.Meadows);
            AvailableBountiesListPanel bounties = game.Bounty(Heightmap.Biome.Swamp);
            // The purchased map and the in-progress bounty are otherwise like the two offers
            // above, so any difference in their buttons comes from their state alone.
            TreasureMapListPanel bought = game.Treasure(Heightmap.Biome.Meadows);
            bought.Items[0].AlreadyPurchased = true;
            AvailableBountiesListPanel accepted = game.Bounty(Heightmap.Biome.Swamp);
            accepted.Items[0].BountyInfo.State = BountyState.InProgress;
            // A single short step is not enough for the scan to finish, so the button still shows
            // the checking text.
            UnityEngine.Time.Step(0.05f);
            Assert.Equal("Checking explored locations...", maps.MainButton.GetComponent<UITooltip>().m_text);
            game.Run(null);
            Assert.False(maps.MainButton.interactable);
            Assert.Equal(Missing, maps.MainButton.GetComponent<UITooltip>().m_text);
            Assert.False(bounties.MainButton.interactable);
            Assert.Equal(Missing, bounties.MainButton.GetComponent<UITooltip>().m_text);
            // Already purchased or accepted offers get no tooltip component at all.
            Assert.Null(bought.MainButton.GetComponent<UITooltip>());
            Assert.Null(accepted.MainButton.GetComponent<UITooltip>());
        }

        [Fact]
        public void PressOnAnOfferWithoutAnExploredCentreIsRefusedWithTheReason()
        {
            Start(true);
            AvailableBountiesListPanel bounties = game.Bounty(Heightmap.Biome.Swamp);
            game.Run(bounties.MainButton);
            // A press that reaches the handler, as one made before the refresh would.
            bounties.MainButton.onClick[0]();
            game.Run(null);
            // The refused press leaves the bounty Available.
            Assert.Equal(BountyState.Available, bounties.Items[0].BountyInfo.State);
            Assert.Contains("[Center message] " + Missing, Log);
            // The refusal comes from the press handler itself, not from placement refusing the
            // request.
            Assert.DoesNotContain("placement refused", Log);
        }

        [Fact]
        public void PlacementTakesAnExploredPointOfTheBiomeInItsBandOrFailsAndTellsThePlayer()
        {
            Start(true);
            game.Do("explore 0 1000 300");
            game.Do("treasure Meadows");
            Match centre = Regex.Match(Log, @"Bought treasure map in Meadows at \((\S+), (\S+)\)\.");
            // Parsing with the invariant culture matches the decimal point in the logged
            // coordinates on any machine locale.
            Vector3 point = new Vector3(float.Parse(centre.Groups[1].Value, CultureInfo.InvariantCulture), 0f, float.Parse(centre.Groups[2].Value, CultureInfo.InvariantCulture));
            Assert.True(NativeBridge.IsExplored(Minimap.instance, point));
            Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(point.x, point.z, 0.02f, false));
            // The chosen Meadows centre is explored, lies in Meadows, and sits within the 300 to
            // 1500 radius band.
            Assert.InRange(CentreRules.Radius(point.x, point.z), 300d, 1500d);
            bool? placed = null;
            // The nullable result tells a callback that reported failure apart from one that never
            // ran.
            Minimap.instance.StartCoroutine(BountyLocationEarlyCache.TryGetBiomePoint(Heightmap.Biome.Plains, new AdventureSaveData(), delegate(bool success, Vector3 where) { placed = success; }));
            game.Run(null);
            Assert.False(placed);
            Assert.Contains("[Center message] " + Missing, Log);
        }

        [Fact]
        public void SharedExplorationCountsAfterARescanAndResettingTheMapDropsEveryCentre()
        {
            Start(true);
            // Nothing is explored yet, so this first bounty is not accepted.
            game.Do("bounty Swamp");
            game.Do("share -3000 0 300");
            game.Do("wait 6");
            // Waiting six seconds passes the five-second rescan, so the shared exploration now
            // counts and this bounty is accepted.
            game.Do("bounty Swamp");
            // Within the 5 s between scans, only a dropped index scans the new map at once.
            game.Do("resetmap");
            game.Do("explore -3000 1000 300");
            game.Do("bounty Swamp");
            // Of the three attempts, only the one after the rescan and the one after the reset are
            // accepted.
            Assert.Equal(2, Regex.Matches(Log, "Accepted bounty in Swamp").Count);
        }

        [Fact]
        public void DisablingGivesEpicLootItsPlacementBackAndEnablingRestoresTheRestriction()
        {
            Start(true);
            game.Do("enabled false");
            // While disabled, EpicLoot's own placement buys the Plains map. After re-enabling, the
            // unexplored Plains is refused again, hence a single purchase.
            game.Do("treasure Plains");
            game.Do("enabled true");
            game.Do("treasure Plains");
            Assert.Single(Regex.Matches(Log, "Bought treasure map in Plains"));
        }

        [Fact]
        public void DestroyingThePluginRemovesItsHooks()
        {
            Start(true);
            // Destroying the plug-in component removes every patch, so the unexplored Plains
            // purchase succeeds afterwards.
            UnityEngine.Object.Destroy(Chainloader.PluginInfos[EpicLootNoFogDestinationsPlugin.PluginGuid].Instance);
            Assert.False(Harmony.HasAnyPatches(EpicLootNoFogDestinationsPlugin.PluginGuid));
            game.Do("treasure Plains");
            Assert.Contains("Bought treasure map in Plains", Log);
        }

        [Fact]
        public void NearestOutOfBandCentreIsUsedOnlyAfterACompleteScan()
        {
            Start(true);
            // All but the Meadows band is explored: the scan spans many frames, and the Meadows
            // nearest the band lie just outside it.
            BitArray explored = new BitArray(256 * 256);
            // Bit i is pixel (i % 256, i / 256), centred at ((column − 128) × 64, (row − 128) ×
            // 64), so bit 0 sits at (−8192, −8192). Only pixels farther than 1500 from the origin
            // are explored.
            for (int i = 0; i < explored.Length; ++i) explored[i] = CentreRules.Radius((i % 256 - 128) * 64f, (i / 256 - 128) * 64f) > 1500d;
            // The shared array is all false, so only the player's own exploration counts.
            Minimap.instance.ResetAndExplore(explored, new BitArray(explored.Length));
            TreasureMapListPanel maps = game.Treasure(Heightmap.Biome.Meadows);
            do
            {
                // A press every frame is judged on the points found so far.
                maps.MainButton.onClick[0]();
                Assert.False(maps.Items[0].AlreadyPurchased);
                UnityEngine.Time.Step(0.05f);
            }
            while (UnityEngine.Time.Busy);
            game.Trade(maps);
            Assert.True(maps.Items[0].AlreadyPurchased);
            Match centre = Regex.Match(Log, @"New Meadows adventure centre: \((\S+), (\S+)\)");
            // The upper limit of 1564 is one 64-unit pixel past the band's outer edge, so the
            // centre chosen is the nearest explored one just outside the band.
            Assert.InRange(CentreRules.Radius(float.Parse(centre.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(centre.Groups[2].Value, CultureInfo.InvariantCulture)), 1500d, 1564d);
        }

        [Fact]
        public void CachedMissIsReusedForHalfASecondButAPressRechecks()
        {
            Start(true);
            game.Do("explore 0 1000 100");
            TreasureMapListPanel maps = game.Treasure(Heightmap.Biome.Meadows);
            // With a small explored disc the map is purchasable at first.
            game.Run(maps.MainButton);
            Assert.True(maps.MainButton.interactable);
            BitArray explored = NativeBridge.Explored(Minimap.instance);
            // A copy is kept so the same exploration can be restored in place later.
            BitArray kept = new BitArray(explored);
            // Exploration lost and regained between scans.
            explored.SetAll(false);
            UnityEngine.Time.Step(0.05f);
            // The next scan sees no exploration, records a miss and disables the button.
            Assert.False(maps.MainButton.interactable);
            explored.Or(kept);
            UnityEngine.Time.Step(0.05f);
            // Exploration is back, but the cached miss is still inside its half second, so the
            // button stays disabled.
            Assert.False(maps.MainButton.interactable);
            // A press does not use the cache: it checks again, finds the restored exploration and
            // buys the map.
            maps.MainButton.onClick[0]();
            Assert.True(maps.Items[0].AlreadyPurchased);
        }

        [Fact]
        public void IsExploredReadsTheNearestPixelAndNeverWrapsOffTheMap()
        {
            Start(true);
            Minimap map = Minimap.instance;
            map.Explore(0, 10);
            map.ExploreOthers(255, 10);
            // Pixel (255, 10) is centred on (8128, -7552); columns 256 and -1 lie off the map.
            Assert.True(NativeBridge.IsExplored(map, new Vector3(8128f + 31f, 0f, -7552f - 31f)));
            // This is column 256, row 9. Wrapped, index 2560 would be pixel (0, 10), which is
            // explored, so the result must come from the range check.
            Assert.False(NativeBridge.IsExplored(map, new Vector3(8192f, 0f, -7616f)));
            // This is column −1, row 11. Wrapped, index 2815 would be the shared-explored pixel
            // (255, 10).
            Assert.False(NativeBridge.IsExplored(map, new Vector3(-8256f, 0f, -7488f)));
            Assert.False(NativeBridge.IsExplored(map, new Vector3(1e9f, 0f, 0f)));
        }
    }
}

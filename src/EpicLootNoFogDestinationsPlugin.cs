/*
 * Restricts where new adventure bounties and treasure maps are placed, so that each centre sits on
 * explored map pixels. At startup the plugin checks the EpicLoot dependency's version and API
 * shape. Only if both checks pass does it install Harmony patches; otherwise it records a reason,
 * which Update shows once as a warning popup. The patches gate the merchant panels' button refresh
 * and click, and replace EpicLoot's location coroutine with one that asks ExploredCentreIndex for
 * a point. ExploredCentreIndex scans the minimap's explored bits in a time-sliced coroutine,
 * buckets validated pixel centres by biome, rescans after reveals and clears itself on map resets
 * or a change of player, world or minimap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimEpicLootNoFogDestinations
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(EpicGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class EpicLootNoFogDestinationsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "quatetix.mods.epiclootnofogdestinations";
        public const string PluginName = "EpicLoot: No Fog Destinations";
        public const string PluginVersion = "0.3.3";
        public const string EpicGuid = "randyknapp.mods.epicloot";
        /// <summary>
        /// Static handle that lets the static Harmony patch classes and the console command reach
        /// the plugin; OnDestroy clears it, so late patch calls fall back to the original
        /// behaviour.
        /// </summary>
        private static EpicLootNoFogDestinationsPlugin Instance;

        private ConfigEntry<bool> enabledSetting;
        private Harmony harmony;
        private ExploredCentreIndex index;
        /// <summary>
        /// Lets TryPoint log only its first exception, so a failure repeated on every panel refresh
        /// does not flood the log.
        /// </summary>
        private bool reportedError;
        /// <summary>
        /// Same one-shot logging for failures while showing the warning in Update.
        /// </summary>
        private bool reportedWarningError;
        /// <summary>
        /// True while a preview coroutine is pending; PreviewWarning ignores further requests until
        /// the coroutine's finally clears it.
        /// </summary>
        private bool previewQueued;
        /// <summary>
        /// A null Reason means the restriction is installed; any non-null Reason means no patches
        /// are active, and Update tries to show the warning.
        /// </summary>
        private readonly CompatibilityWarning compatibilityWarning = new CompatibilityWarning();

        /// <summary>
        /// RefreshButton recognises its own tooltips by comparing against exactly these two texts,
        /// so editing either one changes which tooltips it later clears.
        /// </summary>
        private const string MissingCentre = "No suitable explored centre found. Explore more of this biome.";
        private const string Scanning = "Checking explored locations...";

        private bool Active
        {
            // Index is only non-null once patches installed successfully, so this is false both
            // when disabled and after any startup failure; every patch then lets the original code
            // run.
            get { return enabledSetting.Value && index != null; }
        }

        private void Awake()
        {
            Instance = this;
            // The value is read live, so toggling it affects the next refresh, click or placement
            // without reinstalling patches.
            enabledSetting = Config.Bind("General", "Enabled", true, "Restrict NEW EpicLoot bounties and treasures to explored centres. Disabling restores EpicLoot's original placement.");
            try
            {
                // Registered before any compatibility check, so the preview command exists even
                // when patching is skipped; a failure here is only logged.
                RegisterWarningPreview();
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Compatibility warning preview command unavailable: " + exception);
            }
            PluginInfo epic;
            // TryGetValue leaves epic null when the plugin is not in the chainloader table, and
            // the version passed on is then null.
            Version epicVersion = Chainloader.PluginInfos.TryGetValue(EpicGuid, out epic) ? epic.Metadata.Version : null;
            compatibilityWarning.Reason = CompatibilityWarning.VersionReason(epicVersion);
            if (compatibilityWarning.Reason == null)
            {
                try
                {
                    // Check returns a list of failure descriptions; any entry becomes the reason
                    // and patching is skipped. An exception from the check becomes a reason as
                    // well.
                    List<string> failures = ApiContract.Check(epic.Instance.GetType().Assembly);
                    if (failures.Count > 0) compatibilityWarning.Reason = "EpicLoot " + epicVersion + ": " + string.Join("; ", failures.ToArray());
                    else Logger.LogInfo("EpicLoot " + epicVersion + " passed API checks; installing explored-destination hooks.");
                }
                catch (Exception exception)
                {
                    compatibilityWarning.Reason = "Could not inspect EpicLoot APIs: " + exception.Message;
                }
            }
            if (compatibilityWarning.Reason != null)
            {
                Logger.LogError("No exploration patches installed. " + compatibilityWarning.Reason);
                // Leaves index and harmony null, so Active stays false, while Update can still
                // show the warning.
                return;
            }
            try
            {
                InstallSupportedPatches();
            }
            catch (Exception exception)
            {
                // Patching may have partly succeeded. Dropping the index first makes Active false
                // for any hook already installed, and UnpatchSelf then removes everything under
                // this Harmony id.
                compatibilityWarning.Reason = CompatibilityWarning.HookFailureReason;
                if (index != null) index.Reset();
                index = null;
                try { if (harmony != null) harmony.UnpatchSelf(); }
                catch (Exception cleanup) { Logger.LogError("Could not clean up exploration patches: " + cleanup); }
                Logger.LogError("Could not install exploration patches. Exploration restriction is inactive: " + exception);
            }
        }

        /// <summary>
        /// Kept out of line so the types it references are loaded when it is called, inside Awake's
        /// try, rather than when Awake itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InstallSupportedPatches()
        {
            // Resolving the placement target first means a failure there throws before the index
            // or any patch exists.
            _ = NativeBridge.LocateMethod;
            index = new ExploredCentreIndex(this, Logger);
            harmony = new Harmony(PluginGuid);
            // Applies every [HarmonyPatch] class in this assembly, including the five nested
            // classes below.
            harmony.PatchAll(typeof(EpicLootNoFogDestinationsPlugin).Assembly);
            Logger.LogInfo(PluginName + " v" + PluginVersion + " loaded: new offers/placements use explored centres; existing quests are unchanged.");
        }

        private void Update()
        {
            // Runs every frame, so a swapped player, world or minimap clears cached points before
            // any request can reuse them.
            if (index != null) index.CheckContext();
            if (compatibilityWarning.Reason == null || !enabledSetting.Value || !Player.m_localPlayer) return;
            try
            {
                // The last argument tells TryShow whether a popup may be shown now: the popup
                // system is available, nothing else is showing and the console is closed.
                compatibilityWarning.TryShow(enabledSetting.Value, WorldGenerator.instance, Player.m_localPlayer.GetPlayerID(), UnifiedPopup.IsAvailable() && !UnifiedPopup.IsVisible() && !Console.IsVisible(), delegate(string message) { ShowWarningPopup(CompatibilityWarning.Header, message); });
            }
            catch (Exception exception)
            {
                if (!reportedWarningError)
                {
                    Logger.LogError("Could not display compatibility warning: " + exception);
                    reportedWarningError = true;
                }
            }
        }

        private static void ShowWarningPopup(string header, string message)
        {
            // The popup's button handler pops the popup itself; Instance may already be null by
            // then, so the log is guarded.
            UnifiedPopup.Push(new WarningPopup(header, message, delegate()
            {
                UnifiedPopup.Pop();
                if (Instance != null) Instance.Logger.LogInfo("Compatibility warning popup acknowledged.");
            }));
            UnifiedPopup.SetFocus();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWarningPreview()
        {
            // The command object is not kept; its delegate reaches the plugin through Instance and
            // reports in the terminal when the plugin is not loaded.
            new Terminal.ConsoleCommand("epiclootnofog_warningpreview", "Preview the compatibility warning; does not change EpicLoot, settings or restrictions.", delegate(Terminal.ConsoleEventArgs args)
            {
                EpicLootNoFogDestinationsPlugin self = Instance;
                if (self != null) self.PreviewWarning(args.Context);
                else args.Context.AddString(PluginName + " is not loaded.");
            });
        }

        /// <summary>
        /// Refuses to queue while out of a world, before the UI exists or while another popup is
        /// open, and ignores repeats while one preview is pending.
        /// </summary>
        private void PreviewWarning(Terminal terminal)
        {
            if (!Player.m_localPlayer || !UnifiedPopup.IsAvailable())
            {
                terminal.AddString("Enter a world and wait for the UI before previewing the warning.");
                return;
            }
            if (UnifiedPopup.IsVisible())
            {
                terminal.AddString("Close the existing popup before previewing the warning.");
                return;
            }
            if (previewQueued) return;
            // Snapshots the current player, world generator and minimap, so the coroutine can
            // cancel if any of them change.
            RequestContext<Player, WorldGenerator, Minimap> context = new RequestContext<Player, WorldGenerator, Minimap>(Player.m_localPlayer, WorldGenerator.instance, Minimap.instance);
            int frame = UnityEngine.Time.frameCount;
            // The cap uses realtimeSinceStartup, which is unaffected by Time.timeScale, so a
            // paused game still times out after 10 seconds.
            float deadline = UnityEngine.Time.realtimeSinceStartup + 10f;
            terminal.AddString("Queuing warning preview; the console will close automatically.");
            // Hides the console window, because PreviewReady is given the console's visibility and
            // the preview waits on it.
            if (Console.instance != null) Console.instance.m_chatWindow.gameObject.SetActive(false);
            previewQueued = true;
            // Resets the flag if the coroutine cannot start, so later previews are not locked out.
            try { StartCoroutine(ShowPreviewLater(context, frame, deadline)); }
            catch (Exception exception) { previewQueued = false; Logger.LogError("Could not queue compatibility warning preview: " + exception); }
        }

        private IEnumerator ShowPreviewLater(RequestContext<Player, WorldGenerator, Minimap> context, int frame, float deadline)
        {
            try
            {
                // Ends when the snapshotted player is destroyed, any context object is replaced,
                // or the deadline passes.
                while (context.Player && context.Matches(Player.m_localPlayer, WorldGenerator.instance, Minimap.instance) && UnityEngine.Time.realtimeSinceStartup < deadline)
                {
                    // Receives the frame recorded at queue time together with the current frame,
                    // plus the console and popup state.
                    if (CompatibilityWarning.PreviewReady(frame, UnityEngine.Time.frameCount, Console.IsVisible(), UnifiedPopup.IsAvailable(), UnifiedPopup.IsVisible()))
                    {
                        try { ShowWarningPopup("PREVIEW — " + PluginName + " — INACTIVE", CompatibilityWarning.PreviewMessage()); }
                        catch (Exception exception) { Logger.LogError("Could not preview compatibility warning: " + exception); }
                        // yield break still runs the finally, which clears previewQueued.
                        yield break;
                    }
                    yield return null;
                }
                Logger.LogWarning("Compatibility warning preview cancelled: session changed or UI stayed unavailable.");
            }
            finally { previewQueued = false; }
        }

        private void OnDestroy()
        {
            // Stops the index's scan coroutine before unpatching, and clearing Instance makes any
            // patch still invoked fall back to the original code.
            if (index != null) index.Reset();
            if (harmony != null) harmony.UnpatchSelf();
            Instance = null;
        }

        /// <summary>
        /// A thrown lookup counts as no point, so purchases and acceptance are refused instead of
        /// falling back to unrestricted placement.
        /// </summary>
        private bool TryPoint(Heightmap.Biome biome, out Vector3 point, bool recheck = false)
        {
            point = Vector3.zero;
            try
            {
                return index != null && index.TryGet(biome, out point, recheck);
            }
            catch (Exception exception)
            {
                if (!reportedError)
                {
                    Logger.LogError("Explored placement unavailable; refusing new purchases/acceptance: " + exception);
                    reportedError = true;
                }
                return false;
            }
        }

        private string UnavailableReason
        {
            // Shows the scanning text while a scan coroutine runs; otherwise it reports that no
            // centre was found.
            get { return index != null && index.Building ? Scanning : MissingCentre; }
        }

        private static void Tell(string message)
        {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Postfix to the panel's own RefreshButton. It can only disable the button: re-enabling is
        /// left to the panel, and it clears a tooltip only when it holds one of this plugin's two
        /// texts. It uses cached lookups (no recheck) because it runs on every refresh.
        /// </summary>
        private void RefreshButton(object panel)
        {
            if (!Active) return;
            Button button = null;
            Heightmap.Biome biome = Heightmap.Biome.None;
            MerchantListPanel<TreasureMapListElement> treasures = panel as MerchantListPanel<TreasureMapListElement>;
            if (treasures != null)
            {
                TreasureMapListElement element = NativeBridge.SelectedTreasure(treasures);
                // Already purchased maps and bounties that are not Available are skipped, so only
                // new purchases and acceptances are gated.
                if (!element || element.AlreadyPurchased) return;
                button = treasures.MainButton;
                biome = element.Biome;
            }
            else
            {
                MerchantListPanel<BountyListElement> bounties = panel as MerchantListPanel<BountyListElement>;
                if (bounties != null)
                {
                    BountyListElement element = NativeBridge.SelectedBounty(bounties);
                    if (!element || element.BountyInfo.State != BountyState.Available) return;
                    button = bounties.MainButton;
                    biome = element.BountyInfo.Biome;
                }
            }
            if (!button) return;
            Vector3 ignored;
            // Reuses an existing tooltip component or adds one before setting the text.
            if (!TryPoint(biome, out ignored)) { button.interactable = false; (button.GetComponent<UITooltip>() ?? button.gameObject.AddComponent<UITooltip>()).m_text = UnavailableReason; }
            else { UITooltip tip = button.GetComponent<UITooltip>(); if (tip && (tip.m_text == MissingCentre || tip.m_text == Scanning)) tip.m_text = ""; }
        }

        /// <summary>
        /// Its result is the Harmony prefix's return value, and false skips the original click
        /// handler. Anything not gated, including unknown panel types and the inactive state,
        /// returns true. It uses recheck, so the cached offer is revalidated before a purchase goes
        /// through.
        /// </summary>
        private bool CanClick(object panel)
        {
            if (!Active) return true;
            Heightmap.Biome biome;
            MerchantListPanel<TreasureMapListElement> treasures = panel as MerchantListPanel<TreasureMapListElement>;
            if (treasures != null)
            {
                TreasureMapListElement element = NativeBridge.SelectedTreasure(treasures);
                if (!element || element.AlreadyPurchased) return true;
                biome = element.Biome;
            }
            else
            {
                MerchantListPanel<BountyListElement> bounties = panel as MerchantListPanel<BountyListElement>;
                // Panel types other than the two handled here pass through unchanged.
                if (bounties == null) return true;
                BountyListElement element = NativeBridge.SelectedBounty(bounties);
                if (!element || element.BountyInfo.State != BountyState.Available) return true;
                biome = element.BountyInfo.Biome;
            }
            Vector3 ignored;
            if (TryPoint(biome, out ignored, true)) return true;
            Tell(UnavailableReason);
            return false;
        }

        private IEnumerator CreatePlacementRoutine(Heightmap.Biome biome, Action<bool, Vector3> callback)
        {
            RequestContext<Player, WorldGenerator, Minimap> context = new RequestContext<Player, WorldGenerator, Minimap>(Player.m_localPlayer, WorldGenerator.instance, Minimap.instance);
            float deadline = UnityEngine.Time.realtimeSinceStartup + 30f;
            // The callback receives the outcome through request.Complete in Locate; Vector3.zero
            // is given as the request's default point, and the error delegate only logs.
            PlacementRequest<Vector3> request = new PlacementRequest<Vector3>(callback, Vector3.zero, delegate(Exception error) { Logger.LogError("Placement request error; failed validation completes as failure, and upstream callbacks are never retried: " + error); });
            return request.Guard(Locate(biome, context, request, deadline));
        }

        private IEnumerator Locate(Heightmap.Biome biome, RequestContext<Player, WorldGenerator, Minimap> context, PlacementRequest<Vector3> request, float deadline)
        {
            bool success = false;
            Vector3 point = Vector3.zero;
            // Retries once per frame only while a scan is still running; with no scan running, a
            // single failed lookup ends the loop.
            while (context.Player && context.Matches(Player.m_localPlayer, WorldGenerator.instance, Minimap.instance) && UnityEngine.Time.realtimeSinceStartup < deadline)
            {
                if (TryPoint(biome, out point, true)) { success = true; break; }
                if (index == null || !index.Building || UnityEngine.Time.realtimeSinceStartup >= deadline) break;
                yield return null;
            }
            // Rechecked after the loop: the context must still match, the map must be alive, the
            // deadline unexpired and the point still explored, so a point found as the session
            // changed is dropped.
            if (success) success = context.Player && context.Map && UnityEngine.Time.realtimeSinceStartup < deadline && context.Matches(Player.m_localPlayer, WorldGenerator.instance, Minimap.instance) && NativeBridge.IsExplored(context.Map, point);
            if (success)
            {
                Logger.LogInfo("New " + biome + " adventure centre: (" + point.x.ToString("0.0") + ", " + point.z.ToString("0.0") + "); explored=True.");
                // Dropping the memo makes the next lookup for this biome draw a fresh random
                // centre instead of reusing the one just handed out.
                if (index != null) index.ForgetOffer(biome);
            }
            else
            {
                Tell(MissingCentre);
                Logger.LogInfo("No explored " + biome + " centre: placement refused without purchase/acceptance.");
            }
            request.Complete(success, point);
        }

        /// <summary>
        /// Yields the named method from both panel types and throws if either is missing. The
        /// enumerator runs during PatchAll, so the exception reaches Awake's rollback.
        /// </summary>
        private static IEnumerable<MethodBase> PanelMethods(string name)
        {
            foreach (string typeName in new[] { "TreasureMapListPanel", "AvailableBountiesListPanel" })
            {
                Type type = AccessTools.TypeByName("EpicLoot.Adventure.Feature." + typeName) ?? throw new MissingMemberException(typeName);
                yield return AccessTools.DeclaredMethod(type, name) ?? throw new MissingMethodException(typeName, name);
            }
        }

        [HarmonyPatch]
        private static class OfferButtonPatch
        {
            private static IEnumerable<MethodBase> TargetMethods() { return PanelMethods("RefreshButton"); }
            /// <summary>
            /// Instance is null after OnDestroy, and the postfix then does nothing.
            /// </summary>
            private static void Postfix(object __instance) { if (Instance != null) Instance.RefreshButton(__instance); }
        }

        [HarmonyPatch]
        private static class OfferClickPatch
        {
            private static IEnumerable<MethodBase> TargetMethods() { return PanelMethods("OnMainButtonClicked"); }
            /// <summary>
            /// Returning true lets the panel's original click handler run.
            /// </summary>
            private static bool Prefix(object __instance) { return Instance == null || Instance.CanClick(__instance); }
        }

        [HarmonyPatch]
        private static class PlacementPatch
        {
            private static MethodBase TargetMethod() { return NativeBridge.LocateMethod; }
            /// <summary>
            /// Harmony binds biome and onComplete by parameter name, so they must match the
            /// target's names. When active, the prefix supplies its own coroutine as the result and
            /// skips the original.
            /// </summary>
            private static bool Prefix(Heightmap.Biome biome, Action<bool, Vector3> onComplete, ref IEnumerator __result)
            {
                if (Instance == null || !Instance.Active) return true;
                __result = Instance.CreatePlacementRoutine(biome, onComplete);
                return false;
            }
        }

        [HarmonyPatch]
        private static class RevealPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Only the overloads taking two int pixel coordinates are patched.
                yield return AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) });
                yield return AccessTools.Method(typeof(Minimap), "ExploreOthers", new[] { typeof(int), typeof(int) });
            }
            private static void Postfix(bool __result)
            {
                // Bumping the revision makes the next Ensure start a rescan, once the 5-second
                // spacing has passed; calls returning false change nothing.
                if (__result && Instance != null && Instance.index != null) Instance.index.Revealed();
            }
        }

        [HarmonyPatch]
        private static class ResetMapPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Minimap), "Reset");
                yield return AccessTools.Method(typeof(Minimap), "ResetSharedMapData");
                yield return AccessTools.Method(typeof(Minimap), "SetMapData");
                yield return AccessTools.Method(typeof(Minimap), "ResetAndExplore", new[] { typeof(BitArray), typeof(BitArray) });
            }
            /// <summary>
            /// Clears cached points and offers after any map reset or load, forcing a fresh scan.
            /// </summary>
            private static void Postfix() { if (Instance != null && Instance.index != null) Instance.index.Reset(); }
        }
    }

    /// <summary>
    /// Cache of explored, validated centres per biome, built by a time-sliced scan of the minimap's
    /// explored and shared bits. Lookups pick a random centre inside the biome's radius band; once
    /// a full scan exists, they fall back to the nearest centre outside it. Results are memoised
    /// briefly per biome.
    /// </summary>
    internal sealed class ExploredCentreIndex
    {
        /// <summary>
        /// Memo of the last lookup for a biome, recording the band it was chosen for and whether it
        /// succeeded; it expires 0.5 seconds after creation.
        /// </summary>
        private sealed class Offer
        {
            internal Vector3 Point;
            internal float Min;
            internal float Max;
            internal float Expires;
            internal bool Found;
        }

        private readonly MonoBehaviour host;
        private readonly ManualLogSource log;
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Result of the last completed scan, replaced as a whole when a scan finishes.
        /// </summary>
        private Dictionary<Heightmap.Biome, List<Vector3>> points = new Dictionary<Heightmap.Biome, List<Vector3>>();
        /// <summary>
        /// Partial results of the scan in progress, null otherwise; TryGet reads it, so centres
        /// found mid-scan are already usable.
        /// </summary>
        private Dictionary<Heightmap.Biome, List<Vector3>> buildingPoints;
        private readonly Dictionary<Heightmap.Biome, Offer> offers = new Dictionary<Heightmap.Biome, Offer>();
        private Coroutine running;
        private Minimap map;
        private Player player;
        private WorldGenerator world;
        /// <summary>
        /// Incremented on every reveal and reset; a scan is due whenever scannedRevision differs.
        /// Starting scannedRevision at -1 forces the first scan.
        /// </summary>
        private long revision;
        private long scannedRevision = -1;
        /// <summary>
        /// Earliest time another scan may start, set 5 seconds after each scan ends, so bursts of
        /// reveals lead to at most one scan in that window.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// True after a full scan; until then Consider will not fall back to out-of-band
        /// candidates.
        /// </summary>
        private bool complete;

        internal ExploredCentreIndex(MonoBehaviour host, ManualLogSource log)
        {
            this.host = host;
            this.log = log;
        }

        internal bool Building { get { return running != null; } }
        internal void Revealed() { ++revision; }
        internal void ForgetOffer(Heightmap.Biome biome) { offers.Remove(biome); }

        internal void Reset()
        {
            // running and buildingPoints are cleared here directly, as well as stopping the
            // coroutine.
            if (running != null) host.StopCoroutine(running);
            running = null;
            buildingPoints = null;
            points.Clear();
            offers.Clear();
            map = null;
            player = null;
            world = null;
            complete = false;
            // The revision bump and the -1 sentinel force a rescan, and a zero nextScan lets it
            // start immediately.
            ++revision;
            scannedRevision = -1;
            nextScan = 0f;
        }

        internal void CheckContext()
        {
            // Until Ensure stores the singletons, the stored fields are null, so this resets
            // whenever current instances exist.
            if (map != Minimap.instance || player != Player.m_localPlayer || world != WorldGenerator.instance) Reset();
        }

        private bool Ensure()
        {
            CheckContext();
            // Fails until all four singletons exist; ZoneSystem is checked but not stored.
            if (!Minimap.instance || !Player.m_localPlayer || WorldGenerator.instance == null || !ZoneSystem.instance) return false;
            map = Minimap.instance;
            player = Player.m_localPlayer;
            world = WorldGenerator.instance;
            // Starts a scan only when none is running, the revision has moved past the last
            // completed scan and the cooldown has passed. The revision passed in records what the
            // scan covers, so reveals during the scan cause another one later.
            if (running == null && scannedRevision != revision && UnityEngine.Time.realtimeSinceStartup >= nextScan) running = host.StartCoroutine(Scan(revision));
            return true;
        }

        private IEnumerator Scan(long startedRevision)
        {
            // Defers the work to the next frame, so starting a scan adds nothing to the calling
            // frame.
            yield return null;
            Dictionary<Heightmap.Biome, List<Vector3>> next = new Dictionary<Heightmap.Biome, List<Vector3>>();
            // Published before scanning, so TryGet can use partial results.
            buildingPoints = next;
            try
            {
                NativeBridge.EnsureNativeIndex();
                float deadline = UnityEngine.Time.realtimeSinceStartup + 30f;
                while (!NativeBridge.IndexReady && UnityEngine.Time.realtimeSinceStartup < deadline) yield return null;
                // Exiting here still runs the finally, setting the cooldown; scannedRevision is
                // unchanged, so a retry follows later.
                if (!NativeBridge.IndexReady || !map) yield break;
                BitArray own = NativeBridge.Explored(map);
                BitArray shared = NativeBridge.Shared(map);
                int size = map.m_textureSize;
                // Both bit arrays must hold size × size bits; for example, size 2048 needs
                // 4,194,304. The long cast keeps the product from overflowing int.
                if ((long)size * size != own.Length || own.Length != shared.Length) yield break;
                System.Diagnostics.Stopwatch budget = System.Diagnostics.Stopwatch.StartNew();
                int found = 0;
                for (int i = 0; i < own.Length; ++i)
                {
                    if (CentreRules.Visible(own, shared, i))
                    {
                        float x, z;
                        CentreRules.PixelCentre(i, size, map.m_pixelSize, out x, out z);
                        Heightmap.Biome b = world.GetBiome(x, z, 0.02f, false);
                        if (b != Heightmap.Biome.None && b != Heightmap.Biome.All)
                        {
                            Vector3 point;
                            // The band from zero to float.MaxValue applies no distance limit here;
                            // TryGet applies the real band later. The stored point is Validate's
                            // output, not the raw pixel centre.
                            if (NativeBridge.Validate(b, new Vector3(x, 0f, z), 0f, float.MaxValue, false, out point))
                            {
                                List<Vector3> list;
                                if (!next.TryGetValue(b, out list)) next[b] = list = new List<Vector3>();
                                list.Add(point);
                                ++found;
                            }
                        }
                    }
                    // Checks the stopwatch every 64 pixels (i = 0, 64, 128, …) and yields a frame
                    // once 2 ms of work has accumulated.
                    if ((i & 63) == 0 && budget.Elapsed.TotalMilliseconds >= 2.0) { yield return null; budget.Restart(); }
                }
                points = next;
                complete = true;
                scannedRevision = startedRevision;
                // Offers were drawn from the old lists, so they are dropped along with them.
                offers.Clear();
                log.LogInfo("Explored-centre scan ready: " + found + " eligible centres in " + points.Count + " biomes.");
            }
            finally { buildingPoints = null; running = null; nextScan = UnityEngine.Time.realtimeSinceStartup + 5f; }
        }

        /// <summary>
        /// Reservoir sampling across both lists, since the counters are shared by reference. The
        /// k-th in-band candidate replaces the choice when random.Next(k) is 0, so the third wins
        /// with probability 1/3. The first in-band candidate always replaces any fallback, because
        /// Next(1) is 0.
        /// </summary>
        private void Consider(List<Vector3> list, ref Vector3 selected, ref int seenInBand, ref int ties, ref double closest, float min, float max)
        {
            foreach (Vector3 candidate in list)
            {
                // Candidates whose pixel is no longer explored are skipped.
                if (!NativeBridge.IsExplored(map, candidate)) continue;
                double distance = CentreRules.Radius(candidate.x, candidate.z);
                if (CentreRules.InBand(distance, min, max))
                {
                    if (random.Next(++seenInBand) == 0) selected = candidate;
                }
                else if (seenInBand == 0 && complete)
                {
                    double error = CentreRules.BandDistance(distance, min, max);
                    if (error < closest) { closest = error; selected = candidate; ties = 1; }
                    else if (error == closest && random.Next(++ties) == 0) selected = candidate;
                }
            }
        }

        /// <summary>
        /// Without recheck, an unexpired memo is returned as is, including a negative result; a
        /// memo whose point is no longer explored falls through to a fresh choice. With recheck,
        /// expiry is ignored and a found memo for an unchanged band is revalidated, so the click
        /// and the placement reuse the centre picked at refresh.
        /// </summary>
        internal bool TryGet(Heightmap.Biome biome, out Vector3 point, bool recheck = false)
        {
            point = Vector3.zero;
            if (!Ensure() || !NativeBridge.IndexReady) return false;
            Offer recent;
            offers.TryGetValue(biome, out recent);
            if (!recheck && recent != null && recent.Expires > UnityEngine.Time.realtimeSinceStartup)
            {
                if (!recent.Found) return false;
                if (NativeBridge.IsExplored(map, recent.Point)) { point = recent.Point; return true; }
            }
            float min, max;
            NativeBridge.GetRadiusBand(biome, out min, out max);
            if (recent != null && recent.Min == min && recent.Max == max && recheck)
            {
                if (recent.Found && NativeBridge.IsExplored(map, recent.Point))
                {
                    Vector3 exact;
                    // The in-band flag passed to Validate is recomputed from the memo point's
                    // radius, matching how that point was first validated.
                    if (NativeBridge.Validate(biome, recent.Point, min, max, CentreRules.InBand(CentreRules.Radius(recent.Point.x, recent.Point.z), min, max), out exact)) { point = recent.Point; return true; }
                }
            }
            Vector3 selected = Vector3.zero;
            int seenInBand = 0, ties = 0;
            double closest = double.PositiveInfinity;
            List<Vector3> cached;
            if (points.TryGetValue(biome, out cached)) Consider(cached, ref selected, ref seenInBand, ref ties, ref closest, min, max);
            List<Vector3> building;
            if (buildingPoints != null && buildingPoints.TryGetValue(biome, out building)) Consider(building, ref selected, ref seenInBand, ref ties, ref closest, min, max);
            // Success needs a candidate (in band or fallback), a successful Validate given whether
            // an in-band candidate was seen, and a validated point that is still explored.
            bool found = (seenInBand > 0 || !double.IsPositiveInfinity(closest)) && NativeBridge.Validate(biome, selected, min, max, seenInBand > 0, out point) && NativeBridge.IsExplored(map, point);
            // Failures are memoised too, so refreshes within 0.5 seconds do not walk the lists
            // again.
            offers[biome] = new Offer { Point = point, Min = min, Max = max, Found = found, Expires = UnityEngine.Time.realtimeSinceStartup + 0.5f };
            return found;
        }
    }
}

/*
 * Boots the wand mod: Awake builds the spell registry and every service, binds config entries,
 * copies the services into PatchContext for the Harmony patches and then applies those patches.
 * The registry is resolved against ObjectDB when vanilla items become available, when items are
 * registered, when a spell arrives through UniversalWandApi, and on a deferred pass that
 * _sourceRegistration releases in Update. Each frame, Update runs that pass and then ticks
 * refunds, custom spell sync, the selection controller, the custom controller and network visuals,
 * in that order. OnDestroy unhooks events, removes the patches, restores cast qualities and clears
 * PatchContext.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UniversalWand.Compatibility;
using UniversalWand.Core;
using UniversalWand.Custom;
using UniversalWand.Game;
using UniversalWand.Input;
using UniversalWand.Patches;
using UniversalWand.Refunds;
using UniversalWand.UI;
using UniversalWand.Visuals;

namespace UniversalWand
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.0")]
    [BepInDependency(StaffsOfFracturingCompatibility.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(
        CompatibilityLevel.OnlySyncWhenInstalled,
        VersionStrictness.Minor)]
    public sealed class UniversalWandPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.universalwand.valheim";
        public const string PluginName = "Universal Wand";
        public const string PluginVersion = "0.7.2";

        private Harmony _harmony;
        private SpellRegistry _registry;
        private SpellRuntimeRegistry _runtime;
        private StaffsOfFracturingCompatibility _staffsOfFracturing;
        private UniversalWandItemService _items;
        private SpellSelectionController _controller;
        private WandFeedback _feedback;
        private WandCarrierService _carriers;
        private WandNetworkVisualService _networkVisuals;
        /// <summary>
        /// Coordinates the deferred source registration: it is reset when vanilla items load,
        /// marked after item registration and scheduled by API registrations. It is consumed in
        /// Update, where a true result triggers ResolveRegisteredSources.
        /// </summary>
        private readonly SourceRegistrationGate _sourceRegistration = new SourceRegistrationGate();
        /// <summary>
        /// Failure flags for the three guarded ticks in Update. Each is set after its error is
        /// logged, so a fault repeating every frame logs once. It is cleared on the next tick that
        /// succeeds, so a later fault logs again.
        /// </summary>
        private bool _reportedNetworkFailure;
        private CustomSpellNetwork _customNetwork;
        private CustomSpellController _custom;
        private bool _reportedCustomNetworkFailure;
        private WandRefundService _refunds;
        private ConfigEntry<WandAppearance> _appearance;
        private bool _reportedRefundFailure;

        /// <summary>
        /// Construction order matters: selection is built before _custom exists, so its callbacks
        /// read the field lazily with ?.; the controller is built after _custom is assigned and
        /// calls it directly.
        /// </summary>
        private void Awake()
        {
            _registry = VanillaSpellCatalog.CreateRegistry();
            _runtime = new SpellRuntimeRegistry(_registry);
            _staffsOfFracturing = new StaffsOfFracturingCompatibility();
            // Marked admin-only and handed as an entry to CustomSpellNetwork, not as a read value.
            ConfigEntry<CustomSpellToggle> customSpells = Config.Bind(
                "Custom Spells", "Custom Added Spells", CustomSpellToggle.Off,
                new ConfigDescription(
                    "Enable Lumos and Telekinesis. Off by default. The server controls this setting in multiplayer; custom spells are always locked Off on a server without Universal Wand. In a local world you may choose On or Off.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ConfigEntry<bool> alternateCasting = Config.Bind(
                "Casting", "Enable Alternate Casting", true,
                "Built-in wand right-click: Trollstav when Dead Raiser is selected, otherwise Protection. Requires the alternate spell's unlock and uses its recorded level. Disable to use the selected spell's native secondary attack. MagicTweaks is not required.");
            var unlocks = new UnlockService();
            ConfigEntry<bool> unlockAllForTesting = Config.Bind(
                "Testing", "Unlock All Spells", false,
                "Temporarily makes every resolved wand spell available at level 1 without changing saved character progression. Disable after testing.");
            // The lambda reads unlockAllForTesting on every call, so toggling the entry takes
            // effect without rebuilding the service.
            var availability = new SpellAvailabilityService(
                _runtime, unlocks, () => unlockAllForTesting.Value,
                WandNetworkPolicy.Supports);
            WandStateStore states = new WandStateStore();
            WandCastingViewService castingView = new WandCastingViewService(_runtime);
            WandCastQualityService qualities = new WandCastQualityService();
            VanillaAttackExecutor executor = new VanillaAttackExecutor(castingView, qualities);
            SourceStaffProgressionScanner scanner = new SourceStaffProgressionScanner(
                _registry, _runtime, unlocks,
                message => Logger.LogWarning(message));

            unlocks.Progressed += (player, spell, quality) =>
                Logger.LogInfo("Recorded Universal Wand progression: " + spell +
                    " level " + quality + ".");

            _feedback = new WandFeedback();
            _items = new UniversalWandItemService(
                message => Logger.LogInfo(message),
                message => Logger.LogWarning(message));
            _appearance = Config.Bind(
                "Visuals",
                "Wand Appearance",
                WandAppearance.SilverCore,
                "SilverCore: wood, shiny silver base and faintly glowing purple core tip (default). ClassicWood: original plain wood. Local visual preference; applies immediately.");
            // Applies the saved appearance once before subscribing, since SettingChanged only
            // fires on later changes.
            UniversalWandVisualFactory.SetAppearance(_appearance.Value);
            _appearance.SettingChanged += OnAppearanceChanged;
            // Refund data lives under the BepInEx config folder, in UniversalWand/recipe-refunds.
            _refunds = new WandRefundService(
                _items,
                Path.Combine(BepInEx.Paths.ConfigPath, "UniversalWand", "recipe-refunds"),
                message => Logger.LogWarning(message));
            // Both providers are lambdas, so the StaffFireball prefab and the item identity are
            // looked up when the service asks; before ObjectDB exists, the prefab provider yields
            // null.
            _carriers = new WandCarrierService(
                () => ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("StaffFireball") : null,
                () => _items.Identity);
            _networkVisuals = new WandNetworkVisualService(
                _registry, states, availability, _items, qualities);

            // The last two callbacks let selection leave custom mode and cancel queued custom
            // casts; ?. makes them no-ops while _custom is still null.
            var selection = new WandSelectionService(
                _registry, availability,
                states, executor, _items, _feedback,
                () => alternateCasting.Value,
                message => Logger.LogInfo(message),
                message => Logger.LogWarning(message),
                player => _custom?.LeaveCustom(player),
                player => _custom?.CancelQueued(player));
            _customNetwork = new CustomSpellNetwork(
                customSpells, message => Logger.LogInfo(message));
            // Receives selection.CancelQueued, mirroring the callback above, so each controller
            // can cancel the other's queued cast.
            _custom = new CustomSpellController(
                _items, qualities, _customNetwork,
                _feedback.ShowCustom,
                message => Logger.LogError(message), selection.CancelQueued);
            HotkeyConfig hotkeys = new HotkeyConfig(Config, Logger);
            _controller = new SpellSelectionController(
                hotkeys,
                selection, _items, scanner, qualities,
                null,
                message => Logger.LogError(message),
                player => _custom.Cycle(player),
                player => _custom.IsSelected(player));

            // PatchContext is the static hand-off to the Harmony patches. It is filled before
            // PatchAll below, so patched code never runs ahead of it, and OnDestroy clears every
            // entry again.
            PatchContext.Registry = _registry;
            PatchContext.Unlocks = unlocks;
            PatchContext.CastQualities = qualities;
            PatchContext.ProjectileSnapshots = new WandProjectileSnapshotService();
            PatchContext.Carriers = _carriers;
            PatchContext.NetworkVisuals = _networkVisuals;
            PatchContext.Progression = scanner;
            PatchContext.Items = _items;
            PatchContext.Selection = selection;
            PatchContext.CustomSpells = _custom;
            PatchContext.LogError = message => Logger.LogError(message);
            // The API shares this registry; OnSpellRegistered then re-resolves and schedules
            // source registration for each added spell.
            UniversalWandApi.Initialize(_registry);
            UniversalWandApi.SpellRegistered += OnSpellRegistered;

            LocalizationManager.Instance.AddToken(
                "item_universalwand", PluginName, false);
            LocalizationManager.Instance.AddToken(
                "item_universalwand_description",
                "One wand for the magic weapons you have personally unlocked.",
                false);
            ItemManager.OnVanillaItemsAvailable += OnVanillaItemsAvailable;
            ItemManager.OnItemsRegistered += OnItemsRegistered;

            // The Harmony id is PluginGuid, which lets UnpatchSelf in OnDestroy remove just these
            // patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(UniversalWandPlugin).Assembly);
            Logger.LogInfo("Universal Wand " + PluginVersion + " initialized.");
        }

        private void Start()
        {
            // A non-null notice is logged as a warning; null means there is nothing to report.
            string conflict =
                MagicTweaksNotice.GetInstalledNotice();

            if (conflict != null)
            {
                Logger.LogWarning(conflict);
            }
        }

        /// <summary>
        /// A fresh ObjectDB: the gate is reset, the runtime resolves with warnings suppressed (null
        /// logger), and the item service initializes after resolution.
        /// </summary>
        private void OnVanillaItemsAvailable()
        {
            _sourceRegistration.Reset();
            _runtime.Resolve(ObjectDB.instance, null);
            _items.Initialize();
        }

        /// <summary>
        /// With no ObjectDB yet, nothing is resolved or scheduled here. Otherwise the runtime
        /// resolves now, and source registration is scheduled with the current frame for Update to
        /// pick up.
        /// </summary>
        private void OnSpellRegistered(SpellDefinition definition)
        {
            if (ObjectDB.instance != null)
            {
                _runtime.Resolve(ObjectDB.instance, null);
                _sourceRegistration.Schedule(ObjectDB.instance, Time.frameCount);
            }
        }

        /// <summary>
        /// Runs a quiet pass with no warning logger, then tells the gate that registration happened
        /// at this frame on this ObjectDB.
        /// </summary>
        private void OnItemsRegistered()
        {
            ResolveRegisteredSources(null);
            _sourceRegistration.MarkRegistered(ObjectDB.instance, Time.frameCount);
        }

        /// <summary>
        /// Shared by the quiet pass in OnItemsRegistered and the deferred pass in Update, which
        /// passes a warning logger.
        /// </summary>
        private void ResolveRegisteredSources(Action<string> logWarning)
        {
            try
            {
                // A compatibility failure is caught and logged, so the runtime resolve below still
                // runs.
                if (_staffsOfFracturing != null)
                {
                    _staffsOfFracturing.TryRegister(
                        _registry, ObjectDB.instance,
                        message => Logger.LogInfo(message), logWarning);
                }
            }
            catch (Exception caught)
            {
                Logger.LogError(
                    "Optional Staffs of Fracturing compatibility failed " +
                    "without disabling the base wand: " + caught);
            }

            if (ObjectDB.instance != null)
            {
                _runtime.Resolve(ObjectDB.instance, logWarning);
            }
        }

        /// <summary>
        /// The deferred registration pass runs before the ticks, so they see spells resolved this
        /// frame.
        /// </summary>
        private void Update()
        {
            if (_sourceRegistration.TryConsume(
                    ObjectDB.instance, Time.frameCount))
            {
                ResolveRegisteredSources(message => Logger.LogWarning(message));
            }

            try
            {
                _refunds?.Tick();
                _reportedRefundFailure = false;
            }
            catch (Exception caught)
            {
                if (!_reportedRefundFailure)
                {
                    Logger.LogError(
                        "Wand refund failed safely; casting remains available: " +
                        caught);
                }

                _reportedRefundFailure = true;
            }

            try
            {
                _customNetwork?.Tick();
                _reportedCustomNetworkFailure = false;
            }
            catch (Exception caught)
            {
                if (!_reportedCustomNetworkFailure)
                {
                    Logger.LogError(
                        "Custom spell synchronization failed: " + caught);
                }

                _reportedCustomNetworkFailure = true;

                // After a sync failure, the network is forced into FailClosed every time, not only
                // on the first logged failure.
                if (_customNetwork != null)
                {
                    _customNetwork.FailClosed();
                }
            }

            // Exceptions from the controller and custom ticks are not caught here, so one would
            // end this frame's Update before the visual sync.
            if (_controller != null)
            {
                _controller.Tick();
            }

            _custom?.Tick();
            try
            {
                // Ticks with the local player; after a failure it is tried again on the next
                // frame, since this runs every Update.
                _networkVisuals?.Tick(Player.m_localPlayer);
                _reportedNetworkFailure = false;
            }
            catch (Exception caught)
            {
                if (!_reportedNetworkFailure)
                {
                    Logger.LogError(
                        "Universal Wand equipment synchronization failed and " +
                        "will retry: " + caught);
                }

                _reportedNetworkFailure = true;
            }
        }

        /// <summary>
        /// Teardown reverses Awake: handlers are detached and patches removed before shared
        /// services are released.
        /// </summary>
        private void OnDestroy()
        {
            if (_appearance != null)
            {
                _appearance.SettingChanged -= OnAppearanceChanged;
            }

            if (_custom != null)
            {
                _custom.Dispose();
            }

            if (_customNetwork != null)
            {
                _customNetwork.Dispose();
            }

            ItemManager.OnVanillaItemsAvailable -= OnVanillaItemsAvailable;
            ItemManager.OnItemsRegistered -= OnItemsRegistered;
            UniversalWandApi.SpellRegistered -= OnSpellRegistered;

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }

            if (_feedback != null)
            {
                _feedback.Dispose();
            }

            // Must run before CastQualities is nulled below, since it reads the instance through
            // PatchContext.
            if (PatchContext.CastQualities != null)
            {
                PatchContext.CastQualities.RestoreAll();
            }

            PatchContext.Registry = null;
            PatchContext.Unlocks = null;
            PatchContext.CastQualities = null;
            PatchContext.ProjectileSnapshots = null;
            PatchContext.Carriers = null;
            PatchContext.NetworkVisuals = null;
            PatchContext.Progression = null;
            PatchContext.Items = null;
            PatchContext.Selection = null;
            PatchContext.CustomSpells = null;
            PatchContext.LogError = null;
            // Called last, after the patches are gone.
            UniversalWandVisualFactory.ReleaseUnusedResources();
        }

        /// <summary>
        /// Reapplies the new appearance immediately when the entry changes.
        /// </summary>
        private void OnAppearanceChanged(object sender, EventArgs args)
        {
            UniversalWandVisualFactory
                .SetAppearance(_appearance.Value);
        }
    }
}

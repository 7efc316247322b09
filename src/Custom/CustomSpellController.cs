/*
 * Runs the wand's custom spell modes for the local player, alongside the native staff spells. Each
 * wand's chosen mode is kept in a weak table and cycled through CustomSpellCatalog. Each Tick
 * hands held-button state to the module for that mode: the wisp light or telekinesis.
 * TryHandleAttack lets the custom path take an attack press whenever a custom mode is selected,
 * and applies cooldowns and one cast per press. Mode changes made during an attack are queued and
 * applied by Tick once the attack ends. Network events reset the modules when the world or
 * permission changes, and replay received visuals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UniversalWand.Core;
using UniversalWand.Game;
using UniversalWand.Input;
using UnityEngine;

namespace UniversalWand.Custom
{
    /// <summary>
    /// Keeps one active module, player, wand and mode at a time; Activate switches them and
    /// StopActive clears them.
    /// </summary>
    internal sealed class CustomSpellController : IDisposable
    {
        private readonly UniversalWandItemService _items;
        private readonly WandCastQualityService _qualities;
        private readonly CustomSpellNetwork _network;
        private readonly Action<string> _feedback;
        private readonly Action<string> _log;
        /// <summary>
        /// Optional; Cycle calls it before changing mode, whether or not a player attack is in
        /// progress.
        /// </summary>
        private readonly Action<Player> _cancelNativeQueue;
        private WispLightSpell _light;
        private TelekinesisSpell _telekinesis;
        private ICustomSpellModule[] _modules;
        private readonly GameplayInputGate _input = new GameplayInputGate();
        /// <summary>
        /// Keys are mode plus ":" plus the bool's text, for example "custom.light:True" for a
        /// secondary cast. Each value is the Time.time before which that cast is refused.
        /// </summary>
        private readonly Dictionary<string, float> _cooldowns = new Dictionary<string, float>();
        /// <summary>
        /// Weak keys let a wand's selection go away with the item. Not readonly because a world
        /// reset replaces the whole table.
        /// </summary>
        private ConditionalWeakTable<ItemDrop.ItemData, Selection> _selections = new ConditionalWeakTable<ItemDrop.ItemData, Selection>();
        private ICustomSpellModule _activeModule;
        /// <summary>
        /// The queued pair holds a mode chosen mid-attack. It only applies while the same wand
        /// instance is still held.
        /// </summary>
        private ItemDrop.ItemData _activeWand, _queuedWand;
        private Player _activePlayer;
        private string _activeMode, _queuedMode;
        /// <summary>
        /// A consumed flag means a press already produced its one cast. Tick clears it when the raw
        /// button is released, and Activate clears it when the mode or wand changes.
        /// </summary>
        private bool _primaryConsumed, _secondaryConsumed, _disposed;
        /// <summary>
        /// Incremented by the context's NextCastId callback.
        /// </summary>
        private int _castId;
        /// <summary>
        /// Unscaled time before which Tell drops messages.
        /// </summary>
        private float _nextFeedback;

        internal CustomSpellController(
            UniversalWandItemService items,
            WandCastQualityService qualities,
            CustomSpellNetwork network,
            Action<string> feedback,
            Action<string> log,
            Action<Player> cancelNativeQueue = null)
        {
            _items = items;
            _qualities = qualities;
            _network = network;
            _feedback = feedback;
            _log = log;
            _cancelNativeQueue = cancelNativeQueue;
            CreateModules();
            // A world change clears selections, a lost permission keeps them, and both dispose and
            // recreate the modules.
            _network.WorldChanged += ResetEffects;
            _network.PermissionChanged += OnPermission;
            _network.VisualReceived += PlayVisual;
        }

        private void CreateModules()
        {
            _light = new WispLightSpell();
            _telekinesis = new TelekinesisSpell();
            _modules = new ICustomSpellModule[] { _light, _telekinesis };
        }

        private void OnPermission(bool enabled) { if (!enabled) ResetEffects(false); }
        private void ResetEffects() { ResetEffects(true); }
        private void ResetEffects(bool clearSelections)
        {
            // Disposed modules are replaced at the end, so after Dispose nothing may be rebuilt.
            if (_disposed) return;
            foreach (var module in _modules)
            {
                try { module.Dispose(); }
                catch (Exception ex) { _log?.Invoke("Custom spell cleanup failed: " + ex); }
            }
            // The weak table is replaced rather than emptied.
            if (clearSelections) _selections = new ConditionalWeakTable<ItemDrop.ItemData, Selection>();
            _activeModule = null; _activeWand = null; _activePlayer = null; _activeMode = null;
            _queuedWand = null; _queuedMode = null; _cooldowns.Clear();
            _primaryConsumed = false; _secondaryConsumed = false;
            // New instances are needed because the old ones were just disposed.
            CreateModules();
        }

        private string Mode(ItemDrop.ItemData wand) => wand != null && _selections.TryGetValue(wand, out Selection s) ? s.Mode : null;
        internal bool IsSelected(Player player) => player != null && _items.IsWand(player.GetCurrentWeapon()) && CustomSpellCatalog.Contains(Mode(player.GetCurrentWeapon()));

        internal void Cycle(Player player)
        {
            if (player == null || !_items.IsWand(player.GetCurrentWeapon())) return;
            if (!_network.Allowed) { Tell("Custom Added Spells: Off. Enable locally or on a supported server."); return; }
            _cancelNativeQueue?.Invoke(player);
            ItemDrop.ItemData wand = player.GetCurrentWeapon();
            // Cycling starts from a mode already queued for this wand, so repeated presses in one
            // attack keep advancing. For example, with A stored and B queued, the next press
            // queues the mode after B.
            string current = ReferenceEquals(_queuedWand, wand) ? _queuedMode : Mode(wand);
            string next = CustomSpellCatalog.Next(current);
            if (player.InAttack()) { _queuedWand = wand; _queuedMode = next; return; }
            Select(player, wand, next);
        }

        private void Select(Player player, ItemDrop.ItemData wand, string mode)
        {
            // Ends any cast the quality service is tracking on this wand before the mode changes.
            _qualities.EndCast(wand);
            _selections.GetOrCreateValue(wand).Mode = mode;
            _queuedWand = null; _queuedMode = null;
            Activate(player, wand, mode);
            // Goes straight to the feedback callback, so it is not throttled like Tell.
            _feedback?.Invoke(CustomSpellCatalog.DisplayName(mode));
        }

        internal void LeaveCustom(Player player)
        {
            _queuedWand = null; _queuedMode = null;
            // Clearing the stored mode makes Tick's catalog check fail, so the module stays
            // stopped on later frames.
            if (player != null && player.GetCurrentWeapon() is ItemDrop.ItemData wand && _selections.TryGetValue(wand, out Selection s)) s.Mode = null;
            StopActive();
        }

        internal void CancelQueued(Player player)
        {
            _queuedWand = null; _queuedMode = null;
        }

        /// <summary>
        /// "custom.light" maps to the light module, any telekinesis mode to the telekinesis module,
        /// and anything else to null.
        /// </summary>
        private ICustomSpellModule Module(string mode)
        {
            return mode == "custom.light" ? _light
                : CustomSpellCatalog.IsTelekinesis(mode) ? _telekinesis : null;
        }

        private void Activate(Player player, ItemDrop.ItemData wand, string mode)
        {
            ICustomSpellModule module = Module(mode);
            // The old module is stopped only when the player or wand changes or a different module
            // takes over. A switch between two telekinesis modes keeps the same module running,
            // but still re-arms both buttons.
            bool same = _activePlayer == player && ReferenceEquals(_activeWand, wand);
            if (!same || !ReferenceEquals(module, _activeModule)) _activeModule?.Stop(_activePlayer);
            if (!same || mode != _activeMode) { _primaryConsumed = false; _secondaryConsumed = false; }
            _activePlayer = player; _activeWand = wand; _activeMode = mode; _activeModule = module;
        }
        private void StopActive() { _activeModule?.Stop(_activePlayer); _activeModule = null; _activePlayer = null; _activeWand = null; _activeMode = null; _primaryConsumed = _secondaryConsumed = false; }

        internal void Tick()
        {
            if (_disposed) return;
            try
            {
                var player = Player.m_localPlayer;
                ItemDrop.ItemData wand = player != null ? player.GetCurrentWeapon() : null;
                // A queued mode is dropped once the held wand changes, or the player is gone or
                // dead.
                if (_queuedWand != null && (!ReferenceEquals(wand, _queuedWand) || player == null || player.IsDead()))
                { _queuedWand = null; _queuedMode = null; }
                if (player != null && ReferenceEquals(_queuedWand, wand) && _queuedMode != null && !player.InAttack() && _network.Allowed)
                    Select(player, wand, _queuedMode);
                string mode = Mode(wand);
                // Every failed check stops the active module, each frame.
                if (!_network.Allowed || player == null || player.IsDead() || !_items.IsWand(wand) || !CustomSpellCatalog.Contains(mode)) { StopActive(); return; }
                Activate(player, wand, mode);
                var context = Context(player, wand, mode);
                // Consumed flags are cleared from raw button state before input gating. Blocked
                // input therefore does not re-arm a press that is still being held.
                if (!context.PrimaryHeld) _primaryConsumed = false;
                if (!context.SecondaryHeld) _secondaryConsumed = false;
                bool inputAllowed = _input.Allows(player);
                context.GameplayInputAllowed = inputAllowed;
                // While the gate refuses, the module sees no buttons held; GameplayInputAllowed
                // tells it why.
                if (!inputAllowed) { context.PrimaryHeld = false; context.SecondaryHeld = false; context.BlockHeld = false; }
                _activeModule.Tick(context);
            }
            catch (Exception ex) { StopActive(); _log?.Invoke("Custom spell update failed: " + ex); }
        }

        /// <summary>
        /// Returns false only when the item is not a wand or carries no custom mode. Every other
        /// path returns true, so the caller treats the attack as taken by the custom path. accepted
        /// reports a cast the module took. nativeProtection asks the caller to use the native
        /// protection spell instead.
        /// </summary>
        internal bool TryHandleAttack(Player player, ItemDrop.ItemData wand, bool secondary, out bool accepted, out bool nativeProtection)
        {
            accepted = false; nativeProtection = false;
            string mode = Mode(wand);
            if (!_items.IsWand(wand) || !CustomSpellCatalog.Contains(mode)) return false;
            try
            {
                // Busy or blocked states swallow the attack without casting or consuming the
                // press.
                if (!_network.Allowed || player == null || !CustomSpellUtility.IsOwner(player)
                    || player.InAttack() || player.InDodge() || player.IsStaggering() || player.IsTeleporting() || player.InCutscene()
                    || !_input.Allows(player)) return true;
                Activate(player, wand, mode);
                if (secondary ? _secondaryConsumed : _primaryConsumed) return true;
                // Modes that use protection hand the secondary button to the native spell. They
                // skip cooldowns and the module, and consume the press.
                if (secondary && CustomSpellCatalog.UsesProtection(mode))
                {
                    _secondaryConsumed = true; nativeProtection = true; return true;
                }
                string key = mode + ":" + secondary;
                if (_cooldowns.TryGetValue(key, out float until) && Time.time < until) return true;
                CustomSpellContext context = Context(player, wand, mode);
                accepted = _activeModule != null && _activeModule.TryCast(context, secondary);
                // The press is consumed even when the module rejects the cast, so holding the
                // button does not retry it.
                if (secondary) _secondaryConsumed = true; else _primaryConsumed = true;
                // Only accepted casts start a cooldown; a 2-second cooldown cast at Time.time 10
                // blocks that key until 12.
                if (accepted) _cooldowns[key] = Time.time + CustomSpellCatalog.Cooldown(mode, secondary);
            }
            catch (Exception ex) { _log?.Invoke("Custom spell cast failed without invoking a native staff: " + ex); }
            return true;
        }

        private CustomSpellContext Context(Player player, ItemDrop.ItemData wand, string mode)
        {
            // The session is captured now, so the context's IsAllowed turns false once the network
            // session changes or the controller is disposed.
            int session = _network.Session;
            // DeltaTime is clamped to 0–0.1 s so a long frame cannot make a module overshoot.
            // NextCastId wraps from int.MaxValue back to 1, so ids stay positive.
            return new CustomSpellContext
            {
                Caster = player, Wand = wand, ModeId = mode, Origin = CustomSpellUtility.Tip(player),
                AimDirection = player.GetLookDir().normalized, DeltaTime = Mathf.Clamp(Time.deltaTime, 0f, 0.1f),
                PrimaryHeld = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"),
                SecondaryHeld = ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack"),
                BlockHeld = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"),
                IsAllowed = () => !_disposed && _network.Session == session && _network.Allowed,
                TrySpendEitr = amount => Spend(player, amount), Feedback = Tell,
                NextCastId = () => { _castId = _castId == int.MaxValue ? 1 : _castId + 1; return _castId; },
                PublishVisual = visual => _network.Publish(player, visual)
            };
        }
        private bool Spend(Player player, float amount)
        {
            // Non-finite or negative amounts, or a non-owner caster, are refused without any
            // message.
            if (!_network.Allowed || !CustomSpellUtility.IsOwner(player) || !CustomSpellUtility.Finite(amount) || amount < 0f) return false;
            if (!player.HaveEitr(amount)) { Tell("Not enough eitr."); return false; }
            player.UseEitr(amount); return true;
        }
        private void Tell(string message)
        {
            // At most one message per second of unscaled time; messages inside that window are
            // dropped, not queued.
            if (Time.unscaledTime < _nextFeedback) return;
            _nextFeedback = Time.unscaledTime + 1f;
            _feedback?.Invoke(message);
        }
        private void PlayVisual(CustomSpellVisual visual, Player caster)
        {
            // Light kinds go to the light module; every other kind, including unlisted ones, goes
            // to telekinesis.
            switch (visual.Kind)
            {
                case CustomVisualKind.LightThrown: case CustomVisualKind.LightPlaced:
                case CustomVisualKind.LightTip: case CustomVisualKind.LightTipOff:
                    _light.PlayVisual(visual, caster); break;
                case CustomVisualKind.SpiritOrbLaunch: case CustomVisualKind.SpiritOrbImpact:
                case CustomVisualKind.LightningStrike: case CustomVisualKind.ForwardShield: case CustomVisualKind.ForwardShieldOff:
                default:
                    _telekinesis.PlayVisual(visual, caster); break;
            }
        }
        public void Dispose()
        {
            // Runs once; handlers are removed before the modules are disposed, and the modules are
            // not recreated.
            if (_disposed) return; _disposed = true;
            _network.WorldChanged -= ResetEffects; _network.PermissionChanged -= OnPermission; _network.VisualReceived -= PlayVisual;
            foreach (var module in _modules)
            {
                try { module.Dispose(); }
                catch (Exception ex) { _log?.Invoke("Custom spell cleanup failed: " + ex); }
            }
            _cooldowns.Clear();
        }

        /// <summary>
        /// A mutable box, so a wand's mode can change in place inside the weak table.
        /// </summary>
        private sealed class Selection
        {
            internal string Mode;
        }
    }
}

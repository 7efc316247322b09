/*
 * Runs each frame for the local player: cast-quality upkeep, a throttled progression scan, a flush
 * of queued selections, then hotkey handling. Hotkeys are read only while the player is alive,
 * passes the input gate and holds a wand. The first pressed numbered slot wins, then the Extra
 * Spells group, then the custom cycle. With no key pressed, a selection is ensured unless the
 * player is attacking or a custom spell is selected. Each stage has its own try, so one failure
 * does not stop the others, and each stage and exception type is logged once.
 */
using System;
using System.Collections.Generic;
using UniversalWand.Game;
using UnityEngine;

namespace UniversalWand.Input;

internal sealed class SpellSelectionController
{
    private readonly HotkeyConfig _hotkeys;
    private readonly WandSelectionService _selection;
    private readonly UniversalWandItemService _items;
    private readonly SourceStaffProgressionScanner _progression;
    private readonly WandCastQualityService _castQualities;
    private readonly GameplayInputGate _inputGate;
    private readonly Action<string>? _logError;
    private readonly Action<Player>? _cycleCustom;
    private readonly Func<Player, bool>? _isCustomSelected;
    /// <summary>
    /// Holds "stage:exception type" keys that have already been logged.
    /// </summary>
    private readonly HashSet<string> _reportedFailures = new(StringComparer.Ordinal);

    internal SpellSelectionController(HotkeyConfig hotkeys, WandSelectionService selection,
        UniversalWandItemService items, SourceStaffProgressionScanner progression,
        WandCastQualityService castQualities, GameplayInputGate? inputGate = null,
        Action<string>? logError = null, Action<Player>? cycleCustom = null,
        Func<Player, bool>? isCustomSelected = null)
    {
        _hotkeys = hotkeys;
        _selection = selection;
        _items = items;
        _progression = progression;
        _castQualities = castQualities;
        _inputGate = inputGate ?? new GameplayInputGate();
        _logError = logError;
        _cycleCustom = cycleCustom;
        _isCustomSelected = isCustomSelected;
    }

    internal void Tick()
    {
        Player player = Player.m_localPlayer;
        try
        {
            // Runs before the null check, so this upkeep receives a null player when no local
            // player exists.
            _castQualities.Tick(player);
        }
        catch (Exception ex)
        {
            ReportFailure("cast-quality maintenance", ex);
        }

        if (player == null) return;
        try
        {
            _progression.Tick(player, Time.unscaledTime);
        }
        catch (Exception ex)
        {
            ReportFailure("progression scan", ex);
        }
        try
        {
            // Queued selections are flushed before the death and input checks, so they apply even
            // while hotkeys are ignored.
            _selection.FlushQueued(player);
            if (player.IsDead() || !_inputGate.Allows(player)) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (!_items.IsWand(weapon)) return;

            // Lowest slot first, so if two slots share a key, the lower slot wins.
            for (int slot = 0; slot < 10; slot++)
            {
                if (!_hotkeys.IsDown(slot)) continue;
                _selection.RequestSlot(player, slot);
                return;
            }
            if (_hotkeys.IsExtraSpellsDown()) { _selection.RequestGroup(player, "deep_north"); return; }
            if (_hotkeys.IsCustomSpellsDown()) { _cycleCustom?.Invoke(player); return; }
            // Ensuring a selection waits until the player is not attacking and no custom spell is
            // active.
            if (!player.InAttack()
                && (_isCustomSelected == null || !_isCustomSelected(player)))
                _selection.EnsureSelected(player, weapon);
        }
        catch (Exception ex)
        {
            ReportFailure("spell selection", ex);
        }
    }

    private void ReportFailure(string stage, Exception error)
    {
        // A repeat of the same stage and exception type is silent, but a new exception type in
        // that stage is still logged.
        if (_logError == null || !_reportedFailures.Add(stage + ":" + error.GetType().FullName)) return;
        _logError("Universal Wand " + stage + " failed and will retry: " + error);
    }
}

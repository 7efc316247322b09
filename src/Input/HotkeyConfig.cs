/*
 * Binds ten numbered spell-slot shortcuts and two cycle shortcuts in the BepInEx config, and warns
 * when any of them share a key. Each slot first reads its legacy "Slot N" entry, removes it, and
 * uses that value as the default for a new entry named after the spell. Any setting change re-runs
 * the duplicate check, which logs only when the set of conflicts changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UniversalWand.Core;
using UnityEngine;

namespace UniversalWand.Input;

internal sealed class HotkeyConfig
{
    /// <summary>
    /// Index 0-9 is the slot number, and each default matches the numpad digit.
    /// </summary>
    private readonly ConfigEntry<KeyboardShortcut>[] _entries = new ConfigEntry<KeyboardShortcut>[10];
    private readonly ConfigEntry<KeyboardShortcut> _extraSpells;
    private readonly ConfigEntry<KeyboardShortcut> _customSpells;
    private readonly ManualLogSource _log;
    private string? _lastConflictSignature;

    internal HotkeyConfig(ConfigFile config, ManualLogSource log)
    {
        _log = log;
        // Saving is paused while all entries are bound, then restored in finally and done once if
        // it was enabled.
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            Bind(config, 0, KeyCode.Keypad0, "Staff of Protection");
            Bind(config, 1, KeyCode.Keypad1, "Staff of Frost");
            Bind(config, 2, KeyCode.Keypad2, "Staff of Embers");
            Bind(config, 3, KeyCode.Keypad3, "Staff of Fracturing");
            Bind(config, 4, KeyCode.Keypad4, "Dundr");
            Bind(config, 5, KeyCode.Keypad5, "Staff of the Wild");
            // Slots 6 and 7 default to unbound.
            Bind(config, 6, KeyCode.None, "Reserved Numpad 6");
            Bind(config, 7, KeyCode.None, "Reserved Numpad 7");
            Bind(config, 8, KeyCode.Keypad8, "Dead Raiser");
            Bind(config, 9, KeyCode.Keypad9, "Trollstav");
            _extraSpells = config.Bind("Spell Selection", "Extra Spells Key", new KeyboardShortcut(KeyCode.KeypadEnter),
                "Cycle unlocked, available extra spells. Set to None to unbind. Numbered selection keys take priority if bindings overlap.");
            _extraSpells.SettingChanged += OnSettingChanged;
            _customSpells = config.Bind("Spell Selection", "Custom Spells Key", new KeyboardShortcut(KeyCode.KeypadPlus),
                "Cycle Lumos, Telekinesis. Spirit Orb and custom Lightning Strike are disabled. Requires Custom Added Spells On; None unbinds. Numbered keys and Extra Spells take precedence.");
            _customSpells.SettingChanged += OnSettingChanged;
        }
        finally
        {
            config.SaveOnConfigSet = save;
            if (save) config.Save();
        }
        ValidateConflicts();
    }

    /// <summary>
    /// Slots outside 0-9 throw from the array access.
    /// </summary>
    internal KeyboardShortcut this[int slot] => _entries[slot].Value;
    internal KeyboardShortcut ExtraSpells => _extraSpells.Value;
    internal KeyboardShortcut CustomSpells => _customSpells.Value;

    internal bool IsDown(int slot)
    {
        return IsDown(_entries[slot].Value);
    }

    internal bool IsExtraSpellsDown() => IsDown(_extraSpells.Value);
    internal bool IsCustomSpellsDown() => IsDown(_customSpells.Value);

    private static bool IsDown(KeyboardShortcut shortcut)
    {
        // True only on the frame the main key goes down with every modifier held. Other held keys
        // are not checked, and None never fires.
        if (shortcut.MainKey == KeyCode.None || !UnityInput.Current.GetKeyDown(shortcut.MainKey)) return false;
        foreach (KeyCode modifier in shortcut.Modifiers) if (!UnityInput.Current.GetKey(modifier)) return false;
        return true;
    }

    private void Bind(ConfigFile config, int slot, KeyCode key, string label)
    {
        KeyboardShortcut defaultValue = key == KeyCode.None ? KeyboardShortcut.Empty : new KeyboardShortcut(key);
        var legacy = new ConfigDefinition("Spell Selection", "Slot " + slot);
        // Binding the legacy entry reads any value still stored under "Slot N" in the file, or the
        // default otherwise.
        KeyboardShortcut current = config.Bind(legacy, defaultValue, new ConfigDescription("Legacy setting migrated automatically.")).Value;
        config.Remove(legacy);
        // The migrated value is only the default, so once the named entry exists in the file its
        // stored value wins. For example, a stored "Slot 3" of F3 becomes the default for "Staff
        // of Fracturing Key".
        _entries[slot] = config.Bind("Spell Selection", label + " Key", current,
            "Select " + label + ". Set to None to unbind. Other held gameplay keys no longer block selection.");
        _entries[slot].SettingChanged += OnSettingChanged;
    }

    private void OnSettingChanged(object sender, System.EventArgs args) => ValidateConflicts();

    private void ValidateConflicts()
    {
        // Twelve keys: slots 0-9, then Extra Spells at index 10 and Custom Spells at index 11.
        // Unbound shortcuts are written as "None".
        string[] serialized = new string[_entries.Length + 2];
        for (int i = 0; i < _entries.Length; i++)
            serialized[i] = _entries[i].Value.MainKey == KeyCode.None ? "None" : _entries[i].Value.Serialize();
        serialized[_entries.Length] = _extraSpells.Value.MainKey == KeyCode.None ? "None" : _extraSpells.Value.Serialize();
        serialized[_entries.Length + 1] = _customSpells.Value.MainKey == KeyCode.None ? "None" : _customSpells.Value.Serialize();
        var duplicates = HotkeyConflictDetector.FindDuplicates(serialized);
        string signature = string.Join(";", duplicates);
        // Warns only when the joined duplicate list is non-empty and differs from the last one.
        if (signature.Length > 0 && !string.Equals(signature, _lastConflictSignature, System.StringComparison.Ordinal))
            _log.LogWarning("Universal Wand hotkey conflict: " + signature +
                ". Lowest slot number wins; numbered slots take priority over Extra Spells, then Custom Spells.");
        // Storing an empty signature too means a conflict that is cleared and later returns is
        // logged again.
        _lastConflictSignature = signature;
    }
}

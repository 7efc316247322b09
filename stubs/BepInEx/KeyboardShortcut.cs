// Stand-in for BepInEx.Configuration.KeyboardShortcut: a main key plus modifier keys, stored as "Main + Mod".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // BepInEx throws for modifiers given without a main key and sorts modifiers by key
            // code.
            MainKey = mainKey;
            // No main key means no shortcut at all; modifiers are kept distinct, in the given order.
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(key => key != KeyCode.None && key != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => (IEnumerable<KeyCode>)_modifiers?.Clone() ?? new KeyCode[0];

        public string Serialize()
        {
            if (MainKey == KeyCode.None) return "None";
            var parts = new List<string> { MainKey.ToString() };
            if (_modifiers != null) parts.AddRange(_modifiers.Select(key => key.ToString()));
            return string.Join(" + ", parts);
        }

        /// <summary>Parses "Main + Mod + ..." (key names case-insensitive); any unknown key name gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            var keys = new List<KeyCode>();
            // Keys split only at + and match case-insensitively, and a bad name gives Empty
            // silently; BepInEx also splits at spaces, commas and similar marks, matches case
            // exactly and logs an error.
            foreach (string part in text.Split('+'))
            {
                string name = part.Trim();
                if (name.Length == 0 || name.IndexOf(',') >= 0 || char.IsDigit(name[0]) || name[0] == '-') return Empty;
                if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key)) return Empty;
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other)
        {
            if (MainKey != other.MainKey) return false;
            KeyCode[] mine = _modifiers ?? new KeyCode[0];
            KeyCode[] theirs = other._modifiers ?? new KeyCode[0];
            return mine.Length == theirs.Length && mine.All(key => Array.IndexOf(theirs, key) >= 0);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            int hash = (int)MainKey * 397;
            if (_modifiers != null)
                foreach (KeyCode key in _modifiers) hash ^= ((int)key).GetHashCode() * 31; // order-independent
            return hash;
        }

        public static bool operator ==(KeyboardShortcut left, KeyboardShortcut right) => left.Equals(right);
        public static bool operator !=(KeyboardShortcut left, KeyboardShortcut right) => !left.Equals(right);

        public override string ToString() => Serialize();
    }
}

/*
 * Describes spells as immutable records and indexes them by ID, direct slot and source prefab.
 * SpellRegistry.Register validates each definition and rejects any duplicate before it changes
 * state. It then adds the definition to each applicable index and drops the cached ordering.
 * Ordered and Group both sort by SortOrder and then by ordinal ID. Ordered is cached until the
 * next Register, while Group is rebuilt on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UniversalWand.Core
{
    public sealed class SpellDefinition
    {
        public SpellDefinition(
            string id,
            string sourcePrefab,
            string displayName,
            int directSlot,
            string selectorGroup,
            int sortOrder,
            float red,
            float green,
            float blue,
            SpellUnlockPolicy unlockPolicy = SpellUnlockPolicy.SourceWeapon,
            SpellCastStyle castStyle = SpellCastStyle.Projectile,
            string familyId = null,
            string dependencyId = null)
        {
            Id = id; SourcePrefab = sourcePrefab; DisplayName = displayName;
            DirectSlot = directSlot; SelectorGroup = selectorGroup; SortOrder = sortOrder;
            Red = red; Green = green; Blue = blue; UnlockPolicy = unlockPolicy;
            CastStyle = castStyle; FamilyId = familyId; DependencyId = dependencyId;
        }

        public string Id { get; }
        public string SourcePrefab { get; }
        public string DisplayName { get; }
        public int DirectSlot { get; }
        public string SelectorGroup { get; }
        public int SortOrder { get; }
        public float Red { get; }
        public float Green { get; }
        public float Blue { get; }
        public SpellUnlockPolicy UnlockPolicy { get; }
        public SpellCastStyle CastStyle { get; }
        public string FamilyId { get; }
        public string DependencyId { get; }

        /// <summary>
        /// Register calls this before indexing. An ID needs only lowercase ASCII letters, digits,
        /// '.', '_' or '-'. A SourceWeapon spell needs a source prefab. DirectSlot must fall
        /// between -1 and 9, and -1 is never indexed as a slot.
        /// </summary>
        internal void Validate()
        {
            if (string.IsNullOrWhiteSpace(Id) || !IsStableId(Id))
                throw new ArgumentException("Spell ID must contain only lowercase letters, digits, '.', '_' or '-'.", "Id");
            if (UnlockPolicy == SpellUnlockPolicy.SourceWeapon &&
                string.IsNullOrWhiteSpace(SourcePrefab))
                throw new ArgumentException("A source-weapon spell requires a source prefab.", "SourcePrefab");
            if (string.IsNullOrWhiteSpace(DisplayName))
                throw new ArgumentException("Display name is required.", "DisplayName");
            if (DirectSlot < -1 || DirectSlot > 9)
                throw new ArgumentOutOfRangeException("DirectSlot");
            if (string.IsNullOrWhiteSpace(SelectorGroup))
                throw new ArgumentException("Selector group is required.", "SelectorGroup");
        }

        private static bool IsStableId(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // && binds tighter than ||, so each range check is grouped as intended. Uppercase
                // letters, spaces and non-ASCII letters fail.
                bool valid = c >= 'a' && c <= 'z' || c >= '0' && c <= '9' ||
                    c == '.' || c == '_' || c == '-';
                if (!valid) return false;
            }
            return true;
        }
    }

    public sealed class SpellRegistry
    {
        private readonly Dictionary<string, SpellDefinition> _byId =
            new Dictionary<string, SpellDefinition>(StringComparer.Ordinal);
        private readonly Dictionary<int, SpellDefinition> _bySlot =
            new Dictionary<int, SpellDefinition>();
        private readonly Dictionary<string, SpellDefinition> _bySource =
            new Dictionary<string, SpellDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the sorted snapshot for Ordered. Null means stale, and Register resets it to null.
        /// </summary>
        private SpellDefinition[] _orderedCache;

        public int Count { get { return _byId.Count; } }

        public void Register(SpellDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException("definition");
            definition.Validate();
            // Every duplicate check runs before any Add, so a rejected definition leaves all three
            // indexes unchanged.
            if (_byId.ContainsKey(definition.Id))
                throw new InvalidOperationException("Duplicate spell ID: " + definition.Id);
            // Slot -1 skips the slot index, so any number of spells may share it.
            if (definition.DirectSlot >= 0 && _bySlot.ContainsKey(definition.DirectSlot))
                throw new InvalidOperationException("Duplicate direct-selection slot: " + definition.DirectSlot);
            // Spells without a source prefab, which non-SourceWeapon policies allow, stay out of
            // the source index.
            if (!string.IsNullOrEmpty(definition.SourcePrefab) &&
                _bySource.ContainsKey(definition.SourcePrefab))
                throw new InvalidOperationException("Duplicate source prefab: " + definition.SourcePrefab);

            _byId.Add(definition.Id, definition);
            if (definition.DirectSlot >= 0) _bySlot.Add(definition.DirectSlot, definition);
            if (!string.IsNullOrEmpty(definition.SourcePrefab))
                _bySource.Add(definition.SourcePrefab, definition);
            _orderedCache = null;
        }

        public bool TryGet(string id, out SpellDefinition definition)
        {
            // Dictionary lookup throws on a null key, so null is answered as not found. TryGetSlot
            // needs no guard because int keys are never null.
            if (id == null) { definition = null; return false; }
            return _byId.TryGetValue(id, out definition);
        }

        public bool TryGetSlot(int slot, out SpellDefinition definition)
        {
            return _bySlot.TryGetValue(slot, out definition);
        }

        public bool TryGetSource(string sourcePrefab, out SpellDefinition definition)
        {
            if (sourcePrefab == null) { definition = null; return false; }
            return _bySource.TryGetValue(sourcePrefab, out definition);
        }

        public IReadOnlyList<SpellDefinition> Ordered()
        {
            // Two spells with SortOrder 5 and IDs "b" and "a" come out as "a", "b". The same array
            // is returned to every caller until the cache is reset.
            if (_orderedCache == null)
                _orderedCache = _byId.Values.OrderBy(value => value.SortOrder)
                    .ThenBy(value => value.Id, StringComparer.Ordinal).ToArray();
            return _orderedCache;
        }

        public IReadOnlyList<SpellDefinition> Group(string selectorGroup)
        {
            // An unknown or null group yields an empty array, which Cycle turns into null.
            return _byId.Values
                .Where(value => string.Equals(value.SelectorGroup, selectorGroup, StringComparison.Ordinal))
                .OrderBy(value => value.SortOrder)
                .ThenBy(value => value.Id, StringComparer.Ordinal)
                .ToArray();
        }
    }
}

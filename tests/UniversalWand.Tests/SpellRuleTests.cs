/*
 * Tests the pure spell rules in the core namespace with no game running: the progression string
 * codec, registry validation and ordering, choosing and cycling the selection within a group, the
 * secondary-cast route, hotkey conflict detection and the unlock-all quality override. Small
 * helpers build definitions with defaults and fill registries from lists, so each test sets only
 * the fields it checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniversalWand.Core;
using Xunit;

namespace UniversalWand.Tests
{
    public class SpellRuleTests
    {
        private static SpellDefinition Spell(string id, int slot = -1, string group = "staff", int sort = 0,
            string source = "", string name = "Spell")
        {
            // An empty source defaults to Staff_ plus the id, so registered spells get distinct
            // sources; a null source passes through unchanged so that its rejection can be tested.
            return new SpellDefinition(id, source == "" ? "Staff_" + id : source, name, slot, group, sort, 1f, 1f, 1f);
        }

        private static SpellRegistry Registry(params SpellDefinition[] spells)
        {
            var registry = new SpellRegistry();
            foreach (SpellDefinition spell in spells) registry.Register(spell);
            return registry;
        }

        [Fact]
        public void ProgressionCodecKeepsSafeEntriesSortedWithTheHighestQualityPerId()
        {
            // The input holds a duplicate a (2, then 5), a zero, the values 100 and 101, an id
            // with a comma and a blank id.
            string encoded = ProgressionCodec.Encode(new Dictionary<string, int> { ["b"] = 3, ["a"] = 2, ["c"] = 0, ["d"] = 101, ["e"] = 100, ["x,y"] = 4, [" "] = 1 }
                .Concat(new[] { new KeyValuePair<string, int>("a", 5) }));

            // Only qualities from 1 to 100 survive, a duplicate keeps its highest value (a=5), ids
            // with a comma or only whitespace are dropped, and the pairs follow the 2| prefix
            // sorted by id; null encodes as just the prefix.
            Assert.Equal("2|a=5,b=3,e=100", encoded);
            Assert.Equal("2|", ProgressionCodec.Encode(null));
            Assert.Equal(new Dictionary<string, int> { ["a"] = 5, ["b"] = 3, ["e"] = 100 }, ProgressionCodec.Decode(encoded));
            // Decoding drops the same bad entries plus malformed pairs (no value, no equals sign,
            // a non-numeric value, an extra pipe) and keeps the highest duplicate. Any other
            // prefix, or none at all, yields an empty map.
            Assert.Equal(new Dictionary<string, int> { ["a"] = 5, ["b"] = 3 },
                ProgressionCodec.Decode("2|b=3,a=5,a=2,x=0,y=101,=4,z=,w,q=high,p|q=2"));
            Assert.Empty(ProgressionCodec.Decode("1|a=1"));
            Assert.Empty(ProgressionCodec.Decode("a=1"));
        }

        [Fact]
        public void ChoosePrefersTheStoredThenThePreferredThenTheFirstAvailableSpell()
        {
            SpellRegistry registry = Registry(Spell("c", sort: 3), Spell("a", sort: 1), Spell("b", sort: 2));
            Func<SpellDefinition, bool> notA = spell => spell.Id != "a";

            // Stored c is available, so it wins. Stored a is excluded, so preferred c is used. If
            // both fail, the first available spell in sort order is taken, which is b because a is
            // excluded. If nothing is available, the result is null.
            Assert.Equal("c", SelectionPlanner.Choose(registry, "c", "b", notA).Id);
            Assert.Equal("c", SelectionPlanner.Choose(registry, "a", "c", notA).Id);
            Assert.Equal("b", SelectionPlanner.Choose(registry, "gone", "a", notA).Id);
            Assert.Null(SelectionPlanner.Choose(registry, "c", "b", spell => false));
        }

        [Fact]
        public void CycleWrapsWithinItsSelectorGroupAndSkipsUnavailableSpells()
        {
            SpellRegistry registry = Registry(Spell("a", sort: 1), Spell("b", sort: 2), Spell("c", sort: 3),
                Spell("other", group: "trollstav", sort: 4));
            Func<SpellDefinition, bool> all = spell => true;

            // Cycling from c wraps to a, and from a it skips the unavailable b to reach c. A
            // current id outside the group restarts at the group's first spell. No available
            // spell, or an unknown group, gives null.
            Assert.Equal("a", SelectionPlanner.Cycle(registry, "staff", "c", all).Id);
            Assert.Equal("c", SelectionPlanner.Cycle(registry, "staff", "a", spell => spell.Id != "b").Id);
            Assert.Equal("a", SelectionPlanner.Cycle(registry, "staff", "other", all).Id);
            Assert.Null(SelectionPlanner.Cycle(registry, "staff", "a", spell => false));
            Assert.Null(SelectionPlanner.Cycle(registry, "missing", "a", all));
        }

        [Fact]
        public void SecondaryCastIsNativeWithoutAlternateCastingElseTrollstavForDeadRaiserElseProtection()
        {
            // A false first argument gives Native whatever the second is; with true, the second
            // argument picks Trollstav over Protection.
            Assert.Equal(SecondaryCastRoute.Native, SecondaryCastPlanner.Choose(false, true));
            Assert.Equal(SecondaryCastRoute.Trollstav, SecondaryCastPlanner.Choose(true, true));
            Assert.Equal(SecondaryCastRoute.Protection, SecondaryCastPlanner.Choose(true, false));
            // Selected and Native have the same underlying value.
            Assert.Equal(SecondaryCastRoute.Native, SecondaryCastRoute.Selected);
        }

        [Fact]
        public void HotkeyConflictsIgnoreUnboundKeysReportSortedDuplicatesAndLetTheLowestSlotWin()
        {
            // None in any letter case, empty strings and whitespace all count as unbound.
            var bindings = new[] { "None", "Z", "A", "", "Z", " ", "none", "A", "None", "", "Z" };

            // Each duplicated key is reported once, in sorted order.
            Assert.Equal(new[] { "A", "Z" }, HotkeyConflictDetector.FindDuplicates(bindings));
            // Each key maps to its lowest index: Z first appears at 1 and A at 2.
            Assert.Equal(new Dictionary<string, int> { ["Z"] = 1, ["A"] = 2 }, HotkeyConflictDetector.FindLowestSlotWinners(bindings));
        }

        [Fact]
        public void RegisterRejectsInvalidDefinitionsAndDuplicatesWithoutKeepingThem()
        {
            var registry = Registry(Spell("fire", slot: 1, source: "StaffFireball"));

            // An uppercase id is rejected as invalid with ArgumentException rather than treated as
            // a duplicate of fire. A null source, a blank name and an empty group are rejected in
            // the same way.
            Assert.Throws<ArgumentException>(() => registry.Register(Spell("Fire")));
            Assert.Throws<ArgumentException>(() => registry.Register(Spell("ice", source: null)));
            Assert.Throws<ArgumentException>(() => registry.Register(Spell("ice", name: " ")));
            Assert.Throws<ArgumentException>(() => registry.Register(Spell("ice", group: "")));
            // Slots outside the allowed range throw; -1 means no slot and is accepted further
            // down.
            Assert.Throws<ArgumentOutOfRangeException>(() => registry.Register(Spell("ice", slot: 10)));
            Assert.Throws<ArgumentOutOfRangeException>(() => registry.Register(Spell("ice", slot: -2)));
            // A repeated id, a slot already taken or a source already used raise
            // InvalidOperationException instead.
            Assert.Throws<InvalidOperationException>(() => registry.Register(Spell("fire", slot: 2)));
            Assert.Throws<InvalidOperationException>(() => registry.Register(Spell("ice", slot: 1)));
            Assert.Throws<InvalidOperationException>(() => registry.Register(Spell("ice", source: "StaffFireball")));
            // Rejected definitions leave nothing behind, so the count is still 1 and ice is
            // absent.
            Assert.Equal(1, registry.Count);
            Assert.False(registry.TryGet("ice", out _));

            // Dots, dashes, underscores and digits are allowed in ids, and several spells may
            // share slot -1.
            registry.Register(Spell("ice-1.b_2", slot: -1));
            registry.Register(Spell("frost", slot: -1));
            Assert.Equal(3, registry.Count);
        }

        [Fact]
        public void OrderedAndGroupSortBySortOrderThenIdAndOrderedSeesLaterRegistrations()
        {
            SpellRegistry registry = Registry(Spell("b", sort: 1), Spell("z", sort: 0), Spell("a", sort: 1),
                Spell("t", group: "trollstav", sort: 0));

            // Ordered spans all groups by sort order and then by id, so t (0) precedes z (0), then
            // a and b (1). Group filters to one group and keeps the same order.
            Assert.Equal(new[] { "t", "z", "a", "b" }, registry.Ordered().Select(spell => spell.Id));
            Assert.Equal(new[] { "z", "a", "b" }, registry.Group("staff").Select(spell => spell.Id));

            // A spell registered after earlier calls, with sort -1, shows up first, so Ordered
            // reflects later registrations.
            registry.Register(Spell("first", sort: -1));
            Assert.Equal("first", registry.Ordered()[0].Id);
        }

        [Fact]
        public void EffectiveQualityUsesTheRecordedValueAndUnlockAllOnlyLiftsZero()
        {
            // Recorded values pass through unchanged, unlock all lifts only 0 to 1, and a negative
            // value throws.
            Assert.Equal(5, ProgressionOverridePlanner.GetEffectiveQuality(5, true));
            Assert.Equal(1, ProgressionOverridePlanner.GetEffectiveQuality(0, true));
            Assert.Equal(0, ProgressionOverridePlanner.GetEffectiveQuality(0, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => ProgressionOverridePlanner.GetEffectiveQuality(-1, true));
        }
    }
}

/*
 * Tests the wand's rules outside the game: refund eligibility and claim marks, the refund engine
 * driven through a fake ledger and a fake destination, the file-backed ledger, what other players
 * see, migration of legacy selection keys and the item identity check. The fakes record what the
 * engine does: the ledger counts reservations and hands out a single receipt, and the destination
 * grants a set number of inventory slots and records ground drops, with switches that make it
 * unready, overstate its space or fail when dropping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UniversalWand.Core;
using UniversalWand.Game;
using UniversalWand.Refunds;
using Xunit;

namespace UniversalWand.Tests
{
    public class WandRuleTests
    {
        /// <summary>
        /// Keeps the last Complete or Failed call as text with its added and dropped counts, plus
        /// whether Dispose ran.
        /// </summary>
        private sealed class FakeReceipt : IRefundReceipt
        {
            internal string Record;
            internal bool Disposed;

            public void Complete(int added, int dropped) { Record = "complete " + added + "/" + dropped; }
            public void Failed(int added, int dropped) { Record = "failed " + added + "/" + dropped; }
            public void Dispose() { Disposed = true; }
        }

        private sealed class FakeLedger : IRefundLedger
        {
            internal RefundReservation Answer = RefundReservation.Reserved;
            internal readonly FakeReceipt Receipt = new FakeReceipt();
            internal int Calls;

            /// <summary>
            /// The shared receipt is handed out only with a Reserved answer; any other answer
            /// leaves it null.
            /// </summary>
            public RefundReservation Reserve(long playerId, out IRefundReceipt receipt)
            {
                Calls++;
                receipt = Answer == RefundReservation.Reserved ? Receipt : null;
                return Answer;
            }
        }

        private sealed class FakeDestination : IRefundDestination
        {
            internal bool Ready = true;
            internal int Space;
            internal bool OverstatesSpace;
            internal bool DropThrows;
            internal Action OnPrepare;
            internal readonly List<string> Drops = new List<string>();

            /// <summary>
            /// OnPrepare runs before readiness is reported, which lets a test start a nested refund
            /// while the outer one is still in progress.
            /// </summary>
            public bool Prepare(IReadOnlyList<RefundMaterial> materials) { OnPrepare?.Invoke(); return Ready; }
            /// <summary>
            /// With OverstatesSpace set, CanAddOne keeps answering yes after Space reaches zero
            /// while AddOne fails, so the engine meets a failed add.
            /// </summary>
            public bool CanAddOne(RefundMaterial material) => OverstatesSpace || Space > 0;
            /// <summary>
            /// Post-decrement: an add succeeds only while Space was still positive, and Space keeps
            /// falling below zero after failures.
            /// </summary>
            public bool AddOne(RefundMaterial material) => Space-- > 0;

            public void Drop(RefundMaterial material, int amount)
            {
                if (DropThrows) throw new IOException("ground");
                Drops.Add(material.Prefab + ":" + amount);
            }
        }

        /// <summary>
        /// The baseline eligible candidate is a wand with the same non-zero id for player, profile
        /// and recorded crafter, and empty item and character data, so it has no recipe stamp and
        /// no claim marks.
        /// </summary>
        private static RefundCandidate Candidate()
        {
            return new RefundCandidate
            {
                IsWand = true, PlayerId = 42, ProfileId = 42, RecordedCrafter = 42,
                ItemData = new Dictionary<string, string>(), CharacterData = new Dictionary<string, string>()
            };
        }

        [Fact]
        public void RefundIsOnlyForAnUnclaimedOldRecipeWandCraftedByThisCharacter()
        {
            Assert.True(WandRefundPolicy.Eligible(Candidate()));
            Assert.False(WandRefundPolicy.Eligible(null));
            // Each entry breaks exactly one condition: not a wand, cheated, all ids zero, a
            // mismatched profile or crafter, missing data maps, the current recipe already
            // stamped, an item claim, or a character claim.
            var breaks = new Action<RefundCandidate>[]
            {
                c => c.IsWand = false, c => c.Cheated = true, c => c.PlayerId = c.ProfileId = c.RecordedCrafter = 0,
                c => c.ProfileId = 7, c => c.RecordedCrafter = 7, c => c.ItemData = null, c => c.CharacterData = null,
                c => c.ItemData[WandRefundPolicy.RecipeKey] = WandRefundPolicy.CurrentRecipe,
                c => c.ItemData[WandRefundPolicy.ItemClaimKey] = "42",
                c => c.CharacterData[WandRefundPolicy.CharacterClaimKey] = "complete"
            };
            for (int i = 0; i < breaks.Length; i++)
            {
                RefundCandidate candidate = Candidate();
                breaks[i](candidate);
                Assert.False(WandRefundPolicy.Eligible(candidate), "case " + i);
            }

            RefundCandidate claimed = Candidate();
            // Marking writes the given status onto the character and the player id onto the item.
            WandRefundPolicy.MarkClaimed(claimed, "complete");
            Assert.Equal("complete", claimed.CharacterData[WandRefundPolicy.CharacterClaimKey]);
            Assert.Equal("42", claimed.ItemData[WandRefundPolicy.ItemClaimKey]);
        }

        [Fact]
        public void RefundFillsTheInventoryDropsTheRestAndRecordsCompletion()
        {
            var ledger = new FakeLedger();
            var destination = new FakeDestination { Space = 25 };
            RefundCandidate candidate = Candidate();

            // The refund totals 57 units. Filling 25 slots takes all 20 YggdrasilWood and 5 Eitr,
            // so 25 Eitr, 5 BlackCore and 2 GemstoneRed are dropped, 32 units in all.
            RefundResult result = new WandRefundEngine(ledger).TryRefund(candidate, destination);

            Assert.Equal((RefundOutcome.Complete, 25, 32), (result.Outcome, result.Added, result.Dropped));
            Assert.Equal(new[] { "Eitr:25", "BlackCore:5", "GemstoneRed:2" }, destination.Drops);
            // The receipt records the completed counts and is always disposed.
            Assert.Equal(("complete 25/32", true), (ledger.Receipt.Record, ledger.Receipt.Disposed));
            Assert.Equal("complete", candidate.CharacterData[WandRefundPolicy.CharacterClaimKey]);
            Assert.Equal("42", candidate.ItemData[WandRefundPolicy.ItemClaimKey]);
        }

        [Fact]
        public void RefundAlreadyInTheLedgerOnlyMarksTheCharacter()
        {
            var ledger = new FakeLedger { Answer = RefundReservation.AlreadyClaimed };
            var destination = new FakeDestination { Space = 100 };
            RefundCandidate candidate = Candidate();

            // When the ledger already holds a claim, only the character mark is set to claimed;
            // the destination keeps its 100 slots and receives no drops.
            Assert.Equal(RefundOutcome.AlreadyClaimed, new WandRefundEngine(ledger).TryRefund(candidate, destination).Outcome);
            Assert.Equal("claimed", candidate.CharacterData[WandRefundPolicy.CharacterClaimKey]);
            Assert.Equal(100, destination.Space);
            Assert.Empty(destination.Drops);
        }

        [Fact]
        public void RefundIsDeferredWithoutReservingWhenTheDestinationIsNotReadyOrARefundIsRunning()
        {
            var ledger = new FakeLedger();
            var engine = new WandRefundEngine(ledger);
            RefundCandidate candidate = Candidate();
            RefundOutcome nested = RefundOutcome.Complete;
            // The destination reports not ready, and while it is being prepared a nested TryRefund
            // runs on the same engine.
            var destination = new FakeDestination { Ready = false, OnPrepare = () => nested = engine.TryRefund(Candidate(), new FakeDestination()).Outcome };

            // Both the outer and the nested refunds are deferred, the ledger is never asked, and
            // the candidate stays eligible for a later try.
            Assert.Equal(RefundOutcome.Deferred, engine.TryRefund(candidate, destination).Outcome);
            Assert.Equal(RefundOutcome.Deferred, nested);
            Assert.Equal(0, ledger.Calls);
            Assert.True(WandRefundPolicy.Eligible(candidate));
        }

        /// <summary>
        /// In the first case CanAddOne overstates 3 slots, so the fourth add fails after 3 were
        /// delivered. In the second, 25 units fit and then the first drop throws, so nothing counts
        /// as dropped.
        /// </summary>
        [Theory]
        [InlineData(true, false, 3)]
        [InlineData(false, true, 25)]
        public void RefundThatBreaksAfterReservingFailsKeepsTheMarksAndRecordsWhatWasDelivered(bool overstatesSpace, bool dropThrows, int added)
        {
            var ledger = new FakeLedger();
            var destination = new FakeDestination { Space = overstatesSpace ? 3 : 25, OverstatesSpace = overstatesSpace, DropThrows = dropThrows };
            RefundCandidate candidate = Candidate();

            RefundResult result = new WandRefundEngine(ledger).TryRefund(candidate, destination);

            // Either way the outcome is Failed with an error, the receipt records what was
            // delivered and is disposed, and the character mark stays claimed rather than
            // complete.
            Assert.Equal((RefundOutcome.Failed, added, 0), (result.Outcome, result.Added, result.Dropped));
            Assert.NotNull(result.Error);
            Assert.Equal(("failed " + added + "/0", true), (ledger.Receipt.Record, ledger.Receipt.Disposed));
            Assert.Equal("claimed", candidate.CharacterData[WandRefundPolicy.CharacterClaimKey]);
        }

        [Fact]
        public void RefundOfAnIneligibleCandidateIsNotEligibleAndTouchesNothing()
        {
            var ledger = new FakeLedger();
            RefundCandidate candidate = Candidate();
            candidate.Cheated = true;

            // An ineligible candidate neither reserves with the ledger nor writes any character
            // mark.
            Assert.Equal(RefundOutcome.NotEligible, new WandRefundEngine(ledger).TryRefund(candidate, new FakeDestination()).Outcome);
            // NotEligible and None have the same underlying value.
            Assert.Equal(RefundOutcome.None, RefundOutcome.NotEligible);
            Assert.Equal(0, ledger.Calls);
            Assert.Empty(candidate.CharacterData);
        }

        [Fact]
        public void LedgerReservesEachPlayerOnceInAReceiptFile()
        {
            // A unique temporary directory keeps ledger files apart between runs.
            string directory = Path.Combine(Path.GetTempPath(), "uw-ledger-" + Guid.NewGuid().ToString("N"));
            try
            {
                var ledger = new WandRefundLedger(directory);
                Assert.Equal(RefundReservation.Reserved, ledger.Reserve(7, out IRefundReceipt receipt));
                receipt.Complete(3, 4);
                receipt.Dispose();
                string text = File.ReadAllText(Directory.GetFiles(directory).Single());
                // The file opens with the claimed record, and Complete appends the status and the
                // confirmed counts.
                Assert.Contains("player=7\nstatus=claimed\n", text);
                Assert.EndsWith("status=complete\nconfirmed-inventory=3\nconfirmed-ground=4\n", text);

                // A fresh ledger on the same directory sees the earlier file, so a claim holds
                // across instances and gives no receipt.
                Assert.Equal(RefundReservation.AlreadyClaimed, new WandRefundLedger(directory).Reserve(7, out IRefundReceipt again));
                Assert.Null(again);
                // Another player id reserves on its own, while id 0 is out of range.
                Assert.Equal(RefundReservation.Reserved, ledger.Reserve(8, out IRefundReceipt other));
                other.Dispose();
                Assert.Throws<ArgumentOutOfRangeException>(() => ledger.Reserve(0, out _));
            }
            finally
            {
                // Clean-up runs even when an assertion fails.
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void OthersSeeTheSelectedSourceStaffAndTheWandOnlyForAMatchingIdentity()
        {
            // With no selection, others see the fireball staff; otherwise they see the selected
            // staff.
            Assert.Equal("StaffFireball", WandNetworkRules.EquippedPrefab(null));
            Assert.Equal("StaffIceShards", WandNetworkRules.EquippedPrefab("StaffIceShards"));
            // The wand shows only when the two ids match, are non-zero and the flag is set.
            Assert.True(WandNetworkRules.ShowWand(5, 5, true));
            Assert.False(WandNetworkRules.ShowWand(5, 5, false));
            Assert.False(WandNetworkRules.ShowWand(0, 0, true));
            Assert.False(WandNetworkRules.ShowWand(5, 6, true));
        }

        [Fact]
        public void SelectionStoreMigratesLegacyKeysAndPrefersTheCurrentOne()
        {
            var store = new WandStateStore();
            var legacy = new ItemDrop.ItemData();
            legacy.m_customData["player.universalwand.selected.v1"] = "fire";
            var both = new ItemDrop.ItemData();
            both.m_customData["universalwand.selected.v2"] = "ice";
            both.m_customData["player.universalwand.selected.v1"] = "fire";

            // Reading a legacy-only item moves its value to the v2 key. When both keys exist, v2
            // wins and the legacy key is removed. An item with no custom data reads as null.
            Assert.Equal("fire", store.Read(legacy));
            Assert.Equal(new Dictionary<string, string> { ["universalwand.selected.v2"] = "fire" }, legacy.m_customData);
            Assert.Equal("ice", store.Read(both));
            Assert.Equal(new Dictionary<string, string> { ["universalwand.selected.v2"] = "ice" }, both.m_customData);
            Assert.Null(store.Read(new ItemDrop.ItemData { m_customData = null }));
        }

        [Fact]
        public void SelectionStoreWriteReplacesOrRemovesTheSelectionAndDropsLegacyKeys()
        {
            var store = new WandStateStore();
            var wand = new ItemDrop.ItemData { m_customData = null };
            // Writing to an item with no custom data creates the dictionary.
            store.Write(wand, "fire");
            Assert.Equal("fire", wand.m_customData["universalwand.selected.v2"]);

            wand.m_customData["player.universalwand.selected.v1"] = "ice";
            wand.m_customData["other"] = "kept";
            // Writing null removes the selection and any legacy key but keeps unrelated entries.
            store.Write(wand, null);
            Assert.Equal(new Dictionary<string, string> { ["other"] = "kept" }, wand.m_customData);
        }

        [Fact]
        public void TheWandIsItsPrefabOrAnItemStampedOne()
        {
            // The wand prefab name counts with no data at all; any other prefab counts only when
            // its marker is exactly "1".
            Assert.True(WandItemIdentity.IsWand("UniversalWand", null));
            Assert.True(WandItemIdentity.IsWand("StaffFireball", new Dictionary<string, string> { [WandItemIdentity.ItemKey] = "1" }));
            Assert.False(WandItemIdentity.IsWand("StaffFireball", new Dictionary<string, string> { [WandItemIdentity.ItemKey] = "true" }));
            Assert.False(WandItemIdentity.IsWand("StaffFireball", new Dictionary<string, string>()));
            Assert.False(WandItemIdentity.IsWand("StaffFireball", null));
        }
    }
}

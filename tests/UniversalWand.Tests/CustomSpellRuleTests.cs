/*
 * Checks the pure rules behind the custom spells without booting the game. These rules are spell
 * cycling and cooldowns in CustomSpellCatalog, the gate that decides whether custom spells are
 * active, and validation of network visuals. They also cover the wisp's flight curve, the
 * telekinesis secondary-button gesture, throw damage, and the follow distance and anchor. Most
 * tests feed boundary values such as NaN, infinities, negatives or values just past a limit, to
 * pin how each rule clamps or rejects input.
 */
using System;
using System.Linq;
using UniversalWand.Core;
using UniversalWand.Custom;
using UnityEngine;
using Xunit;

namespace UniversalWand.Tests
{
    public class CustomSpellRuleTests
    {
        /// <summary>
        /// Next treats null, or any spell outside the custom pair (Lightning here), as a fresh
        /// start at Light. So cycling from a vanilla spell enters the custom pair at Lumos.
        /// </summary>
        [Fact]
        public void NextCyclesLumosAndTelekinesisAndStartsAtLumos()
        {
            Assert.Equal(CustomSpellCatalog.Telekinesis, CustomSpellCatalog.Next(CustomSpellCatalog.Light));
            Assert.Equal(CustomSpellCatalog.Light, CustomSpellCatalog.Next(CustomSpellCatalog.Telekinesis));
            Assert.Equal(CustomSpellCatalog.Light, CustomSpellCatalog.Next(null));
            Assert.Equal(CustomSpellCatalog.Light, CustomSpellCatalog.Next(CustomSpellCatalog.Lightning));
        }

        /// <summary>
        /// The flag changes the cooldown: Telekinesis is 0 s with true and 0.3 s with false, and
        /// Light with true is 0.35 s. Vanilla spells such as SpiritOrb and Lightning keep their own
        /// values.
        /// </summary>
        [Fact]
        public void CooldownDependsOnTheModeAndTelekinesisHoldIsFree()
        {
            Assert.Equal(0f, CustomSpellCatalog.Cooldown(CustomSpellCatalog.Telekinesis, true));
            Assert.Equal(0.3f, CustomSpellCatalog.Cooldown(CustomSpellCatalog.Telekinesis, false));
            Assert.Equal(0.2f, CustomSpellCatalog.Cooldown(CustomSpellCatalog.SpiritOrb, false));
            Assert.Equal(0.35f, CustomSpellCatalog.Cooldown(CustomSpellCatalog.Light, true));
            Assert.Equal(5f, CustomSpellCatalog.Cooldown(CustomSpellCatalog.Lightning, false));
        }

        /// <summary>
        /// Outside a world the result is always off. With authority, only localOn matters, so
        /// nothing needs confirming. A client ignores localOn and needs confirmed, serverOn and
        /// leaseFresh all true; any single one false turns it off.
        /// </summary>
        [Theory]
        [InlineData(false, true, true, true, true, true, false)]
        [InlineData(true, true, true, false, false, false, true)]
        [InlineData(true, true, false, true, true, true, false)]
        [InlineData(true, false, false, true, true, true, true)]
        [InlineData(true, false, true, false, true, true, false)]
        [InlineData(true, false, true, true, false, true, false)]
        [InlineData(true, false, true, true, true, false, false)]
        public void EffectiveNeedsAWorldThenTheLocalSettingOnTheAuthorityOrAConfirmedFreshServerOnAClient(
            bool inWorld, bool authority, bool localOn, bool confirmed, bool serverOn, bool leaseFresh, bool expected)
        {
            Assert.Equal(expected, CustomSpellCatalog.Effective(inWorld, authority, localOn, confirmed, serverOn, leaseFresh));
        }

        private static CustomSpellVisual Visual(CustomVisualKind kind = CustomVisualKind.LightThrown)
        {
            return new CustomSpellVisual { Kind = kind, CastId = 1, Direction = new Vector3(0f, 0f, 100f), Duration = 35f, Magnitude = 1000f, Variant = 3 };
        }

        /// <summary>
        /// Of kinds 0 to 13, only 1–4 and 10–12 pass. The base visual sits exactly on each upper
        /// bound: Duration 35, Magnitude 1000, Variant 3 and a direction of length 100. Each break
        /// then pushes one field just past its bound, makes it non-finite, or zeroes CastId.
        /// </summary>
        [Fact]
        public void NetworkAcceptsOnlyLiveKindsWithFiniteBoundedValues()
        {
            Assert.Equal(new[] { 1, 2, 3, 4, 10, 11, 12 },
                Enumerable.Range(0, 14).Where(kind => CustomSpellNetwork.Validate(Visual((CustomVisualKind)kind))));

            var breaks = new Action<CustomSpellVisual>[]
            {
                v => v.CastId = 0, v => v.Origin.x = float.NaN, v => v.Target.z = float.NegativeInfinity,
                v => v.Duration = 35.01f, v => v.Duration = -0.01f, v => v.Magnitude = 1000.5f, v => v.Magnitude = -0.5f,
                v => v.Variant = 4, v => v.Variant = -1, v => v.Direction.z = 100.01f
            };
            // Each case starts from a fresh visual, so only one field is broken at a time, and the
            // index in the message names the failing case.
            for (int i = 0; i < breaks.Length; i++)
            {
                CustomSpellVisual visual = Visual();
                breaks[i](visual);
                Assert.False(CustomSpellNetwork.Validate(visual), "case " + i);
            }
            Assert.False(CustomSpellNetwork.Validate(null));
        }

        /// <summary>
        /// The wisp covers 12 m per second up to 1.25 s, reaching 15 m, then eases toward 18 m. At
        /// 2 s it is at 15 + 3(1 − e^−3) ≈ 17.85 m. Negative time gives 0.
        /// </summary>
        [Fact]
        public void WispCoastsLinearlyThenSettlesAtEighteenMetres()
        {
            Assert.Equal(0f, WispLightSpellMotion.DistanceAt(0f));
            Assert.Equal(0f, WispLightSpellMotion.DistanceAt(-1f));
            Assert.Equal(12f, WispLightSpellMotion.DistanceAt(1f), 4);
            Assert.Equal(15f, WispLightSpellMotion.DistanceAt(1.25f), 4);
            Assert.Equal(15f + 3f * (1f - Math.Exp(-3f)), WispLightSpellMotion.DistanceAt(2f), 4);
            Assert.Equal(18f, WispLightSpellMotion.DistanceAt(1000f), 4);
        }

        /// <summary>
        /// After Begin(acquisition: true), holding the grabbing press raises at once and its
        /// release does nothing, so the grab click cannot drop the body. After Begin(false), a
        /// short press releases, while a press held past 5 s turns into Raise on the next tick and
        /// its release does nothing. A press that starts with the second argument false never leads
        /// to a release.
        /// </summary>
        [Fact]
        public void TelekinesisGestureRaisesOnHoldsAndReleasesOnlyOnALaterShortPress()
        {
            var gesture = new TelekinesisSpellGesture();

            gesture.Begin(acquisition: true);
            Assert.Equal(TelekinesisSecondaryAction.Raise, gesture.Tick(true, true, 0.01f));
            Assert.Equal(TelekinesisSecondaryAction.None, gesture.Tick(false, true, 0.01f));

            gesture.Begin(acquisition: false);
            Assert.Equal(TelekinesisSecondaryAction.None, gesture.Tick(true, true, 0.05f));
            Assert.Equal(TelekinesisSecondaryAction.Release, gesture.Tick(false, true, 0.05f));

            gesture.Begin(acquisition: false);
            Assert.Equal(TelekinesisSecondaryAction.None, gesture.Tick(true, true, 5f));
            Assert.Equal(TelekinesisSecondaryAction.Raise, gesture.Tick(true, true, 0.15f));
            Assert.Equal(TelekinesisSecondaryAction.None, gesture.Tick(false, true, 0.01f));

            gesture.Begin(acquisition: false);
            Assert.Equal(TelekinesisSecondaryAction.None, gesture.Tick(true, false, 0.05f));
            Assert.Equal(TelekinesisSecondaryAction.None, gesture.Tick(false, true, 0.05f));
        }

        /// <summary>
        /// Below 4 m/s there is no damage, and infinite speed gives 0. The unskilled values fit 0.2
        /// × speed² (3.2 at 4, 20 at 10) capped at 160, so 40 m/s hits the cap. A first argument of
        /// 1 multiplies damage by 1.5 (30 at 10, 240 at 40). Values above 1 act as 1, and negative
        /// or NaN values act as 0. The second argument becomes SkillLevel, with negative and NaN
        /// values clamped to 0.
        /// </summary>
        [Fact]
        public void ThrowDamageStartsAtFourMetresPerSecondIsCappedThenScaledBySkill()
        {
            var unskilled = new TelekinesisSpellCastData(0f, 0f, 0);
            var master = new TelekinesisSpellCastData(1f, 100f, 0);

            Assert.Equal(0f, unskilled.DamageAtSpeed(3.99f));
            Assert.Equal(0f, unskilled.DamageAtSpeed(float.PositiveInfinity));
            Assert.Equal(3.2f, unskilled.DamageAtSpeed(4f), 4);
            Assert.Equal(160f, unskilled.DamageAtSpeed(40f), 4);
            Assert.Equal(30f, master.DamageAtSpeed(10f), 4);
            Assert.Equal(240f, master.DamageAtSpeed(40f), 4);
            Assert.Equal(30f, new TelekinesisSpellCastData(7f, 0f, 0).DamageAtSpeed(10f), 4);
            Assert.Equal(20f, new TelekinesisSpellCastData(-1f, 0f, 0).DamageAtSpeed(10f), 4);
            Assert.Equal(20f, new TelekinesisSpellCastData(float.NaN, 0f, 0).DamageAtSpeed(10f), 4);
            Assert.Equal(0f, new TelekinesisSpellCastData(0f, -5f, 0).SkillLevel);
            Assert.Equal(0f, new TelekinesisSpellCastData(0f, float.NaN, 0).SkillLevel);
        }

        /// <summary>
        /// Distance is clamped to 2.5–28 m, and NaN becomes 2.5. One pull step of 5 s from 10 m
        /// only reaches 9.4 m, so a long step does not pull the whole way. A pull from 3 m stops at
        /// 2.5 m. Raising adds 0.12 rad in 0.1 s, and further raising stops at 25 degrees.
        /// </summary>
        [Fact]
        public void FollowClampsDistancePullsNoCloserThanMinimumAndBoundsTheRaise()
        {
            Assert.Equal(2.5f, new TelekinesisSpellFollow(1f).Distance);
            Assert.Equal(28f, new TelekinesisSpellFollow(40f).Distance);
            Assert.Equal(2.5f, new TelekinesisSpellFollow(float.NaN).Distance);

            var far = new TelekinesisSpellFollow(10f);
            far.Move(true, false, 5f);
            Assert.Equal(9.4f, far.Distance, 4);

            var near = new TelekinesisSpellFollow(3f);
            near.Move(true, true, 0.1f);
            Assert.Equal(2.5f, near.Distance);
            Assert.Equal(0.12f, near.Elevation, 4);
            for (int i = 0; i < 20; i++) near.Move(false, true, 0.1f);
            Assert.Equal(25f * Mathf.Deg2Rad, near.Elevation, 5);
        }

        /// <summary>
        /// Anchor is the centre plus the normalised aim times Distance: (1,2,3) + 10·(1,0,0) =
        /// (11,2,3). A zero or non-finite aim is ignored and the last valid direction is reused.
        /// </summary>
        [Fact]
        public void AnchorLiesAlongTheAimAndKeepsTheLastValidAim()
        {
            var follow = new TelekinesisSpellFollow(10f);
            var center = new Vector3(1f, 2f, 3f);

            Assert.Equal(new Vector3(11f, 2f, 3f), follow.Anchor(center, new Vector3(2f, 0f, 0f)));
            Assert.Equal(new Vector3(11f, 2f, 3f), follow.Anchor(center, Vector3.zero));
            Assert.Equal(new Vector3(11f, 2f, 3f), follow.Anchor(center, new Vector3(0f, float.PositiveInfinity, 1f)));
        }
    }
}

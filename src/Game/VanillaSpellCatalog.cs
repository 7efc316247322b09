/*
 * Builds a new SpellRegistry filled with twelve fixed spell definitions, each keyed by one of the
 * "vanilla."-prefixed id constants below and tied to a staff name string. Every call to
 * CreateRegistry allocates and fills its own registry instance. All entries use the same unlock
 * policy and cast style, and they differ in their names, groups and numeric arguments.
 */
using UniversalWand.Core;

namespace UniversalWand.Game
{
    internal static class VanillaSpellCatalog
    {
        /// <summary>
        /// These ids are the registry keys that other code uses to look spells up, so changing a
        /// value changes which key existing lookups must use.
        /// </summary>
        internal const string ProtectionId = "vanilla.protection";
        internal const string FrostId = "vanilla.frost";
        internal const string EmbersId = "vanilla.embers";
        internal const string FracturingId = "vanilla.fracturing";
        internal const string DundrId = "vanilla.dundr";
        internal const string WildId = "vanilla.wild";
        internal const string DeadRaiserId = "vanilla.dead_raiser";
        internal const string TrollstavId = "vanilla.trollstav";
        internal const string EchoSpikeId = "vanilla.echo_spike";
        internal const string SpiritCallerId = "vanilla.spirit_caller";
        internal const string NorthernVengeanceId = "vanilla.northern_vengeance";
        internal const string LightningStrikeId = "vanilla.lightning_strike";

        /// <summary>
        /// Group names are shared across entries: DeepNorthGroup is used by four spells, while
        /// FracturingGroup is used only by the Fracturing entry.
        /// </summary>
        internal const string FracturingGroup = "fracturing";
        internal const string DeepNorthGroup = "deep_north";

        internal static SpellRegistry CreateRegistry()
        {
            // A fresh registry is created on each call, so registrations never carry over between
            // calls.
            var registry = new SpellRegistry();
            // Every entry below passes SpellUnlockPolicy.SourceWeapon and
            // SpellCastStyle.Projectile, so the entries differ only in their ids, names, groups
            // and numbers.
            registry.Register(new SpellDefinition(ProtectionId, "StaffShield", "Staff of Protection", 0, "protection", 0, 0.20f, 0.80f, 1f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            registry.Register(new SpellDefinition(FrostId, "StaffIceShards", "Staff of Frost", 1, "frost", 1, 0.65f, 0.90f, 1f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            registry.Register(new SpellDefinition(EmbersId, "StaffFireball", "Staff of Embers", 2, "embers", 2, 1.00f, 0.30f, 0.08f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            // This is the only entry that passes a trailing extra argument, and it repeats
            // FracturingGroup there.
            registry.Register(new SpellDefinition(FracturingId, "StaffClusterbomb", "Staff of Fracturing", 3, FracturingGroup, 30, 1.00f, 0.55f, 0.12f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile, FracturingGroup));
            registry.Register(new SpellDefinition(DundrId, "StaffLightning", "Dundr", 4, "dundr", 4, 0.65f, 0.90f, 1f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            registry.Register(new SpellDefinition(WildId, "StaffGreenRoots", "Staff of the Wild", 5, "wild", 5, 0.25f, 0.85f, 0.25f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            registry.Register(new SpellDefinition(DeadRaiserId, "StaffSkeleton", "Dead Raiser", 8, "dead_raiser", 8, 0.65f, 0.30f, 0.90f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            registry.Register(new SpellDefinition(TrollstavId, "StaffRedTroll", "Trollstav", 9, "trollstav", 9, 0.65f, 0.04f, 0.04f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            // The four Deep North entries pass -1 where the earlier entries pass small
            // non-negative numbers, and they take consecutive values 40 to 43 in the sixth
            // argument.
            registry.Register(new SpellDefinition(EchoSpikeId, "StaffOrbofAhri", "Echo Spike", -1, DeepNorthGroup, 40, 0.50f, 0.85f, 1f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            registry.Register(new SpellDefinition(SpiritCallerId, "StaffSpiritCaller", "Spirit Caller", -1, DeepNorthGroup, 41, 0.40f, 1f, 0.75f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            registry.Register(new SpellDefinition(NorthernVengeanceId, "StaffFrostOrbs", "Northern Vengeance", -1, DeepNorthGroup, 42, 0.70f, 0.90f, 1f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            registry.Register(new SpellDefinition(LightningStrikeId, "StaffThunderBlood", "Lightning Strike", -1, DeepNorthGroup, 43, 0.80f, 0.55f, 1f, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile));
            // The caller receives the filled registry and owns it from here.
            return registry;
        }
    }
}

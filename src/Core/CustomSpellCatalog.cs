using System;

namespace UniversalWand.Core
{
    // Modes that have no SpellRegistry entry yet (custom-only spells such as Lumos) still
    // need a stable token that the cast routers (IsCustomMode) and the Mode-changed
    // network sync accept. Keep the IDs namespaced so they can never collide with a
    // vanilla prefab name passed to Next().
    public static class CustomSpellCatalog
    {
        // Per-wand shared loop: Lumos <-> Telekinesis. Both are wand-only (no projectile).
        private static readonly string[] Modes =
        {
            Light,
            Telekinesis
        };

        public const string SpiritOrb    = "custom.spirit_orb";
        public const string Light        = "custom.light";
        // Kept only so old saves do not throw; it is no longer selectable in the cycle.
        public const string Lightning    = "custom.lightning_strike";
        public const string Telekinesis  = "custom.telekinesis";

        public static string Next(string current)
        {
            // An unknown ID gives an index of -1, so the next mode is Modes[0]. This covers null,
            // legacy SpiritOrb and Lightning, and vanilla prefab names. Light goes to Telekinesis
            // and Telekinesis back to Light.
            int index = Array.IndexOf(Modes, current);
            return Modes[(index + 1) % Modes.Length];
        }

        /// <summary>
        /// Only the two cycle modes count. SpiritOrb and Lightning return false here even though
        /// DisplayName and Cooldown still handle them.
        /// </summary>
        public static bool Contains(string id) => Array.IndexOf(Modes, id) >= 0;

        public static bool UsesProtection(string id) => false;

        public static bool IsTelekinesis(string id) => id == Telekinesis;

        public static string DisplayName(string id)
        {
            switch (id)
            {
                case SpiritOrb:   return "Spirit Orb";
                case Light:       return "Lumos";
                case Lightning:   return "Lightning Strike";
                case Telekinesis: return "Telekinesis";
                default:          return "Custom spell";
            }
        }

        /// <summary>
        /// Cooldown in seconds for a primary or secondary cast of the given mode.
        /// </summary>
        public static float Cooldown(string id, bool secondary)
        {
            // UsesProtection always returns false, so this branch never returns.
            if (secondary && UsesProtection(id)) return 0f;
            if (secondary && id == Telekinesis) return 0f;            // wand-only, no projectile spam cap needed
            if (id == SpiritOrb)  return 0.2f;
            if (id == Light)      return 0.35f;                       // each press replaces the live wisp anyway
            if (id == Lightning)  return 5f;                          // legacy (mode removed)
            return 0.3f;                                              // vanilla staffs (fireball, firebolt, ice)
        }

        /// <summary>
        /// The single activation predicate for custom spells. Outside a world they are off; the
        /// authority follows its own setting, and a client needs a confirmed server that has them on
        /// with a fresh lease. In a world the authority branch decides, even when that is false —
        /// the documented "old dedicated = Vanilla" behavior.
        /// </summary>
        public static bool Effective(bool inWorld, bool authority, bool localOn,
            bool confirmedServer, bool serverOn, bool leaseFresh)
        {
            if (!inWorld) return false;
            // A client needs all three server conditions; any one false turns custom spells off.
            return authority ? localOn : (confirmedServer && serverOn && leaseFresh);
        }
    }
}

namespace UniversalWand.Core
{
    public static class WandNetworkRules
    {
        public const string CarrierPrefab = "StaffFireball";

        // What other players see in the wand holder's hand: the selected spell's source staff, else the carrier.
        public static string EquippedPrefab(string sourcePrefab)
            => string.IsNullOrEmpty(sourcePrefab) ? CarrierPrefab : sourcePrefab;

        public static bool ShowWand(int hash, int marker, bool identityAvailable)
            => identityAvailable && hash != 0 && hash == marker;
    }
}

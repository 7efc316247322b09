/*
 * Pairs one material prefab name with the count the refund gives back.
 */
namespace UniversalWand.Refunds;

internal sealed class RefundMaterial
{
    internal readonly string Prefab;
    internal readonly int Amount;

    internal RefundMaterial(string prefab, int amount)
    {
        Prefab = prefab;
        Amount = amount;
    }
}

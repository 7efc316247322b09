/*
 * Receives refund materials, adding them one unit at a time through CanAddOne and AddOne, while
 * Drop takes a whole amount.
 */
using System.Collections.Generic;

namespace UniversalWand.Refunds;

internal interface IRefundDestination
{
    bool Prepare(IReadOnlyList<RefundMaterial> materials);
    bool CanAddOne(RefundMaterial material);
    bool AddOne(RefundMaterial material);
    void Drop(RefundMaterial material, int amount);
}

/*
 * Disposable receipt that records how a refund ended, as counts of added and dropped items.
 */
using System;

namespace UniversalWand.Refunds;

internal interface IRefundReceipt : IDisposable
{
    void Complete(int added, int dropped);
    void Failed(int added, int dropped);
}

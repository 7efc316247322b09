/*
 * Runs one refund attempt. It checks eligibility, prepares the destination, reserves the player's
 * claim in the ledger, and marks the item and character as claimed. It then adds each material one
 * unit at a time and drops whatever does not fit. A call made while another attempt is still
 * running returns Deferred instead of starting a second refund. The outcome is Deferred whenever
 * nothing was reserved, so the caller can retry; after a reservation, any exception gives Failed
 * and is reported to the receipt. A receipt that was obtained is disposed on every path.
 */
using System;

namespace UniversalWand.Refunds;

internal sealed class WandRefundEngine
{
    private readonly IRefundLedger _ledger;
    private bool _busy;

    internal WandRefundEngine(IRefundLedger ledger)
    {
        _ledger = ledger;
    }

    internal RefundResult TryRefund(RefundCandidate candidate, IRefundDestination destination)
    {
        var result = new RefundResult { Outcome = RefundOutcome.NotEligible };
        if (_busy)
        {
            result.Outcome = RefundOutcome.Deferred;
            return result;
        }
        if (!WandRefundPolicy.Eligible(candidate)) return result;

        _busy = true;
        IRefundReceipt receipt = null;
        var reserved = false;
        try
        {
            // Until the reservation succeeds, every early return and every exception reports
            // Deferred.
            result.Outcome = RefundOutcome.Deferred;
            if (destination == null || !destination.Prepare(WandRefundPolicy.Materials)) return result;
            if (_ledger.Reserve(candidate.PlayerId, out receipt) == RefundReservation.AlreadyClaimed)
            {
                WandRefundPolicy.MarkClaimed(candidate, "claimed");
                result.Outcome = RefundOutcome.AlreadyClaimed;
                return result;
            }
            reserved = true;
            if (receipt == null)
                throw new InvalidOperationException("Refund ledger reserved without a receipt; delivery blocked.");
            // The claim markers are written before any material is added, so the item cannot pass
            // Eligible again even if delivery fails partway.
            WandRefundPolicy.MarkClaimed(candidate, "claimed");
            foreach (var material in WandRefundPolicy.Materials)
            {
                var remaining = material.Amount;
                // Example: with 30 Eitr and room for 12 units, the loop adds 12 and the other 18
                // are dropped at the destination.
                while (remaining > 0 && destination.CanAddOne(material))
                {
                    if (!destination.AddOne(material))
                        throw new InvalidOperationException("Refund inventory insertion was rejected after its capacity check; stopped without retrying or dropping that unit.");
                    remaining--;
                    result.Added++;
                }
                if (remaining > 0)
                {
                    destination.Drop(material, remaining);
                    result.Dropped += remaining;
                }
            }
            receipt.Complete(result.Added, result.Dropped);
            WandRefundPolicy.MarkClaimed(candidate, "complete");
            result.Outcome = RefundOutcome.Complete;
        }
        catch (Exception ex)
        {
            result.Error = ex;
            result.Outcome = reserved ? RefundOutcome.Failed : RefundOutcome.Deferred;
            if (reserved && receipt != null)
            {
                try { receipt.Failed(result.Added, result.Dropped); }
                catch { }
            }
        }
        finally
        {
            if (receipt != null)
            {
                try { receipt.Dispose(); }
                catch { }
            }
            _busy = false;
        }
        return result;
    }
}

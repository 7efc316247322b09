/*
 * Reports a refund's outcome, units added and dropped, and any caught error.
 */
using System;

namespace UniversalWand.Refunds;

internal sealed class RefundResult
{
    internal RefundOutcome Outcome;
    internal int Added;
    internal int Dropped;
    internal Exception Error;
}

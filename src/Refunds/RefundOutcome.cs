namespace UniversalWand.Refunds;

internal enum RefundOutcome
{
    // The engine names it NotEligible, the service None: one outcome.
    NotEligible,
    /// <summary>
    /// Both names equal 0, the enum default, so an unset outcome reads as NotEligible.
    /// </summary>
    None = NotEligible,
    Deferred,
    AlreadyClaimed,
    Complete,
    Failed
}

/*
 * Result of reserving a refund: reserved now, or already claimed.
 */
namespace UniversalWand.Refunds;

internal enum RefundReservation
{
    Reserved,
    AlreadyClaimed
}

/*
 * Reserves a player's refund and returns Reserved or AlreadyClaimed, with the receipt given
 * through out.
 */
namespace UniversalWand.Refunds;

internal interface IRefundLedger
{
    RefundReservation Reserve(long playerId, out IRefundReceipt receipt);
}

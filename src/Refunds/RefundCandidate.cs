/*
 * Holds one wand's crafter ids plus the item and character data maps the refund policy checks and
 * marks.
 */
using System.Collections.Generic;

namespace UniversalWand.Refunds;

internal sealed class RefundCandidate
{
    internal bool IsWand;
    internal bool Cheated;
    internal long PlayerId;
    internal long ProfileId;
    internal long RecordedCrafter;
    internal IDictionary<string, string> ItemData;
    internal IDictionary<string, string> CharacterData;
}

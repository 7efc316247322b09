/*
 * Holds the refund rules: the fixed material list, the eligibility test, and the data keys that
 * stamp the recipe revision and record claims. An item qualifies only if it is a wand, is not
 * flagged Cheated, and has no recipe stamp and no item or character claim marker. Its player,
 * profile and recorded-crafter ids must also match, and they must be non-zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UniversalWand.Refunds;

internal static class WandRefundPolicy
{
    internal const string RecipeKey = "universalwand.recipe.revision";
    internal const string CurrentRecipe = "2";
    internal const string CharacterClaimKey = "universalwand.oldrecipe.refund.v1";
    internal const string ItemClaimKey = "universalwand.oldrecipe.refunded.v1";

    internal static readonly IReadOnlyList<RefundMaterial> Materials = Array.AsReadOnly(new[]
    {
        new RefundMaterial("YggdrasilWood", 20),
        new RefundMaterial("Eitr", 30),
        new RefundMaterial("BlackCore", 5),
        new RefundMaterial("GemstoneRed", 2)
    });

    internal static bool Eligible(RefundCandidate candidate)
    {
        return candidate != null
            && candidate.IsWand
            && !candidate.Cheated
            && candidate.PlayerId != 0L
            && candidate.PlayerId == candidate.ProfileId
            && candidate.RecordedCrafter == candidate.PlayerId
            && candidate.ItemData != null
            && candidate.CharacterData != null
            && !candidate.ItemData.ContainsKey(RecipeKey)
            && !candidate.ItemData.ContainsKey(ItemClaimKey)
            && !candidate.CharacterData.ContainsKey(CharacterClaimKey);
    }

    internal static void StampCurrentRecipe(IDictionary<string, string> data)
    {
        if (data != null) data[RecipeKey] = CurrentRecipe;
    }

    internal static void MarkClaimed(RefundCandidate candidate, string state)
    {
        // The character marker stores the state text, which is first "claimed" and later
        // "complete"; the item marker stores the player id in invariant-culture form.
        candidate.CharacterData[CharacterClaimKey] = state;
        candidate.ItemData[ItemClaimKey] = candidate.PlayerId.ToString(CultureInfo.InvariantCulture);
    }
}

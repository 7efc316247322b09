/*
 * Prepares a wand for a vanilla attack: the spell's view is applied to the wand's item data and
 * the cast quality is stored, with quality below 1 or a failed view application returning false
 * and storing no quality.
 */
using UniversalWand.Core;

namespace UniversalWand.Game;

internal sealed class VanillaAttackExecutor
{
    private readonly WandCastingViewService _views;
    private readonly WandCastQualityService _qualities;

    internal VanillaAttackExecutor(WandCastingViewService views, WandCastQualityService qualities)
    {
        _views = views;
        _qualities = qualities;
    }

    internal bool Prepare(ItemDrop.ItemData wand, SpellDefinition definition, int quality)
    {
        if (quality < 1 || !_views.Apply(wand, definition)) return false;
        _qualities.Set(wand, quality);
        return true;
    }

    internal bool PrepareSecondary(ItemDrop.ItemData wand, SpellDefinition? target, int targetQuality)
    {
        if (targetQuality < 1 || !_views.ApplyNativeSecondary(wand, target)) return false;
        _qualities.Set(wand, targetQuality);
        return true;
    }
}

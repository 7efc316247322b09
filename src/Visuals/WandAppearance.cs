/*
 * Two wand looks; SilverCore is first, so it is the default value 0.
 */
namespace UniversalWand.Visuals;

internal enum WandAppearance
{
    SilverCore,
    ClassicWood
}

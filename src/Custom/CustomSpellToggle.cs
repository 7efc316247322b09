/*
 * Two-state switch for a custom spell, with Off as the default value.
 */
namespace UniversalWand.Custom
{
    internal enum CustomSpellToggle
    {
        Off,
        On
    }
}

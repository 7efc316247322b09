/*
 * One-value enum of unlock policies; SourceWeapon is passed to each Staffs of Fracturing spell.
 */
namespace UniversalWand.Core
{
    public enum SpellUnlockPolicy
    {
        SourceWeapon
    }
}

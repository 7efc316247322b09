/*
 * One-value enum of cast styles; Projectile is passed to each Staffs of Fracturing spell.
 */
namespace UniversalWand.Core
{
    public enum SpellCastStyle
    {
        Projectile
    }
}

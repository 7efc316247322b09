/*
 * Chooses the secondary-cast route: Native when alternate casting is off, otherwise Trollstav for
 * the dead-raiser selection and Protection for everything else.
 */
namespace UniversalWand.Core
{
    public static class SecondaryCastPlanner
    {
        public static SecondaryCastRoute Choose(
            bool alternateCastingEnabled, bool deadRaiserSelected)
        {
            if (!alternateCastingEnabled) return SecondaryCastRoute.Native;
            return deadRaiserSelected
                ? SecondaryCastRoute.Trollstav
                : SecondaryCastRoute.Protection;
        }
    }
}

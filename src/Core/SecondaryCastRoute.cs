namespace UniversalWand.Core
{
    public enum SecondaryCastRoute
    {
        // The selected spell's own attack; the planner calls it Native, the selection service Selected.
        Native,
        Selected = Native,
        Protection,
        Trollstav
    }
}

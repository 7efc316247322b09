/*
 * Names three lightning phases, which get the int values 0, 1 and 2 in declaration order.
 */
namespace UniversalWand.Custom
{
    internal enum LightningPhase
    {
        PurpleGathering,
        BlueStrike,
        RedDischarge
    }
}

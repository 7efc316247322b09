/*
 * Three telekinesis secondary actions, with None as the default value 0.
 */
namespace UniversalWand.Custom
{
    internal enum TelekinesisSecondaryAction
    {
        None,
        Release,
        Raise
    }
}

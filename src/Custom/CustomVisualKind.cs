namespace UniversalWand.Custom
{
    // Sent over the network as an int; CustomSpellNetwork.Validate accepts 1..12.
    internal enum CustomVisualKind
    {
        /// <summary>
        /// These numbers are written to the network and into duplicate keys, so changing them
        /// desynchronises peers.
        /// </summary>
        LightThrown = 1,
        LightPlaced = 2,
        LightTip = 3,
        LightTipOff = 4,
        SpiritOrbLaunch = 5,
        SpiritOrbImpact = 6,
        LightningStrike = 7,
        ForwardShield = 8,
        ForwardShieldOff = 9,
        TelekinesisGrab = 10,
        TelekinesisThrow = 11,
        TelekinesisRelease = 12
    }
}

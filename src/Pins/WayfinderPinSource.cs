namespace CalneMex.Wayfinder.Pins
{
    /// <summary>
    /// How a pin came to be. Saved as its number. Manual and User name the same value: a pin the
    /// player made, which clean-up, collapse and suppression leave alone.
    /// </summary>
    internal enum WayfinderPinSource
    {
        AreaScan = 0,
        InteractionDiscovery = 1,
        Dynamic = 2,
        Manual = 3,
        User = Manual,
        Imported = 4,
        Vanilla = 5,
        Shared = 6,
        SystemBuiltIn = 7
    }
}

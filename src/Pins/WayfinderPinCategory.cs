namespace CalneMex.Wayfinder.Pins
{
    /// <summary>
    /// What a pin marks. Saved as its number, so the numbers stay fixed; the declaration order is
    /// the order the pin manager lists and cycles categories in. -1 is kept free as "none".
    /// </summary>
    internal enum WayfinderPinCategory
    {
        Unknown = 0,
        Resource = 1,
        Creature = 2,
        Boss = 3,
        Dungeon = 4,
        PointOfInterest = 5,
        Base = 6,
        Custom = 7,
        Spawner = 8,
        Habitat = 9,
        Sighting = 10,
        Vehicle = 11,
        Trader = 12,
        Portal = 13,
        Outpost = 14,
        Farm = 15,
        Dock = 16,
        Road = 17,
        Bridge = 18,
        Camp = 19,
        Storage = 20,
        Danger = 21
    }
}

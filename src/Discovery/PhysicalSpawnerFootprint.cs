/*
 * Plain data holder for a spawner's position and radius, plus a case-insensitive set of creature
 * prefab names tied to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    internal sealed class PhysicalSpawnerFootprint
    {
        internal Vector3 Position;
        internal float Radius;
        internal readonly HashSet<string> CreaturePrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}

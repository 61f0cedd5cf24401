/*
 * Serializable keyed point that stores its coordinates as three separate floats and builds a new
 * Vector3 from them on each Position read.
 */
using System;
using UnityEngine;

namespace CalneMex.Wayfinder.Pins
{
    [Serializable]
    internal sealed class WayfinderClusterMember
    {
        public string key;
        public float x;
        public float y;
        public float z;

        public Vector3 Position
        {
            get { return new Vector3(x, y, z); }
        }

        public WayfinderClusterMember()
        {
        }

        public WayfinderClusterMember(string memberKey, Vector3 position)
        {
            // A null key is stored as an empty string, so this constructor never leaves key null.
            key = memberKey ?? string.Empty;
            x = position.x;
            y = position.y;
            z = position.z;
        }
    }
}

/*
 * Plain record pairing an icon key with its sprite and the prefab and item details behind it.
 */
using UnityEngine;

namespace CalneMex.Wayfinder.Icons
{
    internal sealed class WayfinderIconEntry
    {
        internal string Key;
        internal string PrefabName;
        internal string RawName;
        internal Sprite Sprite;
        internal bool IsTrophy;
        internal string ItemTypeName;
    }
}

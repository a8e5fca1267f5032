/*
 * Holds one star's position, packed color and size as a value.
 */
using UnityEngine;

namespace GalacticDisk
{
    public struct GalaxyStar
    {
        public Vector3 position;
        public Color32 color;
        public float size;
    }
}

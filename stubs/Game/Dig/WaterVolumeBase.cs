// Stand-in for the stylised water asset's volume (Bitgem.VFX.StylisedWater): a box of water.
using UnityEngine;

namespace Bitgem.VFX.StylisedWater
{
    public class WaterVolumeBase : MonoBehaviour
    {
        // Box of water centred on the transform.
        public Vector3 size = Vector3.one;

        /// <summary>The water surface height above a point, null outside the volume's x/z extent.</summary>
        public float? GetHeight(Vector3 point)
        {
            var c = transform.position;
            if (Mathf.Abs(point.x - c.x) > size.x * 0.5f || Mathf.Abs(point.z - c.z) > size.z * 0.5f) return null;
            return c.y + size.y * 0.5f;
        }
    }
}

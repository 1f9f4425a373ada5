// Stand-in for Unity's LOD and LODGroup (UnityEngine): keep their levels; nothing switches because nothing is drawn.
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public bool enabled { get; set; } = true;

        public LODFadeMode fadeMode { get; set; }

        public Vector3 localReferencePoint { get; set; }

        public float size { get; set; } = 1f;

        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }
}

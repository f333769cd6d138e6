// Stand-in for the Anima2D package: sprite mesh renderers and the skinned mesh combiner, with sorting order and colour.
using UnityEngine;

namespace Anima2D
{
    public class SpriteMeshInstance : MonoBehaviour
    {
        public int sortingOrder { get; set; }
        public Color color { get; set; } = Color.white;
        public int meshVersion { get; private set; }

        public void UpdateCurrentMesh() { meshVersion++; }
    }

    public class SkinnedMeshCombiner : MonoBehaviour
    {
        public int SortingOrder { get; set; }
        public float alpha { get; private set; } = 1;

        public void SetSortOrder(int order) { SortingOrder = order; }
        public void SetAlpha(float a) { alpha = a; }
    }
}

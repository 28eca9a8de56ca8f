/*
 * Holds one hit between a segment and a mesh: how far along the segment it lies, the triangle
 * normal, whether the segment moves along that normal (dot product above zero), and the mesh index
 * it came from. The comparer sorts hits by segment fraction, smallest first.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace FenmeNia.Entities.CollisionShapes
{
    public class CollisionSurface
    {
        private float segmentFraction;
        private Vector3 normal;
        private bool facingForward;
        private ushort meshIndex;

        public float SegmentFraction
        {
            get { return segmentFraction; }
        }

        public Vector3 Normal
        {
            get { return normal; }
        }

        public bool FacingForward
        {
            get { return facingForward; }
        }

        public ushort MeshIndex
        {
            get { return meshIndex; }    
        }

        public CollisionSurface(float segmentFraction, Vector3 normal, bool facingForward, ushort meshIndex)
        {
            this.segmentFraction = segmentFraction;
            this.normal = normal;
            this.facingForward = facingForward;
            this.meshIndex = meshIndex;
        }
    }

    public class CollisionSurfaceComparer : IComparer<CollisionSurface>
    {
        public int Compare(CollisionSurface x, CollisionSurface y)
        {
            // Ascending by fraction, so hits at 0.7 and 0.2 sort as 0.2 then 0.7.
            return x.SegmentFraction.CompareTo(y.SegmentFraction);
        }
    }
}

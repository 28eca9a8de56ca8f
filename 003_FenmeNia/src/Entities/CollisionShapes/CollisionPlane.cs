using Microsoft.Xna.Framework;

namespace FenmeNia.Entities.CollisionShapes
{
    /// <summary>
    /// Plane of points p with Normal·p + D = 0, in the shape's local space.
    /// </summary>
    public class CollisionPlane : CollisionShape
    {
        public Vector3 Normal;
        public float D;

        public CollisionPlane()
            : base(CollisionShapeType.Plane)
        {
        }
    }
}

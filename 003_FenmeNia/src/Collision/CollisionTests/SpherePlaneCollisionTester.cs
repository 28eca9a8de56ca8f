using Microsoft.Xna.Framework;

using FenmeNia.Entities;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;

namespace FenmeNia.Collision.CollisionTests
{
    /// <summary>
    /// Handles the sphere as shape1 and the plane as shape2. Shapes given in the other order are
    /// swapped back by CollisionTester.TestCollision.
    /// </summary>
    public sealed class SpherePlaneCollisionTester : CollisionTester
    {
        static SpherePlaneCollisionTester()
        {
            singleton = new SpherePlaneCollisionTester();
        }

        protected override sbyte ShapeCollisionTest(CollisionShape shape1, CollisionShape shape2, out Vector3 shape1CollisionNormal, out Vector3 shape2CollisionNormal, out float intersection)
        {
            CollisionSphere sphere = shape1 as CollisionSphere;
            CollisionPlane plane = shape2 as CollisionPlane;

            // The hit test uses the sphere centre in the plane's local space, so a plane that has
            // moved is handled.
            Vector3 localSphereCentre = Global.SafeTransform(sphere.simulationState.Position, Matrix.Invert(plane.CurrentWorld));

            float value = Vector3.Dot(plane.Normal, localSphereCentre) + plane.D;

            if (value < (collisionTolerance + sphere.Radius))
            {
                shape1CollisionNormal = -plane.Normal;
                shape2CollisionNormal = plane.Normal;
                // The depth is worked out from the same local point used in
                // the hit test.
                intersection = Vector3.Dot(plane.Normal, localSphereCentre - (sphere.Radius * plane.Normal)) + plane.D;
                return 1;
            }
            shape1CollisionNormal = Vector3.Zero;
            shape2CollisionNormal = Vector3.Zero;
            intersection = 0;
            return 0;
        }


        public SpherePlaneCollisionTester()
            : base(CollisionShapeType.Sphere, CollisionShapeType.Plane)
        {

        }
        public static SpherePlaneCollisionTester Singleton { get { return singleton; } }

        private static readonly SpherePlaneCollisionTester singleton;
    }
}

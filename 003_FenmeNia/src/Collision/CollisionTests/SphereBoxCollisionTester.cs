/*
 * Tests a sphere against a box through one shared instance that is reached through Singleton. A
 * hit returns 1, the value of IntersectType.Intersect, together with opposite normals for the two
 * shapes and the depth of penetration.
 */
using System;
using Microsoft.Xna.Framework;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Collision.CollisionTests
{
    public static class IntersectType
    {
        public const sbyte Intersect = 1;
    }

    /// <summary>
    /// Sphere as shape1, box as shape2: pushes the sphere out of the box along the normal of the
    /// nearest face.
    /// </summary>
    public sealed class SphereBoxCollisionTester : CollisionTester
    {
        private static readonly SphereBoxCollisionTester singleton = new SphereBoxCollisionTester();

        private SphereBoxCollisionTester()
            : base(CollisionShapeType.Sphere, CollisionShapeType.Box) { }

        public static SphereBoxCollisionTester Singleton { get { return singleton; } }

        protected override sbyte ShapeCollisionTest(CollisionShape shape1, CollisionShape shape2, out Vector3 shape1CollisionNormal, out Vector3 shape2CollisionNormal, out float intersection)
        {
            // The casts with as rely on TestCollision having put the sphere first and the box
            // second.
            CollisionSphere sphere = shape1 as CollisionSphere;
            CollisionBox box = shape2 as CollisionBox;

            Vector3 centre = sphere.simulationState.Position;
            Vector3 boxPoint;
            float squaredDistance;
            box.GetClosestPointOnBox(centre, out boxPoint, out squaredDistance);

            // The tolerance widens the hit range. Example: radius 1 and a closest point 0.5 away
            // give 0.25 < 1.0201, a hit with intersection 0.5.
            if (squaredDistance < (sphere.Radius + collisionTolerance) * (sphere.Radius + collisionTolerance))
            {
                // A centre inside the box (negative distance) is pushed out through the nearest face.
                float distance = (float)Math.Sqrt(Math.Abs(squaredDistance));
                // Outside the box the box's normal points from its surface towards the sphere
                // centre, and inside it the direction is reversed; the sphere gets the opposite
                // normal.
                shape2CollisionNormal = Global.SafeNormalise(squaredDistance < 0 ? boxPoint - centre : centre - boxPoint);
                shape1CollisionNormal = -shape2CollisionNormal;
                // Inside the box the depth adds the distance to the radius, e.g. radius 1 and a
                // centre 0.3 inside give 1.3.
                intersection = squaredDistance < 0 ? sphere.Radius + distance : sphere.Radius - distance;
                return 1;
            }
            // A miss gives zero normals and zero depth.
            shape1CollisionNormal = Vector3.Zero;
            shape2CollisionNormal = Vector3.Zero;
            intersection = 0;
            return 0;
        }
    }
}

/*
 * Tests two spheres for overlap through one shared instance. The two-argument overload returns
 * only 1 or 0, for the broad-phase check. The full overload also gives normals, taken from the
 * spheres' previous positions, and a depth from their current positions.
 */
using System;
using Microsoft.Xna.Framework;

using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Collision.CollisionTests
{
    public sealed class SphereSphereCollisionTester : CollisionTester
    {
        static SphereSphereCollisionTester() { singleton = new SphereSphereCollisionTester(); }

        /// <summary>
        /// The constructor is private, so Singleton is the only instance.
        /// </summary>
        private SphereSphereCollisionTester()
            : base(CollisionShapeType.Sphere, CollisionShapeType.Sphere)
        {

        }
        public static SphereSphereCollisionTester Singleton { get { return singleton; } }

        public sbyte ShapeCollisionTest(CollisionShape shape1, CollisionShape shape2)
        {
            CollisionSphere collisionSphere1 = shape1 as CollisionSphere;
            CollisionSphere collisionSphere2 = shape2 as CollisionSphere;

            float distSquared = (collisionSphere1.simulationState.Position - collisionSphere2.simulationState.Position).LengthSquared();
            float sumRadii = collisionSphere1.Radius + collisionSphere2.Radius;
            float sumSquaredRadii = sumRadii * sumRadii;

            // The slack is applied to squared values, not to distances. Radii 1 and 1 at distance
            // 2 give 4 - 4 = 0, which is below any positive squared tolerance, so touching spheres
            // count as a hit.
            if ((distSquared - sumSquaredRadii) < collisionToleranceSquared)
            {
                return 1;
            }
            return 0;
        }
        protected override sbyte ShapeCollisionTest(CollisionShape shape1, CollisionShape shape2, out Vector3 shape1CollisionNormal, out Vector3 shape2CollisionNormal, out float intersection)
        {
            CollisionSphere collisionSphere1 = shape1 as CollisionSphere;
            CollisionSphere collisionSphere2 = shape2 as CollisionSphere;

            float distSquared = (collisionSphere1.simulationState.Position - collisionSphere2.simulationState.Position).LengthSquared();
            float sumRadii = collisionSphere1.Radius + collisionSphere2.Radius;
            float sumSquaredRadii = sumRadii * sumRadii;

            if ((distSquared - sumSquaredRadii) < collisionToleranceSquared)
            {
                // The normal comes from the previous positions, so it follows the direction the
                // spheres approached from. SafeNormalise is used because the two previous centres
                // can coincide.
                shape1CollisionNormal = Global.SafeNormalise(collisionSphere2.previousSimulationState.Position - collisionSphere1.previousSimulationState.Position);
                shape2CollisionNormal = -shape1CollisionNormal;
                // The depth is the radius sum minus the current distance. It can come out slightly
                // negative when the spheres are just apart but still inside the squared slack.
                intersection = collisionSphere1.Radius + collisionSphere2.Radius - (float)Math.Sqrt(distSquared);
                return 1;
            }
            shape1CollisionNormal = Vector3.Zero;
            shape2CollisionNormal = Vector3.Zero;
            intersection = 0;
            return 0;
        }

        private static readonly SphereSphereCollisionTester singleton;
    }
}
